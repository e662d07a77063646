namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: Асн на поверке.
	/// </summary>
	public class AsnUnderVerificationException: SakuraException
	{
	}
}

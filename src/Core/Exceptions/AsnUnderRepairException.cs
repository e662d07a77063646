namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: АСН на ремонте.
	/// </summary>
	public class AsnUnderRepairException : SakuraException
	{
	}
}

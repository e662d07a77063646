namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// ЛБР у которого есть экземпляры со статусом "Залитые".
	/// </summary>
	public class AsnInFillingException : SakuraException
	{
	}
}

namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Смена оператора не открыта.
	/// </summary>
	public class OperatorShiftNotOpenException : SakuraException
	{
	}
}

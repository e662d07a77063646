namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение при попытке открыть смену, когда она уже была открыта.
	/// </summary>
	public class ShiftAlreadyOpenException : SakuraException
	{
	}
}

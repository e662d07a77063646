namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Смена свидетеля не открыта.
	/// </summary>
	public class WitnessShiftNotOpenException : SakuraException
	{
	}
}

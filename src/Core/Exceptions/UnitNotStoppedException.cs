namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключение: юнит не остановлен.
	/// </summary>
	public class UnitNotStoppedException : SakuraException
	{
	}
}

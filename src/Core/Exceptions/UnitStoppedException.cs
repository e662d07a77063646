namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Исключения: юнит остановлен
	/// </summary>
	public class UnitStoppedException : SakuraException
	{
	}
}

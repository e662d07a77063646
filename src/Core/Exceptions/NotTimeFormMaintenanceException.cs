namespace Sakura.Core.Exceptions
{
	/// <summary>
	/// Не время для выполнения задания на обслуживание.
	/// </summary>
	public class NotTimeFormMaintenanceException : SakuraException
	{
	}
}

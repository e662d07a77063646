/*
 * Reserve control roles; None = 0 is the default value.
 */
namespace Sakura.Modules.App.Models.Settings
{
	public enum ReserveControlMode
	{
		None = 0,
		Master,
		Slave
	}
}

/*
 * Single-member enum, so System = 0 is also its default.
 */
namespace Sakura.Modules.Configuration.Models
{
	public enum UsedFor
	{
		System = 0
	}
}

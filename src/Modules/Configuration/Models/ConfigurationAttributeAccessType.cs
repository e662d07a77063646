/*
 * Attribute access kinds; RW = 0 is the default.
 */
namespace Sakura.Modules.Configuration.Models
{
	public enum ConfigurationAttributeAccessType
	{
		RW = 0,
		R,
		W
	}
}

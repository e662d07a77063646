/*
 * Attribute categories Info = 0, Warning = 1 and Error = 2.
 */
namespace Sakura.Modules.Configuration.Models
{
	public enum ConfigurationAttributeCategoryType
	{
		Info = 0,
		Warning,
		Error
	}
}

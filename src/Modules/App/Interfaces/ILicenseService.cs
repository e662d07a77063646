/*
 * License check that returns a bool verdict and a nullable uint id.
 */
namespace Sakura.Modules.App.Interfaces
{
	public interface ILicenseService
	{
		bool IsLicenseCorrect();
		
		uint? GetLicenseId();
	}
}

/*
 * Reports the metrology state as a single MetrologyStateEnum value.
 */
using Sakura.Modules.App.Enums;

namespace Sakura.Modules.App.Interfaces
{
	public interface IMetrologyService
	{
		MetrologyStateEnum GetState();
	}
}

/*
 * Imports dashboards with an id map shaped like the result of IUnitConfigurationService.Import.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Dashboard.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface IDashboardConfigurationService
	{
		Task Import(List<DashboardModel> configuration, IDictionary<int, int> mapEntitiesIds);
	}
}

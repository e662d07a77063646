/*
 * Imports configuration entities and returns a Dictionary<int, int> that matches the
 * mapEntitiesIds parameters of the dashboard, integration and trend imports.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Configuration.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface IUnitConfigurationService
	{
		Task<Dictionary<int, int>> Import(List<ConfigurationEntityModel> configuration, IDictionary<int, int?> replaceExisting);
	}
}

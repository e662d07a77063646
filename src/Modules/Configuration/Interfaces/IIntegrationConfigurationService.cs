/*
 * Imports integrations with a Dictionary<int, int> id map, like the trend import.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface IIntegrationConfigurationService
	{
		Task Import(List<IntegrationModel> data, Dictionary<int, int> mapEntitiesIds);
	}
}

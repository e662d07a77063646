/*
 * Imports trend metadata with the same Dictionary<int, int> id map shape as integrations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Configuration.Interfaces
{
	public interface ITrendConfigurationService
	{
		Task Import(List<TrendMetaModel> data, Dictionary<int, int> mapEntitiesIds);
	}
}

/*
 * Imports trend definitions, pointing each one at its stored entity through the id mapping and
 * saving it as a new actual record, one at a time in list order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Configuration.Services;

public class TrendConfigurationService : ITrendConfigurationService
{
    private readonly ITrendMetaService _trendMetaService;

    public TrendConfigurationService(ITrendMetaService trendMetaService)
    {
        _trendMetaService = trendMetaService;
    }

    public async Task Import(List<TrendMetaModel> data, Dictionary<int, int> mapEntitiesIds)
    {
        foreach (var item in data)
        {
            // A trend whose entity id is absent from the mapping throws KeyNotFoundException,
            // leaving earlier trends already saved.
            item.EntityId = mapEntitiesIds[item.EntityId];
            item.Id = 0;
            item.IsActual = true;
            await _trendMetaService.CreateAsync(item);
        }
    }
}

/*
 * Imports dashboards, rewriting the entity references in each JSON config to the stored ids from
 * the entity import, then saving each dashboard as a new actual record, one at a time. Layout item
 * ids are remapped directly, and each feature's Data, either one JSON object or an array of them,
 * is patched through ReplaceEntityId.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Dashboard.Interfaces;

namespace Sakura.Modules.Configuration.Services;

public class DashboardConfigurationService : IDashboardConfigurationService
{
    private readonly IDashboardService _dashboardService;

    public DashboardConfigurationService(IDashboardService dashboardService)
    {
        _dashboardService = dashboardService;
    }

    public async Task Import(List<Sakura.Modules.Dashboard.Models.DashboardModel> dashboards,
        IDictionary<int, int> mapEntitiesIds)
    {
        foreach (var dashboard in dashboards)
        {
            var config = JsonConvert.DeserializeObject<Sakura.Modules.Dashboard.Models.DashboardConfigModel>(dashboard.Config);
            foreach (var item in config.Layout)
            {
                // Mnemonic widget ids are kept as they are; every other item id must be a key in
                // the mapping, or the indexer throws KeyNotFoundException and later dashboards are
                // not saved.
                if (item.WidgetType != "Mnemonic")
                {
                    item.Id = mapEntitiesIds[item.Id];
                }

                foreach (var feature in item.Features)
                {
                    if (feature.Data is JArray dataArray)
                    {
                        // Each array element is cast to JObject, so arrays of plain values are not
                        // accepted.
                        foreach (var dataItem in dataArray)
                        {
                            ReplaceEntityId((JObject)dataItem, mapEntitiesIds);
                        }
                    }
                    else if (feature.Data is JObject data)
                    {
                        ReplaceEntityId(data, mapEntitiesIds);
                    }
                }
            }

            dashboard.Config = JsonConvert.SerializeObject(config);
            dashboard.IsActual = true;
            await _dashboardService.CreateAsync(dashboard);
        }
    }

    /// <summary>
    /// Updates one data object in place. entityId is replaced by its mapped value, and in a dotted
    /// tag only the leading segment is remapped: with 12 mapped to 57, "12.level.max" becomes
    /// "57.level.max". That segment must parse as an integer that is a key in the mapping, or
    /// Convert or the indexer throws.
    /// </summary>
    private void ReplaceEntityId(JObject target, IDictionary<int, int> mapEntitiesIds)
    {
        if (target.ContainsKey("entityId"))
        {
            target["entityId"] = mapEntitiesIds[target["entityId"].Value<int>()];
        }

        if (target.ContainsKey("tag"))
        {
            var tagValue = target["tag"].Value<string>();
            var splitTag = tagValue.Split(".");
            var oldEntityId = System.Convert.ToInt32(splitTag[0]);
            splitTag[0] = mapEntitiesIds[oldEntityId].ToString();
            target["tag"] = string.Join(".", splitTag);
        }
    }
}

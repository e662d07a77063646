/*
 * Imports integrations, first remapping entity ids inside Modbus configs, then saving each item as
 * a new actual record in list order.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Integration.Interfaces;
using Sakura.Modules.Integration.Models;

namespace Sakura.Modules.Configuration.Services;

public class IntegrationConfigurationService : IIntegrationConfigurationService
{
    private readonly IIntegrationService _integrationService;

    public IntegrationConfigurationService(IIntegrationService integrationService)
    {
        _integrationService = integrationService;
    }

    public async Task Import(List<IntegrationModel> items, Dictionary<int, int> mapEntitiesIds)
    {
        foreach (var item in items)
        {
            // Only Modbus configs are parsed; other integration types keep their Config string
            // unchanged, so any entity ids inside them are not remapped.
            if (item.Type == IntegrationType.Modbus)
            {
                var config = JsonConvert.DeserializeObject<IntegrationModbusModel>(item.Config);
                foreach (var itemMap in config.Map)
                {
                    // Every mapped entity id must be a key in the mapping, or KeyNotFoundException
                    // stops the import with earlier items already saved.
                    itemMap.EntityId = mapEntitiesIds[itemMap.EntityId];
                }
                item.Config = JsonConvert.SerializeObject(config);
            }

            // Id is cleared so the id carried in the file is not passed on to the create call.
            item.Id = 0;
            item.IsActual = true;
            await _integrationService.CreateAsync(item);
        }
    }
}

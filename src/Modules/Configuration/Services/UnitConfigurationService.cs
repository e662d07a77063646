/*
 * Imports the entity part of a configuration, creating or updating controllers and the entities
 * beneath them, and returns a map from file-local ids to stored ids. Work runs in passes:
 * controllers first, then Tzk entities, then all other entities, because each entity needs its
 * controller's stored id and each additive needs its Tzk's stored id. replaceExisting gives, per
 * file-local id, an existing stored id to update instead of creating. Once all entities exist,
 * hierarchy links touching replaced ids are deleted and rebuilt from each entity's Children.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Sakura.Core.Exceptions;
using Sakura.Modules.Configuration.Interfaces;
using Sakura.Modules.Configuration.Models;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Interfaces;
using Sakura.Modules.Glossary.Unit.Models;

namespace Sakura.Modules.Configuration.Services;

public class UnitConfigurationService : IUnitConfigurationService
{
    private readonly IUnitService _unitService;
    private readonly IUnitRepository _unitRepository;
    private readonly IAsnService _asnService;
    private readonly IEntityService _entityService;
    private readonly IAdditiveAsnService _additiveAsnService;
    private readonly IEntityHierarchyRepository _entityHierarchyRepository;

    public UnitConfigurationService(IUnitService unitService,
        IUnitRepository unitRepository,
        IAsnService asnService,
        IEntityService entityService,
        IAdditiveAsnService additiveAsnService,
        IEntityHierarchyRepository entityHierarchyRepository)
    {
        _unitService = unitService;
        _unitRepository = unitRepository;
        _asnService = asnService;
        _entityService = entityService;
        _additiveAsnService = additiveAsnService;
        _entityHierarchyRepository = entityHierarchyRepository;
    }

    public async Task<Dictionary<int, int>> Import(List<ConfigurationEntityModel> configuration,
        IDictionary<int, int?> replaceExisting)
    {
        var unitConfigurations = configuration
            .Where(u => u.Type == EntityType.Controller)
            .ToList();
        // Without any Controller entry nothing at all is imported, not even other entities, and an
        // empty map is returned.
        if (!unitConfigurations.Any())
        {
            return new Dictionary<int, int>();
        }

        var mappingControllerIds = new Dictionary<int, int>();
        var mappingEntityIds = new Dictionary<int, int>();
        foreach (var unitConfiguration in unitConfigurations)
        {
            // A missing key and a null value both leave unitId null, which selects creation; a
            // stored id selects update of that unit.
            replaceExisting.TryGetValue(unitConfiguration.Id, out var unitId);
            var unit = await CreateOrUpdateController(unitConfiguration, unitId);
            mappingControllerIds.Add(unitConfiguration.Id, unit.Id);
        }

        foreach (var entity in configuration)
        {
            if (entity.Type == EntityType.Tzk)
            {
                var unitId = FindUnitId(configuration, entity);
                replaceExisting.TryGetValue(entity.Id, out var entityId);
                // FindUnitId only ever returns the id of a Controller entry, and all of those were
                // mapped in the first pass, so this lookup finds its key.
                var asnEntity =
                    await CreateOrUpdateAsn(entity, mappingControllerIds[unitId], entityId);

                // Tzk ids must be mapped before the next pass, where additives resolve their asnId
                // through mappingEntityIds.
                mappingEntityIds.Add(entity.Id, asnEntity.Id);
            }
        }

        foreach (var entity in configuration)
        {
            if (entity.Type is EntityType.Controller or EntityType.Tzk)
            {
                continue;
            }

            var unitId = FindUnitId(configuration, entity);
            replaceExisting.TryGetValue(entity.Id, out var entityId);
            if (entity.Type == EntityType.Additive)
            {
                // attributes.asnId holds the file-local id of the additive's Tzk entry, so "5"
                // resolves to whatever stored id entry 5 received. A missing, non-numeric or not
                // yet mapped value throws ObjectNotFoundException before the additive is saved.
                entity.Attributes.TryGetValue("asnId", out var attributeAsnId);
                if (string.IsNullOrEmpty(attributeAsnId) ||
                    !int.TryParse(attributeAsnId, out var intAttributeAsnId) ||
                    !mappingEntityIds.TryGetValue(intAttributeAsnId, out var asnId))
                {
                    throw new ObjectNotFoundException("Для присадки необходима связь с ТЗК через attributes.asnId");
                }

                var additive =
                    await CreateOrUpdateAdditive(entity, mappingControllerIds[unitId], asnId, entityId);

                mappingEntityIds.Add(entity.Id, additive.Id);
            }
            else
            {
                var equipmentEntity =
                    await CreateOrUpdateEntity(entity, mappingControllerIds[unitId], entityId);

                mappingEntityIds.Add(entity.Id, equipmentEntity.Id);
            }
        }

        // Existing links whose parent or child is any stored id from replaceExisting are removed,
        // so a replaced entity keeps only the links this file declares; links with neither end
        // among those ids are left untouched.
        var existsLinks = await _entityHierarchyRepository.GetAsync(u =>
            replaceExisting.Values.Any(v => u.ParentId == v) ||
            replaceExisting.Values.Any(v => u.ChildId == v));

        if (existsLinks.Any())
        {
            await _entityHierarchyRepository.DeleteRangeAsync(existsLinks);
        }

        foreach (var entity in configuration)
        {
            // Controller entries are skipped because their ids live only in mappingControllerIds,
            // so the lookups below would not find them.
            if (entity.Type == EntityType.Controller || entity.Children == null || !entity.Children.Any())
            {
                continue;
            }

            foreach (var item in entity.Children)
            {
                // Both ends are resolved through mappingEntityIds, so a Children entry naming a
                // Controller would throw KeyNotFoundException.
                await _entityHierarchyRepository.CreateAsync(new EntityHierarchyModel()
                {
                    ParentId = mappingEntityIds[entity.Id], ChildId = mappingEntityIds[item.Id]
                });
            }
        }

        // Merges both maps into the result; for example, controller 1 -> 10 and entity 4 -> 31
        // give {1: 10, 4: 31}.
        return mappingEntityIds.Union(mappingControllerIds).ToDictionary(u => u.Key, u => u.Value);
    }

    /// <summary>
    /// Climbs Children links up to the owning controller. With Controller 1 listing 3 and entity 3
    /// listing 7, entity 7 finds parent 3, which recurses to parent 1 and returns 1. The first
    /// entry in list order naming the id as a child is taken, and an entity that no entry lists as
    /// a child throws ObjectNotFoundException.
    /// </summary>
    private int FindUnitId(List<ConfigurationEntityModel> configuration, ConfigurationEntityModel entity)
    {
        if (entity.Type == EntityType.Controller)
        {
            return entity.Id;
        }

        var parent = configuration.FirstOrDefault(u =>
            u.Children != null && u.Children.Any(v => v.Id == entity.Id));
        if (parent == null)
        {
            throw new ObjectNotFoundException();
        }

        return parent.Type == EntityType.Controller ? parent.Id : FindUnitId(configuration, parent);
    }

    /// <summary>
    /// The stored config keeps the Setting and only MappingTable and Attributes of the meta; on
    /// creation a missing name attribute falls back to a default label, and polling rate 1000 and
    /// the UniversalFillingUnit type are fixed.
    /// </summary>
    private async Task<UnitModel> CreateOrUpdateController(ConfigurationEntityModel unitConfiguration, int? unitId)
    {
        var config = JsonConvert.SerializeObject(new
        {
            unitConfiguration.Setting,
            Meta = new { unitConfiguration.Meta.MappingTable, unitConfiguration.Meta.Attributes }
        });

        // Создаем сущность по информации из конфигурации
        if (!unitId.HasValue)
        {
            unitConfiguration.Attributes.TryGetValue("name", out var controllerName);
            return await _unitService.CreateAsync(new UnitModel
            {
                Name = controllerName ?? "Создан из конфигурации",
                PollingRate = 1000,
                Type = UnitType.UniversalFillingUnit,
                Config = config
            });
        }

        // Обновляем сущность по информации из конфигурации
        var unit = await _unitRepository.GetAsync(unitId.Value);
        // Only UniversalFillingUnit units may be overwritten from a file; any other type throws
        // InvalidOperationException before anything changes.
        if (unit.Type != UnitType.UniversalFillingUnit)
        {
            throw new System.InvalidOperationException();
        }

        // Name and polling rate are copied from the stored unit, so an update replaces only the
        // config and ignores the file's name attribute.
        unit = await _unitService.UpdateAsync(unitId.Value, new UnitModel()
        {
            Name = unit.Name,
            PollingRate = unit.PollingRate,
            Config = config
        });
        return unit;
    }

    /// <summary>
    /// Stores setting and the full meta as separate JSON strings. Name, installation name, serial
    /// and tech numbers and algorithm are applied only on creation; an update rewrites setting and
    /// meta alone.
    /// </summary>
    private async Task<AsnModel> CreateOrUpdateAsn(ConfigurationEntityModel asnConfiguration, int unitId, int? asnId)
    {
        var setting = JsonConvert.SerializeObject(asnConfiguration.Setting);
        var meta = JsonConvert.SerializeObject(asnConfiguration.Meta);

        // Создаем сущность по информации из конфигурации
        if (!asnId.HasValue)
        {
            asnConfiguration.Attributes.TryGetValue("name", out var asnName);
            asnConfiguration.Attributes.TryGetValue("installationName", out var installationName);
            asnConfiguration.Attributes.TryGetValue("serialNumber", out var serialNumber);
            asnConfiguration.Attributes.TryGetValue("techNumber", out var techNumber);

            // Algorithm is the first Meta.Algorithms Label; the null-conditional chain yields null
            // for a null Meta or list, while an empty list makes the indexer throw
            // ArgumentOutOfRangeException.
            return await _asnService.CreateAsync(unitId, new AsnModel()
            {
                Name = asnName ?? "Создан из конфигурации",
                InstallationName = installationName,
                SerialNumber = serialNumber,
                TechNumber = techNumber,
                Algorithm = asnConfiguration.Meta?.Algorithms?[0]?.Label,
                Setting = setting,
                Meta = meta
            });
        }

        // Обновляем сущность по информации из конфигурации
        await _entityService.UpdateSettingAsync(asnId.Value, setting);
        return (AsnModel)await _entityService.UpdateMetaAsync(asnId.Value, meta);
    }

    /// <summary>
    /// Follows the same flow as the ASN path, except that a new additive is tied to its ASN by the
    /// stored asnId; on update that link is not touched.
    /// </summary>
    private async Task<AdditiveAsnModel> CreateOrUpdateAdditive(ConfigurationEntityModel configuration, int unitId,
        int asnId, int? entityId)
    {
        var setting = JsonConvert.SerializeObject(configuration.Setting);
        var meta = JsonConvert.SerializeObject(configuration.Meta);

        // Создаем сущность по информации из конфигурации
        if (!entityId.HasValue)
        {
            configuration.Attributes.TryGetValue("name", out var entityName);
            return await _additiveAsnService.CreateAsync(unitId, new AdditiveAsnModel()
            {
                Name = entityName ?? "Создан из конфигурации",
                Type = configuration.Type,
                Setting = setting,
                Meta = meta,
                AsnId = asnId
            });
        }

        // Обновляем сущность по информации из конфигурации
        await _entityService.UpdateSettingAsync(entityId.Value, setting);
        return (AdditiveAsnModel)await _entityService.UpdateMetaAsync(entityId.Value, meta);
    }

    /// <summary>
    /// Keeps only Attributes, Signals and MappingTable of the meta for generic entities, and the
    /// update path writes the same reduced meta.
    /// </summary>
    private async Task<EntityModel> CreateOrUpdateEntity(ConfigurationEntityModel entityConfiguration, int unitId,
        int? entityId)
    {
        var setting = JsonConvert.SerializeObject(entityConfiguration.Setting);
        var meta = JsonConvert.SerializeObject(new
        {
            entityConfiguration.Meta.Attributes, entityConfiguration.Meta.Signals, entityConfiguration.Meta.MappingTable
        });

        // Создаем сущность по информации из конфигурации
        if (!entityId.HasValue)
        {
            entityConfiguration.Attributes.TryGetValue("name", out var entityName);
            return await _entityService.CreateAsync(unitId, new EntityModel()
            {
                UnitId = unitId,
                Name = entityName ?? "Создан из конфигурации",
                Type = entityConfiguration.Type,
                Setting = setting,
                Meta = meta
            });
        }

        // Обновляем сущность по информации из конфигурации
        await _entityService.UpdateSettingAsync(entityId.Value, setting);
        return await _entityService.UpdateMetaAsync(entityId.Value, meta);
    }
}

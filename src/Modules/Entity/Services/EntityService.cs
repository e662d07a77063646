/*
 * Manages generic EntityModel records: it creates them, updates them, replaces Setting or Meta,
 * and marks them deleted. Each method loads or builds the record, saves it through
 * _entityRepository and then records an event. _unitControlService blocks creation while the unit
 * is controlled and blocks deletion while the entity is controlled. It also receives new Meta for
 * a live entity control.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Enums;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Trend.Interfaces;

namespace Sakura.Modules.Entity.Services;

public class EntityService : IEntityService
{
    private readonly IEntityRepository _entityRepository;
    private readonly IEventService _eventService;
    private readonly IUnitControlService _unitControlService;
    private readonly ITrendMetaService _trendMetaService;
    
    public EntityService(
        IEntityRepository entityRepository,
        IEventService eventService,
        IUnitControlService unitControlService,
        ITrendMetaService trendMetaService
    )
    {
        _entityRepository = entityRepository;
        _eventService = eventService;
        _unitControlService = unitControlService;
        _trendMetaService = trendMetaService;
    }

    /// <summary>
    /// Unlike Asn creation, the unit's existence is not checked here. Type and Meta are copied as
    /// given, and Meta may stay null. Only Config defaults to "{}", and Synchronized is kept only
    /// when ExternalId is set.
    /// </summary>
    public async Task<EntityModel> CreateAsync(int unitId, EntityModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }

        var unitControl = _unitControlService.GetUnit(unitId);
        if (unitControl is not null)
        {
            throw new UnitNotStoppedException();
        }

        EntityModel item = new()
        {
            ExternalId = data.ExternalId,
            IntegrationId = data.IntegrationId,
            
            UnitId = unitId,
            
            Name = data.Name,
            Type = data.Type,
            Setting = data.Setting,
            Meta = data.Meta,
            
            Config = data.Config ?? "{}",
            
            Created = DateTimeOffset.Now,
            Synchronized = data.ExternalId == null ? null : data.Synchronized
        };

        item = await _entityRepository.CreateAsync(item);
        await _eventService.AddAsync(EventAction.AddEntity, item.Id, item);
        return item;
    }

    /// <summary>
    /// Copies Name, Setting (only when it is non-null) and Config onto the stored record. Config is
    /// overwritten even with null. Synchronized follows the stored ExternalId, not the one in data.
    /// </summary>
    public async Task<EntityModel> UpdateAsync(int id, EntityModel data)
    {
        if (data == null)
        {
            throw new ArgumentNullException(nameof(data));
        }
        if (string.IsNullOrEmpty(data.Name))
        {
            throw new ArgumentException(nameof(data.Name));
        }

        EntityModel item = await _entityRepository.GetAsync(id);
        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        item.Name = data.Name;
        if (data.Setting is not null)
        {
            item.Setting = data.Setting;
        }
        item.Config = data.Config;

        item.Updated = DateTimeOffset.Now;
        item.Synchronized = item.ExternalId == null ? null : data.Synchronized;
        item = await _entityRepository.UpdateAsync(item);
        await _eventService.AddAsync(EventAction.UpdateEntity, item.Id, item);

        return item;
    }

    /// <summary>
    /// The config argument replaces Setting, not Config. The event stores the previous and new
    /// Setting under AsnName for any entity type. The method returns the loaded object rather than
    /// the repository's result.
    /// </summary>
    public async Task<EntityModel> UpdateSettingAsync(int id, string config)
    {
        EntityModel entity = await _entityRepository.GetAsync(id);
        if (entity == null)
        {
            throw new ObjectNotFoundException();
        }
        string prevSetting = entity.Setting;
        entity.Setting = config;
        entity.Updated = DateTimeOffset.Now;
        await _entityRepository.UpdateAsync(entity);
        await _eventService.AddAsync(EventAction.UpdateAsnConfig, entity.Id,
            new { entity.Id, AsnName = entity.Name, prevSetting, entity.Setting });

        return entity;
    }

    public async Task<EntityModel> UpdateMetaAsync(int id, string meta)
    {
        EntityModel entity = await _entityRepository.GetAsync(id);
        if (entity == null)
        {
            throw new ObjectNotFoundException();
        }

        // The previous Meta is captured before it is overwritten, so the event can record both
        // values.
        string prevMeta = entity.Meta;
        entity.Meta = meta;
        entity.Updated = DateTimeOffset.Now;
        await _entityRepository.UpdateAsync(entity);
        await _eventService.AddAsync(EventAction.UpdateEntityMeta, entity.Id,
            new { entity.Id, EntityName = entity.Name, prevMeta, entity.Meta });
        
        // The new Meta reaches a live entity control only after the save succeeds. Without a
        // control, the change is only stored.
        _unitControlService.GetEntityControl(id)?.UpdateMeta(entity);

        return entity;
    }

    /// <summary>
    /// Soft delete: the record stays and only Deleted is stamped. Deletion is refused while the
    /// entity has a live control. Trend metadata for the entity is removed before the stamp is
    /// saved.
    /// </summary>
    public async Task<EntityModel> DeleteAsync(int id)
    {
        EntityModel item = await _entityRepository.GetAsync(id);
        if (item == null)
        {
            throw new ObjectNotFoundException();
        }

        var entityControl = _unitControlService.GetEntityControl(id);
        if (entityControl is not null)
        {
            throw new UnitNotStoppedException();
        }

        await _trendMetaService.DeleteByEntityIdAsync(item.Id);

        item.Deleted = DateTimeOffset.Now;
        item = await _entityRepository.UpdateAsync(item);
        // The event payload holds only Id and Name, not the whole record.
        await _eventService.AddAsync(EventAction.DeleteEntity, item.Id, new { item.Id, item.Name });

        return item;
    }
}

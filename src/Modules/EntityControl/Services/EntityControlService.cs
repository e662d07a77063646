/*
 * Passes settings, commands, tag writes and status reads to the running controller of an entity.
 * Every call except GetStatus first loads the entity from the repository and throws
 * ObjectNotFoundException if it is absent. It then gets the controller from unitControlService and
 * throws UnitStoppedException if none is running. Settings sync and read record an event; commands
 * and tag writes do not.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Exceptions;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;

namespace Sakura.Modules.EntityControl.Services;

public class EntityControlService : IEntityControlService
{
    private readonly IEntityRepository _entityRepository;
    private readonly IUnitControlService _unitControlService;
    private readonly IEventService _eventService;

    public EntityControlService(
        IEntityRepository entityRepository,
        IUnitControlService unitControlService,
        IEventService eventService
    )
    {
        _entityRepository = entityRepository;
        _unitControlService = unitControlService;
        _eventService = eventService;
    }

    public async Task<bool> SyncSettings(int entityId)
    {
        var entity = await _entityRepository.GetAsync(entityId);

        if (entity == null) throw new ObjectNotFoundException(nameof(entity));

        var entityControl = _unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
            throw new UnitStoppedException();

        // The event is recorded before the controller is asked to update, so it is logged even
        // when UpdateSettings returns false or throws.
        await _eventService.AddAsync(EventAction.SyncSettings, entity.Id, entity);

        return await entityControl.UpdateSettings(entity);
    }

    public async Task<object> ReadSettingAsync(int entityId)
    {
        var entity = await _entityRepository.GetAsync(entityId);

        if (entity == null) throw new ObjectNotFoundException(nameof(entity));

        var entityControl = _unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
            throw new UnitStoppedException();

        // Logs the read before returning the controller's settings; ReadSettings is called
        // synchronously and its result is returned as is.
        await _eventService.AddAsync(EventAction.ReadSettings, entity.Id, entity);

        return entityControl.ReadSettings();
    }

    /// <summary>
    /// Passes commandName and payload, which may be null, straight to the controller and returns
    /// its result.
    /// </summary>
    public async Task<bool> RunCommand(int entityId, string commandName,
        Dictionary<string, object> payload = null)
    {
        var entity = await _entityRepository.GetAsync(entityId);

        if (entity == null) throw new ObjectNotFoundException(nameof(entity));

        var entityControl = _unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
            throw new UnitStoppedException();

        return await entityControl.RunCommand(commandName, payload);
    }

    public async Task WriteTag(int entityId, TagModel tag)
    {
        var asn = await _entityRepository.GetAsync(entityId);

        if (asn == null) throw new ObjectNotFoundException(nameof(asn));

        var entityControl = _unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
            throw new UnitStoppedException();

        await entityControl.WriteTag(tag);
    }

    /// <summary>
    /// Skips the repository and reports a missing controller as ObjectNotFoundException rather than
    /// UnitStoppedException. It returns the controller's last data as is.
    /// </summary>
    public object GetStatus(int entityId)
    {
        var entityControl = _unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
            throw new ObjectNotFoundException();

        return entityControl.GetLastData();
    }
}

/*
 * Runs operator commands (take control, release, decline external takeover, clear error, switch to
 * or from manual) on a single controlled entity. Each public method first calls GetEntityControl,
 * which checks that the current user owns the operator shift, loads the entity and fetches its
 * live control object. It then awaits the command on that object and only afterwards records an
 * event naming the entity. If any check or the command throws, no event is written.
 */
using System;
using System.Threading.Tasks;

using Sakura.Core.Entity;
using Sakura.Core.Exceptions;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Entity.Interfaces;

namespace Sakura.Modules.EntityControl.Services;

public class PazControlService : IPazControlService
{
    private readonly UserManagerService _userManagerService;
    private readonly ShiftManager _shiftManager;
    private readonly IUnitControlService _unitControlService;
    private readonly IEventService _eventService;
    private readonly IEntityRepository _entityRepository;

    /********************************************************************************/

    public PazControlService(
        UserManagerService userManagerService,
        ShiftManager shiftManager,
        IUnitControlService unitControlService,
        IEventService eventService,
        IEntityRepository entityRepository)
    {
        _userManagerService = userManagerService;
        _shiftManager = shiftManager;
        _unitControlService = unitControlService;
        _eventService = eventService;
        _entityRepository = entityRepository;
    }

    /********************************************************************************/

    public async Task InterceptionControl(int entityId)
    {
        // The entity is resolved before the command so the event can carry its id and name. Every
        // public method below follows this same fetch, act, log order.
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.InterceptionControl();
        _eventService.Add(EventAction.InterceptionEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task ReleaseControl(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.ReleaseControl();
        _eventService.Add(EventAction.ReleaseControlEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task DeclineExternalRequestInterceptionControl(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.DeclineExternalRequestInterceptionControl();
        _eventService.Add(EventAction.DeclineExternalInterceptionEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task ClearError(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.ClearError();
        // Unlike the other events, this payload names the entity under the key AsnName rather than
        // EntityName.
        _eventService.Add(EventAction.ClearErrorAsn, new { EntityId = entity.Id, AsnName = entity.Name });
    }

    public async Task ToManual(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.ToManual();
        _eventService.Add(EventAction.ToManualMode, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task FromManual(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.FromManual();
        _eventService.Add(EventAction.FromManualMode, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    /********************************************************************************/

    private async Task<Tuple<Entity.Models.EntityModel, IPazEntity<object>>> GetEntityControl(int entityId)
    {
        // Only the user holding the open operator shift may issue commands. With no shift, or with
        // no current user (the id is then null), any command is denied.
        if (_shiftManager.OperatorShift == null || _shiftManager.OperatorShift.UserId != _userManagerService.Current?.Id)
        {
            throw new AccessDeniedException();
        }
        // A missing entity is reported before the unit's control object is looked up.
        var entity = await _entityRepository.GetAsync(entityId);
        if (entity == null)
        {
            throw new ObjectNotFoundException("entity");
        }
        // A null result casts to null and is caught below. A non-null object that does not
        // implement IPazEntity<object> throws InvalidCastException here instead.
        var entityControl = (IPazEntity<object>)_unitControlService.GetEntityControl(entityId);
        if (entityControl == null)
        {
            throw new UnitStoppedException();
        }
        // Callers deconstruct this tuple into (entity, entityControl). Both items are non-null at
        // this point.
        return new Tuple<Entity.Models.EntityModel, IPazEntity<object>>(entity, entityControl);
    }
}

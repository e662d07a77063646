/*
 * Forwards operator commands for an additive entity to its live control object, identified by
 * entity id. Each public method first calls GetEntityControl, which checks the operator's shift,
 * loads the entity and finds its running control. The method then passes the command on to that
 * control. The three interception-related commands also record an event carrying the entity's id
 * and name. The task commands record no event.
 */
using System.Threading.Tasks;
using Sakura.Core.Entity;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Glossary.User.Services;

namespace Sakura.Modules.EntityControl.Services;

public class AdditiveControlService : IAdditiveControlService
{
    private readonly UserManagerService _userManagerService;
    private readonly ShiftManager _shiftManager;
    private readonly IUnitControlService _unitControlService;
    private readonly IEventService _eventService;
    private readonly IEntityRepository _entityRepository;

    public AdditiveControlService(UserManagerService userManagerService,
        ShiftManager shiftManager,
        IUnitControlService unitControlService, IEventService eventService,
        IEntityRepository entityRepository)
    {
        _userManagerService = userManagerService;
        _shiftManager = shiftManager;
        _unitControlService = unitControlService;
        _eventService = eventService;
        _entityRepository = entityRepository;
    }

    public async Task InterceptionControl(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.InterceptionControl();

        // The event is added only after the control call finishes without throwing, so a rejected
        // interception leaves no record.
        _eventService.Add(EventAction.InterceptionEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task ReleaseControl(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.ReleaseControl();

        // As with interception, a failed release throws before this point and logs nothing.
        _eventService.Add(EventAction.ReleaseControlEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    public async Task DeclineExternalRequestInterceptionControl(int entityId)
    {
        var (entity, entityControl) = await GetEntityControl(entityId);
        await entityControl.DeclineExternalRequestInterceptionControl();

        _eventService.Add(EventAction.DeclineExternalInterceptionEntity, new { EntityId = entity.Id, EntityName = entity.Name });
    }

    /// <summary>
    /// Start, Launch, Stop, Pause and Continue only delegate to the control and add no event.
    /// </summary>
    public async Task Start(int entityId, AdditiveTaskModel task)
    {
        var (_, entityControl) = await GetEntityControl(entityId);
        await entityControl.Start(task);
    }

    public async Task Launch(int entityId)
    {
        var (_, entityControl) = await GetEntityControl(entityId);
        await entityControl.Launch();
    }

    public async Task Stop(int entityId)
    {
        var (_, entityControl) = await GetEntityControl(entityId);
        await entityControl.Stop();
    }

    public async Task Pause(int entityId)
    {
        var (_, entityControl) = await GetEntityControl(entityId);
        await entityControl.Pause();
    }

    public async Task Continue(int entityId)
    {
        var (_, entityControl) = await GetEntityControl(entityId);
        await entityControl.Continue();
    }

    /// <summary>
    /// Shared guard for every command; it returns the stored entity for event data together with
    /// its live control, or throws.
    /// </summary>
    private async Task<(EntityModel Entity, IAdditiveEntity<object> Control)> GetEntityControl(
        int entityId)
    {
        // Commands are allowed only while an operator shift is open and belongs to the current
        // user. Because this runs first, an unauthorised caller gets AccessDeniedException even
        // for an id that does not exist.
        if (_shiftManager.OperatorShift == null || _shiftManager.OperatorShift.UserId != _userManagerService.Current?.Id)
        {
            throw new AccessDeniedException();
        }

        var entity = await _entityRepository.GetAsync(entityId);
        if (entity == null)
        {
            throw new ObjectNotFoundException("entity");
        }

        // The entity exists in the repository, but a null control means its unit is not running,
        // which is reported as UnitStoppedException rather than not-found.
        var entityControl = _unitControlService.GetAdditiveControl(entityId);
        if (entityControl == null)
        {
            throw new UnitStoppedException();
        }

        return (entity, entityControl);
    }
}

/*
 * Validates operator commands for an Asn unit and passes them to its running controller: starting
 * a filling task, stopping, pausing, resuming, clearing errors, taking or releasing control, and
 * toggling service mode. Each command loads the Asn from the repository, finds its controller
 * through unitControlService, calls the controller and records an event. Start also creates an
 * operation and emits it to the hub. Start checks the license, the operator's identity, open
 * shifts, the Asn state and the filling mode, and it reserves limit volume that it gives back if a
 * later step fails. SystemStart follows the same launch path with only the license and controller
 * checks.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Sakura.Core.Common.Manager;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Dto;
using Sakura.Core.Entity;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.EntityControl.Interfaces;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Modules.Shift.Managers;

namespace Sakura.Modules.EntityControl.Services;

public class AsnControlService : IAsnControlService
{
    private readonly IAsnService _asnService;
    private readonly IAsnRepository asnRepository;
    private readonly IOperationService asnOperationService;
    private readonly AppSettings appSettings;
    private readonly IEventService eventService;
    private readonly ILicenseService licenseService;
    private readonly ILimitService limitService;
    private readonly ILogger<AsnControlService> logger;
    /// <summary>
    /// Supplies the operator shift, whose UserId must match the current user, and tells whether the
    /// operator and witness shifts are open.
    /// </summary>
    private readonly ShiftManager _shiftManager;
    private readonly UserManagerService userManagerService;
    private readonly HubManager hubManager;
    private readonly IUnitControlService unitControlService;

    public AsnControlService(
        UserManagerService userManagerService,
        ShiftManager shiftManager,
        IAsnService asnService,
        IAsnRepository asnRepository,
        IUnitControlService unitControlService,
        IOperationService asnOperationService,
        ILimitService limitService,
        IEventService eventService,
        ILogger<AsnControlService> logger,
        AppSettings appSettings,
        ILicenseService licenseService,
        HubManager hubManager
    )
    {
        this.asnRepository = asnRepository;
        _asnService = asnService;
        this.userManagerService = userManagerService;
        _shiftManager = shiftManager;
        this.unitControlService = unitControlService;
        this.asnOperationService = asnOperationService;
        this.limitService = limitService;
        this.eventService = eventService;
        this.logger = logger;
        this.licenseService = licenseService;
        this.hubManager = hubManager;
        this.appSettings = appSettings;
    }

    /// <summary>
    /// Checks run in a fixed order, so the first one that fails decides the exception: license,
    /// operator identity, null task, missing Asn, limit-only mode, repair, closed operator shift,
    /// verification without a witness shift, then a stopped controller. Volume is reserved only
    /// after every check passes, so none of these throws leaves a reservation behind.
    /// </summary>
    public async Task<TaskModel> Start(int asnId, AsnFillingTask task)
    {
        if (!licenseService.IsLicenseCorrect()) throw new LicenseNotFoundException();
        if (_shiftManager.OperatorShift?.UserId != userManagerService.Current?.Id)
            throw new AccessDeniedException();
        // Stays null when no reservation is made (a mode other than 1, or an Asn under
        // verification), which tells the catch block there is nothing to give back.
        LimitModel limit = null;
        if (task == null) throw new ArgumentException(nameof(task));
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null) throw new ObjectNotFoundException(nameof(asn));
        // In filling mode 1 a task must name a limit, except for an Asn under verification, which
        // may be filled without one.
        if (appSettings.FillingSettings.Mode == 1 &&
            task.LimitId == null &&
            asn.State != AsnState.Verification)
        {
            logger.LogError("АСН [{0}] отпуск топлива только по лимиту", asnId);
            throw new ArgumentException(nameof(task.LimitId));
        }

        if (asn.State == AsnState.Repair)
        {
            logger.LogError("АСН [{0}] в ремонте", asnId);
            throw new AsnUnderRepairException();
        }

        if (!_shiftManager.IsOperatorShiftOpen)
        {
            logger.LogError("АСН [{0}] отпуск топлива только при открытой смене оператора", asnId);
            throw new OperatorShiftNotOpenException();
        }

        // Filling during verification also needs the witness shift to be open, on top of the
        // operator shift checked above.
        if (asn.State == AsnState.Verification && !_shiftManager.IsWitnessShiftOpen)
        {
            logger.LogError("АСН [{0}] в поверке, отпуск только при открытой смене поверителя", asnId);
            throw new WitnessShiftNotOpenException();
        }

        var asnControl = unitControlService.GetAsnControl(asnId);
        if (asnControl == null)
        {
            logger.LogError("АСН [{0}] контроллер не запущен", asnId);
            throw new UnitStoppedException();
        }

        // Reserves the task dose against the limit. The condition matches the mode-1 check above,
        // so LimitId is known to be set here. For example, a dose of 50 on limit 7 calls
        // ReserveVolume(7, 50).
        if (appSettings.FillingSettings.Mode == 1 &&
            asn.State != AsnState.Verification)
            limit = await limitService.ReserveVolume(
                task.LimitId.Value,
                task.Dose.Value
            );

        // Covers the algorithm change, operation creation, the device start, the hub emit and
        // event logging. A failure in any of them releases the reservation.
        try
        {
            // The algorithm is written only when it differs. asn is then replaced by the model the
            // service returns, so the operation and the hub message use the updated one.
            if (asn.Algorithm != task.Algorithm)
            {
                asn.Algorithm = task.Algorithm;
                asn = await _asnService.UpdateFillingAlgorithm(asnId, task.Algorithm);
            }

            var operation = await asnOperationService.CreateOperation(asn.Id, task);
            // The operation record is created before the controller starts, so if the start
            // throws, the operation already exists while the reserved volume is released.
            await asnControl.Start(task);
            hubManager.Emit(
                new AsnCreateOperationDto(
                    asn,
                    operation
                )
            );
            logger.LogTrace("АСН [{0}] запуск [{1}] лимит [{2}].", asnId, task.Dose, task.LimitId);
            eventService.Add(EventAction.StartAsn, new { asn, task, limit });
            return operation;
        }
        catch (Exception)
        {
            // Gives back the reservation by reserving the negative dose: a dose of 50 becomes
            // ReserveVolume(limit.Id, -50). The caught exception is then rethrown unchanged.
            if (limit != null)
                await limitService.ReserveVolume(limit.Id, -task.Dose.Value);
            throw;
        }
    }

    /// <summary>
    /// Launch path without the operator identity, shift, repair, verification and filling-mode
    /// checks and without any limit reservation, so nothing is rolled back on failure and the event
    /// carries no limit.
    /// </summary>
    public async Task<TaskModel> SystemStart(int asnId, AsnFillingTask task)
    {
        if (!licenseService.IsLicenseCorrect()) throw new LicenseNotFoundException();
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null) throw new ObjectNotFoundException(nameof(asn));

        var asnControl = unitControlService.GetAsnControl(asn.Id);
        if (asnControl == null)
        {
            logger.LogError("АСН [{0}] контроллер не запущен", asnId);
            throw new UnitStoppedException();
        }

        var operation = await asnOperationService.CreateOperation(asn.Id, task);
        await asnControl.Start(task);
        hubManager.Emit(
            new AsnCreateOperationDto(
                asn,
                operation
            )
        );
        logger.LogTrace("АСН [{0}] запуск [{1}] лимит [{2}].", asnId, task.Dose, task.LimitId);
        eventService.Add(EventAction.StartAsn, new { asn, task });
        return operation;
    }

    /// <summary>
    /// Interception, release and declining an external interception request each pass straight to
    /// the controller and log the Asn id and name in the event.
    /// </summary>
    public async Task InterceptionControl(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        await asnControl.InterceptionControl();
        eventService.Add(EventAction.InterceptionEntity, new { EntityId = asn.Id, EntityName = asn.Name });
    }

    public async Task ReleaseControl(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        await asnControl.ReleaseControl();
        eventService.Add(EventAction.ReleaseControlEntity, new { EntityId = asn.Id, EntityName = asn.Name });
    }

    public async Task DeclineExternalRequestInterceptionControl(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        await asnControl.DeclineExternalRequestInterceptionControl();
        eventService.Add(EventAction.DeclineExternalInterceptionEntity, new { EntityId = asn.Id, EntityName = asn.Name });
    }

    /// <summary>
    /// Stop, Pause and ClearError refuse an Asn in repair, while Continue, ToggleServiceMode and
    /// the control handover commands do not check its state.
    /// </summary>
    public async Task Stop(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        if (asn.State == AsnState.Repair) throw new AsnUnderRepairException();
        await asnControl.Stop();
        eventService.Add(EventAction.StopAsn, new { asn.Id, AsnName = asn.Name });
    }

    public async Task Pause(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        if (asn.State == AsnState.Repair) throw new AsnUnderRepairException();
        await asnControl.Pause();
        eventService.Add(EventAction.PauseAsn, new { asn.Id, AsnName = asn.Name });
    }

    public async Task Continue(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        await asnControl.Continue();
        eventService.Add(EventAction.ContinueAsn, new { asn.Id, AsnName = asn.Name });
    }

    public async Task ClearError(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        if (asn.State == AsnState.Repair) throw new AsnUnderRepairException();
        await asnControl.ClearError();
        eventService.Add(EventAction.ClearErrorAsn, new { asn.Id, AsnName = asn.Name });
    }

    /// <summary>
    /// The controller returns the new service-mode state: true logs SetAsnServiceMode and false
    /// logs ResetAsnServiceMode.
    /// </summary>
    public async Task ToggleServiceMode(int asnId)
    {
        var (asn, asnControl) = await GetAsnControl(asnId);
        var state = asnControl.ToggleServiceMode();
        var evAction = state ? EventAction.SetAsnServiceMode : EventAction.ResetAsnServiceMode;
        eventService.Add(evAction, new { asn.Id, AsnName = asn.Name });
    }

    /// <summary>
    /// Shared guard for the control commands: the operator shift's user must be the current user,
    /// the Asn must exist, and its controller must be running. Any failure throws before the
    /// controller is touched. Unlike Start, it checks neither the license nor whether the shift is
    /// open.
    /// </summary>
    private async Task<Tuple<AsnModel, IAsnEntity<object>>> GetAsnControl(int asnId)
    {
        if (_shiftManager.OperatorShift?.UserId != userManagerService.Current?.Id)
            throw new AccessDeniedException();
        var asn = await asnRepository.GetAsync(asnId);
        if (asn == null) throw new ObjectNotFoundException(nameof(asn));
        var asnControl = unitControlService.GetAsnControl(asnId);
        if (asnControl == null) throw new UnitStoppedException();
        return new Tuple<AsnModel, IAsnEntity<object>>(asn, asnControl);
    }
}

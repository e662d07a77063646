/*
 * Handles both the end-filling and the sync-filling messages for an ASN along one path: record an
 * event, save the filling as an operation, emit the saved operation through the hub, then close
 * the out-task for it. The sync variant also logs the payload's operation number and the last
 * operation number, and forwards the latter in the message it emits. Saving must come first,
 * because both the emitted message and the task closing use the operation it returns.
 */
using Sakura.Core.Common;
using Sakura.Core.Common.Manager;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Managers;
using Sakura.Modules.Operation.Dto;
using Sakura.Modules.Operation.Interfaces;

namespace Sakura.Modules.Operation.Handlers;

public class AsnEndFillingHandler : IHubHandler<AsnEndFillingDto>, IHubHandler<AsnSyncFillingDto>
{
    private readonly HubManager hubManager;
    private readonly EventManager eventManager;
    private readonly IOperationService operationService;
    private readonly ITaskOutService _taskOutService;

    public AsnEndFillingHandler(HubManager hubManager, EventManager eventManager,
        IOperationService operationService, ITaskOutService taskOutService)
    {
        this.hubManager = hubManager;
        this.eventManager = eventManager;
        this.operationService = operationService;
        _taskOutService = taskOutService;
    }

    public async Task Handle(AsnEndFillingDto payload)
    {
        eventManager.Add(EventAction.AsnEndFilling, new
        {
            asnId = payload.Asn.Id,
            asnName = payload.Asn.Name,
            volume = payload.Payload.Volume
        });

        var operation = await operationService.SaveOperation(payload.Asn.Id, payload.Payload);
        hubManager.Emit<AsnCloseOperationDto>(new AsnCloseOperationDto(payload.Asn, operation));
        // Runs after the emit, so listeners have already been told of the operation even if
        // closing the task then fails.
        await _taskOutService.CloseTask(operation);
    }

    public async Task Handle(AsnSyncFillingDto payload)
    {
        eventManager.Add(EventAction.AsnSyncFilling, new
        {
            asnId = payload.Asn.Id,
            asnName = payload.Asn.Name,
            volume = payload.Payload.Volume,
            currentOperationNumber = payload.Payload.NumberOperation,
            sync = payload.LastOperationNumber
        });

        var operation = await operationService.SaveOperation(payload.Asn.Id, payload.Payload);
        hubManager.Emit<AsnSyncOperationDto>(new AsnSyncOperationDto(
            payload.Asn, operation, payload.LastOperationNumber));
        await _taskOutService.CloseTask(operation);
    }
}

/*
 * Runs the witness shift, which can only be opened while an operator shift is open, and gathers
 * the verification operations and protocols tied to it. Closing is refused while unfiled
 * operations remain that are not written off, while a protocol's document is still open, or while
 * any ASN is in verification; OperationWrittenOff is how the first of these gets cleared. Every
 * state change goes through ShiftManager and is announced on the event service.
 */
using Sakura.Core.Domain.Models;
using Sakura.Core.Domain.Repositories;
using Sakura.Core.Dto;
using Sakura.Core.Exceptions;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Models;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Shift.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Modules.Shift.Services;

public class WitnessShiftService : IWitnessShiftService
{
    private UserManagerService userManagerService;
    private readonly ShiftManager _shiftManager;
    private IOperationVerificationRepository operationVerificationRepository;
    private IVerificationProtocolRepository verificationProtocolRepository;
    private IAsnRepository asnRepository;
    private readonly IEventService _eventService;

    public WitnessShiftService(
        UserManagerService userManagerService,
        ShiftManager shiftManager,
        IOperationVerificationRepository operationVerificationRepository,
        IVerificationProtocolRepository verificationProtocolRepository,
        IAsnRepository asnRepository,
        IEventService eventService
        )
    {
        this.userManagerService = userManagerService;
        this._shiftManager = shiftManager;
        this.operationVerificationRepository = operationVerificationRepository;
        this.verificationProtocolRepository = verificationProtocolRepository;
        this.asnRepository = asnRepository;
        this._eventService = eventService;
    }
    /// <summary>
    /// Открытие смены
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="AccessDeniedException"></exception>
    public async Task<ShiftModel> Open()
    {
        if (userManagerService.Current == null)
            throw new ArgumentException(nameof(UserModel));
        // A null role list and a list without Witness both deny access.
        if (userManagerService.Current.Roles == null || !userManagerService.Current.Roles.Where(u => u == UserRole.Witness).Any())
            throw new AccessDeniedException();
        if (_shiftManager.IsWitnessShiftOpen)
            throw new ShiftAlreadyOpenException();
        // Order matters here: an operator shift has to be open before a witness shift can start.
        if (!_shiftManager.IsOperatorShiftOpen)
            throw new OperatorShiftNotOpenException();
        var shift = await _shiftManager.OpenShift(new ShiftModel { UserId = userManagerService.Current.Id, StartTime = DateTimeOffset.Now, Type = UserRole.Witness });
        _eventService.Add(EventAction.OpenShift, shift);
        return shift;
    }
    public async Task<ShiftModel> Close()
    {
        if (userManagerService.Current == null)
            throw new ArgumentException(nameof(UserModel));
        // With no witness shift open, Close returns null rather than throwing.
        if (!_shiftManager.IsWitnessShiftOpen)
            return null;
        // Only the owner may close the shift; the check reads the Id of the cached shift's User
        // object.
        if (userManagerService.Current.Id != _shiftManager.WitnessShift.User.Id)
            throw new AccessDeniedException();
        // GetPayload cannot return null here, because the open witness shift was confirmed just
        // above.
        var payload = await GetPayload();
        // Blocks on an operation with no DocumentId that is not written off, or on a protocol
        // whose Document has no ClosedAt. An unfiled operation with WrittenOff true, as
        // OperationWrittenOff leaves it, does not block.
        if (payload.Operations.Where(u => u.DocumentId.HasValue == false && u.WrittenOff == false).Count() > 0 || payload.Documents.Where(u => u.Document.ClosedAt.HasValue == false).Count() > 0)
            throw new ExistLinkedDataException();
        var asn = await asnRepository.GetAsync();
        // Every ASN the repository returns is checked, and a single one in the Verification state
        // stops the close.
        if (asn.Where(u => u.State == AsnState.Verification).Count() > 0)
            throw new AsnUnderVerificationException();
        var shift = await _shiftManager.CloseShift(_shiftManager.WitnessShift);
        _eventService.Add(EventAction.CloseShift, shift);
        return shift;
    }

    public async Task<WitnessShiftDto> GetPayload()
    {
        // Returns null, not an empty DTO, when no witness shift is open.
        if (!_shiftManager.IsWitnessShiftOpen)
            return null;
        WitnessShiftDto result = new();
        // Both lists are loaded by the witness shift's Id, one repository call after the other.
        result.Operations = await operationVerificationRepository.GetForShift(_shiftManager.WitnessShift.Id);
        result.Documents = await verificationProtocolRepository.GetForShift(_shiftManager.WitnessShift.Id);
        return result;
    }
    /// <summary>
    /// списание операций
    /// </summary>
    /// <returns></returns>
    /// <exception cref="WitnessShiftNotOpenException"></exception>
    public async Task<IEnumerable<OperationVerificationModel>> OperationWrittenOff()
    {
        if (!_shiftManager.IsWitnessShiftOpen)
            throw new WitnessShiftNotOpenException();
        // Picks only this shift's verification operations that have no DocumentId; operations
        // already attached to a document are left unchanged.
        var operations = await operationVerificationRepository.GetAsync(u => u.WitnessShiftId == _shiftManager.WitnessShift.Id && u.DocumentId == null);
        foreach (var op in operations)
        {
            op.WrittenOff = true;
            // Each operation is saved on its own, so a failure partway through leaves the earlier
            // ones written off and sends no event.
            await operationVerificationRepository.UpdateAsync(op);
        }
        // The event carries the whole list, which is empty if no operation was unfiled.
        _eventService.Add(EventAction.OperationWrittenOff, operations);
        return operations;
    }
}

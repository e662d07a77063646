/*
 * Opens and closes the one operator shift for the signed-in user, checking identity and role, then
 * handing storage and cache updates to ShiftManager and announcing each change on the event
 * service. Whether a shift is open comes from ShiftManager's in-memory cache, not from a fresh
 * query. A setting read from app options on each call decides whether unsigned documents or
 * unfiled operations block closing.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common;
using Sakura.Core.Exceptions;
using Sakura.Modules.App.Models.Settings;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using Sakura.Modules.Shift.Models;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Modules.Shift.Services;

public class OperatorShiftService : IOperatorShiftService
{
    private readonly UserManagerService userManagerService;
    private readonly ShiftManager _shiftManager;
    private readonly IEventService eventService;
    private readonly IOperationRepository _operationRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IWritableOptions<AppSettings> options;

    public OperatorShiftService(
        UserManagerService userManagerService,
        ShiftManager shiftManager,
        IOperationRepository operationRepository,
        IEventService eventService,
        IDocumentRepository documentRepository,
        IWritableOptions<AppSettings> options
        )
    {
        this.userManagerService = userManagerService;
        _shiftManager = shiftManager;
        _operationRepository = operationRepository;
        this.eventService = eventService;
        this._documentRepository = documentRepository;
        this.options = options;
    }
    /// <summary>
    /// Открытие смены
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="AccessDeniedException"></exception>
    public async Task<ShiftModel> Open()
    {
        var currentUser = userManagerService.Current;
        if (currentUser == null)
        {
            // A missing current user throws an ArgumentException with no message, before any role
            // or shift check runs.
            throw new ArgumentException();
        }
        // проверяем раоли
        if (currentUser.Roles == null || currentUser.Roles.All(u => u != Glossary.User.Models.UserRole.Operator))
        {
            // A null role list and a list without Operator both end here, so a Witness-only user
            // cannot open this shift.
            throw new AccessDeniedException();
        }
        // Any open operator shift counts, whoever owns it, so a second operator is refused until
        // the first one closes.
        if (_shiftManager.IsOperatorShiftOpen)
        {
            throw new ShiftAlreadyOpenException();
        }
        // OpenShift returns the row read back from the repository, which carries the Id that Close
        // later filters documents by.
        var shift = await _shiftManager.OpenShift(new ShiftModel { UserId = currentUser.Id, StartTime = DateTimeOffset.Now, Type = Glossary.User.Models.UserRole.Operator });
        // пушим смену
        eventService.Add(EventAction.OpenShift, shift);
        return shift;
    }
    /// <summary>
    /// Закрытие смены
    /// </summary>
    /// <returns></returns>
    /// <exception cref="ArgumentException"></exception>
    /// <exception cref="ExistLinkedDataException"></exception>
    /// <exception cref="AccessDeniedException"></exception>
    public async Task<ShiftModel> Close()
    {
        if (userManagerService.Current == null)
        {
            throw new ArgumentException();
        }
        // With no operator shift open, the method returns null instead of throwing, so callers
        // must expect a null result.
        if (_shiftManager.IsOperatorShiftOpen)
        {
            if (_shiftManager.OperatorShift.UserId != userManagerService.Current.Id)
            {
                throw new AccessDeniedException();
            }
            // проверяем нет ли документов без подписи
            if (options.Value.ShiftSettings.CloseOperatorShiftMode == 1)// 1- блокировать закрытие смены при наличии документов без подписей
            {
                // Any document of this shift whose ClosedAt is still null blocks closing; with any
                // mode other than 1 both checks are skipped.
                if (await _documentRepository.GetAsMinimalQueryable().AnyAsync(u => u.ShiftId == _shiftManager.OperatorShift.Id && u.ClosedAt == null))
                {
                    throw new ExistLinkedDataException();
                }
                // проверяем - нет ли операций без привязки к документам
                if (await _operationRepository.GetAsQueryableForFullOperation().AnyAsync(u => u.DocumentId == null && u.EndTime >= _shiftManager.OperatorShift.StartTime))
                {
                    // Matches operations with no DocumentId whose EndTime is at or after the
                    // shift's StartTime, e.g. one that ended an hour into the shift and was never
                    // filed.
                    throw new ExistLinkedDataException();
                }
            }
            // CloseShift stamps EndTime, saves it and drops the shift from the cache, so
            // IsOperatorShiftOpen is false on the next call.
            var shift=await _shiftManager.CloseShift(_shiftManager.OperatorShift);
            // пушим смену
            eventService.Add(EventAction.CloseShift, shift);
            return shift;
        }
        return null;
    }
}

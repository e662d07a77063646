/*
 * Gathers a shift's data and passes it with a template id to ReportGenerator, which returns the
 * rendered report. GenerateByOpenShift takes the shift that ShiftManager holds for the operator
 * and then runs Generate. GetData loads the shift and its user, settles its time window, collects
 * operations, documents and the user's events for that window, and returns them as one anonymous
 * object for the template.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine.DTO;
using Sakura.Core.Common.TemplateEngine.Models;
using Sakura.Core.Exceptions;
using Sakura.Core.Locale;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Shift.Interfaces;
using Sakura.Modules.Shift.Managers;
using System.Linq.Expressions;

namespace Sakura.Core.Common.TemplateEngine;

public class ShiftReportGenerator
{
    private readonly ReportGenerator _reportGenerator;
    private readonly ShiftManager _shiftManager;
    private readonly UserManagerService userManagerService;
    private readonly IShiftRepository _shiftRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IOperationRepository _operationRepository;
    private readonly IEventRepository _eventRepository;

    public ShiftReportGenerator(ReportGenerator reportGenerator, ShiftManager shiftManager, UserManagerService userManagerService, IShiftRepository shiftRepository, IDocumentRepository documentRepository, IOperationRepository operationRepository, IEventRepository eventRepository)
    {
        _reportGenerator = reportGenerator;
        _shiftManager = shiftManager;
        this.userManagerService = userManagerService;
        _shiftRepository = shiftRepository;
        _documentRepository = documentRepository;
        _operationRepository = operationRepository;
        _eventRepository = eventRepository;
    }

    public async Task<ReportResultModel> GenerateByOpenShift(int templateId)
    {
        // Fails before any query when no operator shift is open, so the report cannot run without
        // a shift id.
        if (_shiftManager.OperatorShift?.Id == null)
            throw new OperatorShiftNotOpenException();

        return await Generate(_shiftManager.OperatorShift.Id, templateId);
    }

    public async Task<ReportResultModel> Generate(int shiftId, int templateId)
    {
        var data = await GetData(shiftId);
        return await _reportGenerator.Generate(templateId, data);
    }

    private async Task<object> GetData(int shiftId)
    {
        // Include loads the shift's user, which ShiftDto reads when it is built below.
        var shift = await _shiftRepository.GetAsQueryable()
            .Include(u => u.User)
            .FirstOrDefaultAsync(u => u.Id == shiftId);

        if (shift == null)
            throw new ObjectNotFoundException();

        // An open shift has no end, so the current time closes the window: a shift from 08:00
        // still open at 14:30 covers 08:00 to 14:30, and ShiftDto then shows 14:30 as its end.
        shift.EndTime ??= DateTimeOffset.Now;

        // Operations are matched only by end time inside the window, both bounds inclusive, and
        // not by user.
        var operations = await _operationRepository.GetAsQueryableForFullOperation()
            .Where(u => u.EndTime >= shift.StartTime && u.EndTime <= shift.EndTime)
            .ToListAsync();

        var documents = await _documentRepository.GetForShift(shiftId);

        // Events are limited to the shift's user; the projection runs after ToListAsync, so locale
        // formatting happens in memory and is redone each time the sequence is enumerated.
        var events = (await _eventRepository.GetAsMinimalQueryable()
            .Where(u => u.Time >= shift.StartTime && u.Time <= shift.EndTime && u.UserId == shift.UserId)
            .ToListAsync())
            .Select(u => new { u.Id, u.EntityId, u.Time, u.Action, FormatAction = EventActionLocale.ToString(u.Action), u.Payload, FormatPayload = EventActionLocale.FormatDescription(u.Action, u.Payload) });

        // TotalVolume and TotalMass are sums over the listed operations and are 0 when there are none.
        return new
        {
            User = new UserDto(userManagerService.Current),
            Shift = new ShiftDto(shift),
            Operations = operations,
            TotalVolume = operations.Sum(u => u.Volume),
            TotalMass = operations.Sum(u => u.Mass),
            Documents = documents,
            Events = events,
        };
    }
}

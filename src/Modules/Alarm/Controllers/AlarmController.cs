/*
 * Serves alarms through endpoints that all require authorization: a filtered, sorted and paged
 * list, a report file built from the same filtered rows, acknowledgement of one alarm, and summary
 * counts. The list and the report share GetQueryByParams, so their filters and ordering always
 * match. Acknowledgement is passed on to the alarm service. The counts query the repository
 * directly.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Modules.Alarm.Interfaces;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Alarm.Controllers;

[Route("api/[controller]")]
[ApiController]
public class AlarmController : ControllerBase
{
    private readonly IAlarmRepository _alarmRepository;
    private readonly IAlarmService _alarmService;
    private readonly ReportGenerator _reportGenerator;

    public AlarmController(IAlarmRepository alarmRepository, IAlarmService alarmService,
        ReportGenerator reportGenerator)
    {
        _alarmRepository = alarmRepository;
        _alarmService = alarmService;
        _reportGenerator = reportGenerator;
    }
    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        var result = await GetQueryByParams(tableRequestParams)
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);
        return Ok(result);
    }
    
    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId, [FromQuery] TableRequestParams tableRequestParams)
    {
        // The report loads every matching row with no paging, so it covers the whole filtered set
        // and not just one page.
        var result = await GetQueryByParams(tableRequestParams).ToListAsync();
        var content = await _reportGenerator.Generate(templateId, result);
        // nameof(Alarm) gives the text Alarm, which becomes the download file name.
        return TypedResults.File(content.Content, content.ContentType, nameof(Alarm));
    }

    [HttpPut("{id}/ack")]
    [Authorize]
    public async Task AckAlarm(long id, [FromQuery] string? comment)
    {
        await _alarmService.AckAlarm(id, comment);
    }

    [HttpGet("stat")]
    [Authorize]
    public async Task<object> GetStat()
    {
        // All counts alarms that are unacknowledged or still on, which is the same test as the
        // active filter below. NotAck counts only the unacknowledged ones.
        var all = await _alarmRepository.GetAsMinimalQueryable()
            .LongCountAsync(u => u.TimeAck == null || u.TimeOff == null);
        var notAck = await _alarmRepository.GetAsMinimalQueryable()
            .LongCountAsync(u => u.TimeAck == null);
        return new { All = all, NotAck = notAck };
    }

    /// <summary>
    /// The projection is an anonymous type, so the result is typed as object. Ordering by Id after
    /// the requested order keeps rows with equal sort values in a fixed sequence from one page to
    /// the next.
    /// </summary>
    private IOrderedQueryable<object> GetQueryByParams(TableRequestParams tableRequestParams)
    {
        return _alarmRepository.GetAsMinimalQueryable()
            .Include(u => u.Priority).Include(u => u.Instruction).Include(u => u.Entity).Include(u=>u.AckUser)
            .Select(u => new
            {
                u.Id, u.InstructionId, InstructionCode = u.Instruction!.Code,
                InstructionName = u.Instruction.Name, u.PriorityId, Priority = (int?)u.Priority!.Priority,
                PriorityName = u.Priority.Name, u.EntityId, EntityName = u.Entity!.Name, u.TimeOn, u.TimeOff,
                u.TimeAck, u.AckComment, u.AckUserId, AckUserName = u.AckUser.Name, u.Description, u.Value,
                u.ValueLimit, u.Tag
            }).Where(tableRequestParams.Filters)
            .Where(tableRequestParams.Special, "active", x => x.TimeAck == null || x.TimeOff == null)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .ThenBy(u => u.Id);
    }
}

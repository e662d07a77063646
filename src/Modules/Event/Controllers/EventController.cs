/*
 * Serves the event log over HTTP to authorized callers. One action returns a filtered, sorted page
 * of events; the other renders every matching event through a report template and returns the
 * file. Both project each event with its user's id and name and a localized payload description,
 * then apply the caller's filters and order to that projection.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Core.Locale;
using Sakura.Models;
using Sakura.Modules.Event.Enums;
using Sakura.Modules.Event.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Event.Controllers;

[Route("api/[controller]")]
[ApiController]
public class EventController : ControllerBase
{
    private ApplicationContext context;
    private readonly ReportGenerator _reportGenerator;
    public EventController(ApplicationContext context, ReportGenerator reportGenerator)
    {
        this.context = context;
        _reportGenerator = reportGenerator;
    }

    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] Request.TableRequestParams tableRequestParams)
    {
        // Filters and ordering run after Select, so their field names refer to the projected
        // members such as UserName or FormatPayload, not to the entity's own properties. The int?
        // cast lets events with no user come through with a null UserId.
        var query = this.context.Events.Include(u => u.User)
                        .Select(u => new
                        {
                            u.Id,
                            u.EntityId,
                            u.Time,
                            u.Action,
                            FormatPayload = EventActionLocale.FormatDescription(u.Action, u.Payload),
                            u.Payload,
                            UserId = (int?)u.User.Id,
                            UserName = u.User.Name,
                        })
                        .Where(tableRequestParams.Filters)
                        .Order(tableRequestParams.OrderBy, tableRequestParams.Direction);

        var page = await query.GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        return Ok(page);
    }

    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId, [FromQuery] Request.TableRequestParams tableRequestParams)
    {
        // Uses the same projection as GetAsync plus FormatAction, but with no paging: every event
        // that matches the filters is loaded into memory before the report is built.
        var events = await this.context.Events.Include(u => u.User)
                        .Select(u => new
                        {
                            u.Id,
                            u.EntityId,
                            u.Time,
                            u.Action,
                            FormatAction = EventActionLocale.ToString(u.Action),
                            u.Payload,
                            FormatPayload = EventActionLocale.FormatDescription(u.Action, u.Payload),
                            UserId = (int?)u.User.Id,
                            UserName = u.User.Name,
                        })
                        .Where(tableRequestParams.Filters)
                        .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
                        .ToListAsync();

        var report = await _reportGenerator.Generate(templateId, events);

        // The file is sent with the generator's content type and the download name Event.
        return Results.File(report.Content, report.ContentType, "Event");
    }
}

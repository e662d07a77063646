/*
 * Serves the entity signal table to authorized callers. Both actions build the same query from the
 * request's filters and ordering and add each signal's entity name. GetAsync returns one page of
 * results. Print loads all matching rows, turns the alarm type into localized text and renders
 * them into a downloadable file through the chosen template.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.Models;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Core.Locale;
using Sakura.Modules.EntitySignal.Interfaces;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.EntitySignal.Controllers;

[Route("api/entity-signal")]
[ApiController]
public class EntitySignalController : ControllerBase
{
    private readonly IEntitySignalRepository _entitySignalRepository;
    private readonly ReportGenerator _reportGenerator;

    public EntitySignalController(
        IEntitySignalRepository entitySignalRepository,
        ReportGenerator reportGenerator)
    {
        _entitySignalRepository = entitySignalRepository;
        _reportGenerator = reportGenerator;
    }

    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        // IgnoreQueryFilters turns off EF Core global query filters for this query, so rows they
        // would hide are still listed; GetPageAsync then applies the requested page and size.
        var models = await _entitySignalRepository
            .GetAsQueryable()
            .IgnoreQueryFilters()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .Select(u => new
            {
                u.Id,
                u.Type,
                u.Message,
                u.Tag,
                u.TimeOn,
                u.TimeOff,
                EntityName = u.Entity.Name,
            })
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        return Ok(models);
    }

    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId, [FromQuery] TableRequestParams tableRequestParams)
    {
        // This query has no paging, so every matching row is loaded, and Tag is left out of the
        // output.
        var models = await _entitySignalRepository
            .GetAsQueryable()
            .IgnoreQueryFilters()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .Select(u => new
            {
                u.Id,
                Type = AlarmTypeLocale.ToString(u.Type),
                u.Message,
                u.TimeOn,
                u.TimeOff,
                EntityName = u.Entity.Name,
            })
            .ToListAsync();

        var report = await _reportGenerator.Generate(templateId, models);

        // The report is returned under its own content type with the download name Alarm.
        return Results.File(report.Content!, report.ContentType, "Alarm");
    }
}

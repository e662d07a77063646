/*
 * Serves stored trend rows to authorized callers over HTTP. One endpoint returns them as raw rows,
 * and the other renders them through a report template as a downloadable file. Both read
 * Trend_Data through the repository, apply the caller's filters and order the rows by Id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Trend.Controllers;

[Route("api/[controller]")]
[ApiController]
public class TrendController: ControllerBase
{
    private readonly ITrendDataRepository _trendDataRepository;
    private readonly ReportGenerator _reportGenerator;

    public TrendController(
        ITrendDataRepository trendDataRepository,
        ReportGenerator reportGenerator)
    {
        _trendDataRepository = trendDataRepository;
        _reportGenerator = reportGenerator;
    }
    
    [HttpGet]
    [Authorize]
    public async Task<ActionResult> Get([FromQuery] TableRequestParams tableRequestParams)
    {
        // Data is returned as the JSON text written by TrendMetaManager: an object keyed by meta
        // Id.
        var items = await _trendDataRepository.GetAsMinimalQueryable()
            .Where(tableRequestParams.Filters)
            .OrderBy(u => u.Id)
            .Select(u => new { u.Time, u.Data })
            .ToListAsync();

        return Ok(items);
    }
    
    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId, [FromQuery] TableRequestParams tableRequestParams)
    {
        // The JSON is parsed into maps from meta Id to value, so the template gets numeric keys.
        // JsonConvert cannot become SQL, so EF Core runs this last projection in memory after
        // reading the rows.
        var items = await _trendDataRepository.GetAsMinimalQueryable()
            .Where(tableRequestParams.Filters)
            .OrderBy(u => u.Id)
            .Select(u => new { u.Time, Data = JsonConvert.DeserializeObject<Dictionary<int, object>>(u.Data) })
            .ToListAsync();

        var result = await _reportGenerator.Generate(templateId, items);
        
        // The third argument sets the file name offered for download.
        return Results.File(result.Content, result.ContentType, "Trend");
    }
}

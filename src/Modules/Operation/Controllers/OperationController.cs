/*
 * Serves operations to authorized callers as a filtered, sorted page with volume and mass totals,
 * or as a report rendered through a chosen template. Each action builds its query from the
 * request's filters and ordering.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Request;
using Sakura.Utils.Extensions;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Controllers;

[Route("api/operation")]
[ApiController]
public class OperationController : ControllerBase
{
    private readonly IOperationRepository _operationRepository;
    private readonly ReportGenerator _reportGenerator;
    public OperationController(
        IOperationRepository operationRepository,
        ReportGenerator reportGenerator)
    {
        _operationRepository = operationRepository;
        _reportGenerator = reportGenerator;
    }

    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        // This stays an unexecuted query, so the totals and the page below each run against the
        // same filtered, ordered set.
        var operations = _operationRepository.GetAsQueryableForFullOperation()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction);

        // A constant key gives one group holding all filtered rows, so the totals span every
        // match, not only the current page. When nothing matches, FirstOrDefaultAsync yields null.
        var totals = await operations
            .GroupBy(_ => true)
            .Select(u => new
            {
                Volume = u.Sum(v => v.Volume),
                Mass = u.Sum(v => v.Mass),
            })
            .FirstOrDefaultAsync();

        var data = await operations
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        var responseViewModel = new
        {
            data.PageNumber,
            data.PageSize,
            data.TotalPages,
            data.TotalRows,
            data.Content,
            Volume = totals != null ? totals.Volume : 0f,
            Mass = totals != null ? totals.Mass : 0f
        };

        return Ok(responseViewModel);
  
    }
    
    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId,  [FromQuery] TableRequestParams tableRequestParams)
    {
        // There is no paging here, and all matching rows are loaded so the report lists them in
        // full.
        var operations = await _operationRepository.GetAsQueryableForFullOperation()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .ToListAsync();

        // The template id picks the layout, and the anonymous object supplies the operations and
        // their in-memory sums.
        var result = await _reportGenerator.Generate(templateId,
            new
            {
                Operations = operations,
                TotalVolume = operations.Sum(u => u.Volume),
                TotalMass = operations.Sum(u => u.Mass),
            });

        // The returned content and content type come from the generator, and the client sees the
        // download name "Operation".
        return Results.File(result.Content, result.ContentType, "Operation");
    }
}

/*
 * Serves additive operations to authorized callers as a filtered, sorted page with volume and mass
 * totals, or as a printed report. Both actions start from the same repository query with the
 * request's filters and ordering; the listing sums all matches and then fetches one page, while
 * printing loads every match.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Operation.Controllers;

[Route("api/additive-operation")]
[ApiController]
public class AdditiveOperationController : ControllerBase
{
    private readonly IAdditiveOperationRepository _additiveOperationRepository;
    private readonly ReportGenerator _reportGenerator;
    public AdditiveOperationController(
        IAdditiveOperationRepository additiveOperationRepository,
        ReportGenerator reportGenerator)
    {
        _additiveOperationRepository = additiveOperationRepository;
        _reportGenerator = reportGenerator;
    }

    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        // The query is only composed here, so the filters and ordering carry into both the totals
        // query and the page query below.
        var operations = _additiveOperationRepository.GetAsQueryableForFullOperation()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction);

        // Grouping on a constant puts every filtered row in one group, so the sums cover all
        // matches, not just the requested page. With no matches there is no group, and the result
        // is null.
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
        // Every matching row is read into memory without paging, and the totals are summed from
        // that list.
        var operations = await _additiveOperationRepository.GetAsQueryableForFullOperation()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .ToListAsync();

        var result = await _reportGenerator.Generate(templateId,
            new
            {
                Operations = operations,
                TotalVolume = operations.Sum(u => u.Volume),
                TotalMass = operations.Sum(u => u.Mass),
            });

        // The third argument is the download name offered to the client.
        return Results.File(result.Content, result.ContentType, "AdditiveOperation");
    }
}

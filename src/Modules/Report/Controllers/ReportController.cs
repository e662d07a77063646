/*
 * Exposes report printing over HTTP. An authorized POST to api/report/print/{templateId} passes
 * the body's array of key-value rows to ReportGenerator and returns the generated content as a
 * file download named Report.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using Sakura.Core.Common.TemplateEngine;

namespace Sakura.Modules.Report.Controllers;

[Route("api/report")]
[ApiController]
public class ReportController 
{
    private readonly ReportGenerator _reportGenerator;
    public ReportController(ReportGenerator reportGenerator)
    {
        _reportGenerator = reportGenerator;
    }
    [HttpPost("print/{templateId}")]
    [Authorize]
    public async Task<IResult> GetAsync(int templateId, [FromBody] Dictionary<string, Object>[] payload)
    {
        var result = await _reportGenerator.Generate(templateId, payload);
        return Results.File(result.Content, result.ContentType, fileDownloadName: "Report");
    }
}

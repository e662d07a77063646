/*
 * Exposes template reports over an authorized REST API and converts between stored models and DTOs
 * that carry the template file as a Base64 string. Reads go straight to the repository. Create,
 * import, update and delete go through the service, which validates input and records an event for
 * each change. A missing record raises ObjectNotFoundException rather than returning null.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Exceptions;
using Sakura.Modules.Glossary.TemplateReport.Dto;
using Sakura.Modules.Glossary.TemplateReport.Interfaces;

namespace Sakura.Modules.Glossary.TemplateReport.Controllers
{
    [Route("api/template-report")]
    [ApiController]
    public class TemplateReportController : ControllerBase
    {
        private readonly ITemplateReportService templateReportService;
        private readonly ITemplateReportRepository templateReportRepository;

        public TemplateReportController(ITemplateReportService templateReportService, ITemplateReportRepository templateReportRepository)
        {
            this.templateReportService = templateReportService;
            this.templateReportRepository = templateReportRepository;
        }

        [HttpGet]
        [Authorize]
        public async Task<IEnumerable<TemplateReportWithBase64ContentDto>> Get()
        {
            // Descending IsActual puts true before false, so an actual report named "B" is listed
            // before a non-actual "A". Reports with the same flag are then ordered by name.
            var result = await templateReportRepository.GetAsQueryable()
                                                                .OrderByDescending(u => u.IsActual)
                                                                .ThenBy(u => u.Name)
                                                                .ToListAsync();
            // Runs in memory after ToListAsync, so the Base64 encoding is never translated into
            // SQL.
            return result.Select(u => new TemplateReportWithBase64ContentDto(u));
        }


        [HttpGet("{id}")]
        [Authorize]
        public async Task<TemplateReportWithBase64ContentDto> GetSingle(int id)
        {
            var result = await templateReportRepository.GetAsync(id);
            // A missing or soft-deleted id surfaces as ObjectNotFoundException instead of a 404
            // result built here.
            if (result == null) throw new ObjectNotFoundException();

            return new TemplateReportWithBase64ContentDto(result);
        }


        [HttpPost]
        [Authorize]
        public async Task<TemplateReportWithBase64ContentDto> Create([FromBody] TemplateReportWithBase64ContentDto templateReportView)
        {
            var result = await templateReportService.CreateAsync(templateReportView.ToModel());

            return new TemplateReportWithBase64ContentDto(result);
        }


        [HttpPost("import")]
        [Authorize]
        public async Task<IEnumerable<TemplateReportWithBase64ContentDto>> Import([FromBody] IEnumerable<TemplateReportWithBase64ContentDto> payload)
        {
            // The list is built before the service is called, and ToModel decodes each Base64
            // string. A single malformed entry therefore throws FormatException before any item is
            // created.
            var items = payload.Select(u => u.ToModel()).ToList();
            // ImportAsync creates the items one at a time. If a later item fails, the items before
            // it remain stored.
            var result = await templateReportService.ImportAsync(items);

            return result.Select(u => new TemplateReportWithBase64ContentDto(u));
        }


        [HttpPut("{id}")]
        [Authorize]
        public async Task<TemplateReportWithBase64ContentDto> Update(int id, [FromBody] TemplateReportWithBase64ContentDto templateReportView)
        {
            var result = await templateReportService.UpdateAsync(id, templateReportView.ToModel());

            return new TemplateReportWithBase64ContentDto(result);
        }


        [HttpDelete("{id}")]
        [Authorize]
        public async Task<ActionResult> Destroy(int id)
        {
            // The service only stamps Deleted and keeps the row, so the record merely disappears
            // from later reads.
            await templateReportService.DeleteAsync(id, false);

            return NoContent();
        }
    }
}

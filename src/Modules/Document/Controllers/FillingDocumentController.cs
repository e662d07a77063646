/*
 * Serves the api/filling-document endpoints for listing, printing, reading and editing documents.
 * The read endpoints query the document repository directly, with global query filters turned off,
 * and return anonymous projections of the documents. Listing and printing apply the same filter
 * and sort parameters, so a print run covers the same rows as the table. Only the print endpoint
 * loads every match without paging. Every create, update, close and operation-linking call
 * requires the Operator role and goes through the filling-document service, and the controller
 * returns whatever that service gives back.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine;
using Sakura.Models;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;
using Sakura.Request;
using Sakura.Utils.Extensions;

namespace Sakura.Modules.Document.Controllers;

[Route("api/filling-document")]
[ApiController]
public class FillingDocumentController : ControllerBase
{
    private readonly IFillingDocumentService _fillingDocumentService;
    private readonly IOperationRepository _operationRepository;
    private readonly DocumentReportGenerator _documentReportGenerator;
    private readonly IDocumentRepository _documentRepository;
    private readonly ReportGenerator _reportGenerator;

    public FillingDocumentController(
        IFillingDocumentService fillingDocumentService,
        IOperationRepository operationRepository,
        DocumentReportGenerator documentReportGenerator,
        IDocumentRepository documentRepository,
        ReportGenerator reportGenerator
    )
    {
        _fillingDocumentService = fillingDocumentService;
        _operationRepository = operationRepository;
        _documentReportGenerator = documentReportGenerator;
        _documentRepository = documentRepository;
        _reportGenerator = reportGenerator;
    }

    /// <summary>
    /// Returns one page of documents together with their type names, template report ids, operator
    /// name and linked operations.
    /// </summary>
    [HttpGet]
    [Authorize]
    public async Task<ActionResult> GetAsync([FromQuery] TableRequestParams tableRequestParams)
    {
        // Because global query filters are disabled, rows those filters would normally hide can
        // still match the request's filters.
        var query = _documentRepository
            .GetAsQueryable()
            .Include(u => u.Operations)
            .IgnoreQueryFilters()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction);

        // The projection runs in the database, and GetPageAsync then applies the page number and
        // size from the request.
        var page = await query
            .Select(u => new
            {
                u.Id,
                u.Number,
                u.CreatedAt,
                u.ClosedAt,
                u.Data,
                u.ShiftId,
                u.DocumentTypeId,
                DocumentTypeName = u.DocumentType.Name,
                DocumentTypeShortName = u.DocumentType.ShortName,
                DocumentTypeTemplateReportIds = u.DocumentType.TemplateReportIds,
                OperatorName = u.Shift.User.Name,
                u.Operations,
            })
            .GetPageAsync(tableRequestParams.Page, tableRequestParams.Size);

        return Ok(page);
    }

    [HttpGet("print/{templateId}")]
    [Authorize]
    public async Task<IResult> Print(int templateId, [FromQuery] TableRequestParams tableRequestParams)
    {
        // This uses the same filter and order as GetAsync, without loading operations and without
        // paging, so every matching document goes to the report.
        var documents = await _documentRepository
            .GetAsQueryable()
            .IgnoreQueryFilters()
            .Where(tableRequestParams.Filters)
            .Order(tableRequestParams.OrderBy, tableRequestParams.Direction)
            .Select(u => new
            {
                u.Id,
                u.Number,
                u.CreatedAt,
                u.ClosedAt,
                u.Data,
                u.ShiftId,
                u.DocumentTypeId,
                DocumentTypeName = u.DocumentType.Name,
                DocumentTypeShortName = u.DocumentType.ShortName,
                DocumentTypeTemplateReportIds = u.DocumentType.TemplateReportIds,
                OperatorName = u.Shift.User.Name,
            })
            .ToListAsync();

        // templateId picks the report template, which is filled with the projected document list.
        var result = await _reportGenerator.Generate(templateId, documents);

        // The download name is fixed and has no extension. The content type comes from the
        // generator.
        return Results.File(result.Content, result.ContentType, "FillingDocument");
    }

    [HttpGet("{id}")]
    [Authorize]
    public async Task<ActionResult> Get(long id)
    {
        // Global query filters are ignored here too, so this lookup can find documents that the
        // list endpoint can also reach.
        var document = await _documentRepository.GetAsQueryable().IgnoreQueryFilters().FirstOrDefaultAsync(u => u.Id == id);
        if (document == null)
        {
            return NotFound();
        }

        // Operations are loaded separately through the full-operation query rather than from the
        // document's navigation property. This also ignores filters and matches on DocumentId.
        var operations = await _operationRepository
            .GetAsQueryableForFullOperation()
            .IgnoreQueryFilters()
            .Where(u => u.DocumentId == document.Id)
            .ToListAsync();

        // The response includes the document's type and shift entities as loaded, alongside the
        // separately queried operations.
        var result = new
        {
            document.Id,
            document.DocumentTypeId,
            document.DocumentType,
            document.Number,
            document.CreatedAt,
            document.ClosedAt,
            document.Data,
            document.ShiftId,
            document.Shift,
            Operations = operations
        };
        return Ok(result);
    }

    [HttpPost("{documentTypeId}")]
    [Authorize(Roles = "Operator")]
    public async Task<DocumentModel> Create(int documentTypeId)
    {
        return await _fillingDocumentService.Create(documentTypeId);
    }

    [HttpPut("{id}")]
    [Authorize(Roles = "Operator")]
    public async Task<ActionResult> Update(int id, [FromBody] DocumentModel document)
    {
        var result = await _fillingDocumentService.Update(id, document);
        return Ok(result);
    }

    [HttpPost("{id}/close")]
    [Authorize(Roles = "Operator")]
    public async Task<ActionResult> CloseDocument(int id)
    {
        var result = await _fillingDocumentService.Close(id);
        return Ok(result);
    }

    /// <summary>
    /// The operation ids come in the request body as a JSON array.
    /// </summary>
    [HttpPost("{id}/operation")]
    [Authorize(Roles = "Operator")]
    public async Task<ActionResult> AddOperations(long id, [FromBody] long[] operationIds)
    {
        var result = await _fillingDocumentService.AppendOperations(id, operationIds);
        return Ok(result);
    }

    /// <summary>
    /// The ids are read from the query string, for example ?operationIds=5&amp;operationIds=7,
    /// because this is a DELETE request.
    /// </summary>
    [HttpDelete("{id}/operation")]
    [Authorize(Roles = "Operator")]
    public async Task<ActionResult> RemoveOperations(long id, [FromQuery] long[] operationIds)
    {
        var result = await _fillingDocumentService.RemoveOperations(id, operationIds);
        return Ok(result);
    }

    [HttpGet("{id}/document/{idTemplate}")]
    [Authorize]
    public async Task<IResult> GenerateDocument(int id, int idTemplate)
    {
        // Generates a file for the single document id using template idTemplate. This differs from
        // Print, which works over a filtered list.
        var result = await _documentReportGenerator.Generate(id, idTemplate);

        return Results.File(result.Content, result.ContentType, "fillingDocument");
    }
}

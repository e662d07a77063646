/*
 * Builds a report for one stored document. It loads the document, fetches the ids of its linked
 * operations, and loads those operations with the full-operation query. It then passes the user,
 * the document, the shift and the operations to ReportGenerator together with the chosen template
 * id. A missing document throws ObjectNotFoundException before any template is looked up.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Common.TemplateEngine.DTO;
using Sakura.Core.Common.TemplateEngine.Models;
using Sakura.Core.Exceptions;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Glossary.User.Services;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Core.Common.TemplateEngine;

public class DocumentReportGenerator
{
    private readonly ReportGenerator _reportGenerator;
    private readonly IDocumentRepository _documentRepository;
    private readonly IOperationRepository _operationRepository;
    private readonly UserManagerService userManagerService;

    public DocumentReportGenerator(ReportGenerator reportGenerator, IDocumentRepository documentRepository,
        IOperationRepository operationRepository, UserManagerService userManagerService)
    {
        _reportGenerator = reportGenerator;
        _documentRepository = documentRepository;
        _operationRepository = operationRepository;
        this.userManagerService = userManagerService;
    }

    public async Task<ReportResultModel> Generate(long documentId, int templateId)
    {
        // IgnoreQueryFilters lets this find documents that the context's global query filters
        // would otherwise hide.
        var document = await _documentRepository.GetAsQueryable().IgnoreQueryFilters()
            .FirstOrDefaultAsync(u => u.Id == documentId);

        if (document == null)
        {
            throw new ObjectNotFoundException();
        }

        var operationIds = await _documentRepository.GetOperationIds(document.Id);

        // Contains becomes an IN filter over the collected ids, and an empty id list gives an
        // empty operations list. No ordering is applied, so operations come in whatever order the
        // query returns them.
        var operations = await _operationRepository.GetAsQueryableForFullOperation()
            .Where(u => operationIds.Contains(u.Id)).ToListAsync();

        // ReportGenerator wraps this as payload.data, so templates reach it as data.document,
        // data.operations and so on. The current user also appears at the top level. A document
        // without a shift gives a null shift, as in DocumentDto.
        var data = new
        {
            user = new UserDto(userManagerService.Current),
            document = new DocumentDto(document),
            shift = document.Shift != null ? new ShiftDto(document.Shift) : null,
            operations
        };

        // An unknown template id or an unsupported template extension throws inside
        // ReportGenerator.
        return await _reportGenerator.Generate(templateId, data);
    }
}

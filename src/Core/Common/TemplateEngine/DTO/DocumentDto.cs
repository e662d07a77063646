/*
 * Copies a DocumentModel into a DTO for report templates, turning its type and shift into their
 * own DTOs while Data passes through as the model's object.
 */
using Sakura.Modules.Document.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class DocumentDto
{
    public string Number { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset? ClosedAt { get; set; }
    public object Data { get; set; }
    public ShiftDto Shift { get; set; }
    public DocumentTypeDto DocumentType { get; set; }

    public DocumentDto() { }
    public DocumentDto(DocumentModel document)
    {
        Number = document.Number;
        CreatedAt = document.CreatedAt;
        ClosedAt = document.ClosedAt;
        Data = document.Data;
        DocumentType = new DocumentTypeDto(document.DocumentType);
        // The shift is optional here, so a document without one leaves Shift null.
        if (document.Shift != null)
        {
            Shift = new ShiftDto(document.Shift);
        }
    }
}

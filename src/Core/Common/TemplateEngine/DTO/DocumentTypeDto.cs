/*
 * Copies a DocumentTypeModel's names, description, current number, actuality flag and creation
 * time into a DTO for report templates; DocumentDto builds one for its DocumentType.
 */
using Sakura.Modules.Glossary.DocumentType.Models;

namespace Sakura.Core.Common.TemplateEngine.DTO;

public class DocumentTypeDto
{
    public string Name { get; set; }
    public string ShortName { get; set; }
    public string Description { get; set; }
    public long CurrentNumber { get; set; }
    public bool IsActual { get; set; }
    public DateTimeOffset Created { get; set; }

    public DocumentTypeDto() { }
    public DocumentTypeDto(DocumentTypeModel data)
    {
        Name = data.Name;
        ShortName = data.ShortName;
        Description = data.Description;
        CurrentNumber = data.CurrentNumber;
        IsActual = data.IsActual;
        Created = data.Created;
    }
}

/*
 * Service contract for DocumentTypeModel joining IGlossaryService and IGlossarySynchronization.
 */
using Sakura.Modules.Glossary.DocumentType.Models;

namespace Sakura.Modules.Glossary.DocumentType.Interfaces
{
    public interface IDocumentTypeService : IGlossaryService<DocumentTypeModel>, IGlossarySynchronization
    {
    }
}

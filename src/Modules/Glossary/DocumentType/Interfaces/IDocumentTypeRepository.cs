/*
 * Repository contract for DocumentTypeModel, adding no members to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.DocumentType.Models;

namespace Sakura.Modules.Glossary.DocumentType.Interfaces
{
    public interface IDocumentTypeRepository : IAsyncRepository<DocumentTypeModel>
    {
    }
}

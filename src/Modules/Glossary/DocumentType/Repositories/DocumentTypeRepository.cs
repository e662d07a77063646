/*
 * Data access for document types, all of it inherited from the generic EF repository over the
 * shared ApplicationContext.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.DocumentType.Interfaces;
using Sakura.Modules.Glossary.DocumentType.Models;


namespace Sakura.Modules.Glossary.DocumentType.Repositories
{
    public class DocumentTypeRepository : EFAsyncRepository<DocumentTypeModel, ApplicationContext>,
        IDocumentTypeRepository
    {
        public DocumentTypeRepository(ApplicationContext context) : base(context) { }
    }
}

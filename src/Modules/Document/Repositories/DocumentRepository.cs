using Microsoft.EntityFrameworkCore;

using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Document.Interfaces;
using Sakura.Modules.Document.Models;
using Sakura.Modules.Glossary.DocumentType.Models;
using Sakura.Modules.Shift.Models;

namespace Sakura.Modules.Document.Repositories
{
    public class DocumentRepository : EFAsyncRepository<DocumentModel, ApplicationContext>, IDocumentRepository
    {
        public DocumentRepository(ApplicationContext context) : base(context)
        {
        }

        /// <summary>
        /// Получение документа
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public new async Task<DocumentModel> GetAsync(long id)
        {
            return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
        }

        /// <summary>
        /// Получение документа в виде запроса к БД
        /// </summary>
        /// <returns></returns>
        public new IQueryable<DocumentModel> GetAsQueryable()
        {
            return context
                .Set<DocumentModel>()
                .Include(u => u.DocumentType)
                .Include(u => u.Shift)
                .ThenInclude(u => u.User);
        }

        /// <summary>
        /// Получить документы для смены
        /// </summary>
        /// <param name="shiftId"></param>
        /// <returns></returns>
        public async Task<IEnumerable<DocumentModel>> GetForShift(int shiftId)
        {
            // Ordered by Id, which follows creation order.
            return await GetAsQueryable().Where(u => u.ShiftId == shiftId).OrderBy(u => u.Id).ToListAsync();
        }

        /// <summary>
        /// Получить ID операций для документа
        /// </summary>
        /// <param name="documentId"></param>
        /// <returns></returns>
        public async Task<List<long>> GetOperationIds(long documentId)
        {
            return await context
                .Set<DocumentOperationModel>()
                .Where(u => u.DocumentId == documentId)
                .Select(u => u.OperationId)
                .ToListAsync();
        }

        /// <summary>
        /// Привязать операции к документу
        /// </summary>
        /// <param name="links"></param>
        /// <returns></returns>
        public async Task LinkWithOperations(IEnumerable<DocumentOperationModel> links)
        {
            // Only the key pair is copied, so the Operation objects on the incoming links are not
            // added to the context along with the links.
            var payload = links.Select(u => new DocumentOperationModel
            {
                DocumentId = u.DocumentId,
                OperationId = u.OperationId
            });

            await context.Set<DocumentOperationModel>().AddRangeAsync(payload);
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Отвязать операции от документа
        /// </summary>
        /// <param name="links"></param>
        /// <returns></returns>
        public async Task UnlinkOperations(IEnumerable<DocumentOperationModel> links)
        {
            // Stubs carrying only the key pair are enough for EF to delete the rows by key without
            // loading them first. A pair with no stored row is skipped.
            var payload = links.Select(u => new DocumentOperationModel
            {
                DocumentId = u.DocumentId,
                OperationId = u.OperationId
            }).Where(u => context.Set<DocumentOperationModel>()
                .Any(l => l.DocumentId == u.DocumentId && l.OperationId == u.OperationId));

            context.Set<DocumentOperationModel>().RemoveRange(payload);
            await context.SaveChangesAsync();
        }
    }
}

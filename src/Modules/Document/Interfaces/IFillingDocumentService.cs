/*
 * Filling document workflow: create by document type id, update, close, and add or remove
 * operations given as long id arrays, each returning a DocumentModel.
 */
using System.Threading.Tasks;
using Sakura.Modules.Document.Models;

namespace Sakura.Modules.Document.Interfaces
{
    public interface IFillingDocumentService
    {
        Task<DocumentModel> Create(int documentTypeId);
        
        Task<DocumentModel> Update(long id, DocumentModel document);

        Task<DocumentModel> Close(long id);

        Task<DocumentModel> AppendOperations(long id, long[] operationIds);

        Task<DocumentModel> RemoveOperations(long id, long[] operationIds);
    }
}

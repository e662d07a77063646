/*
 * Document repository that adds lookup by long id, listing by shift, and reading or changing links
 * between documents and operations.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Document.Models;

namespace Sakura.Modules.Document.Interfaces
{
	public interface IDocumentRepository : IAsyncRepository<DocumentModel>
	{
		Task<DocumentModel> GetAsync(long id);
		Task<IEnumerable<DocumentModel>> GetForShift(int shiftId);
		Task<List<long>> GetOperationIds(long documentId);
		/// <summary>
		/// Link and unlink both take DocumentOperationModel sequences, so callers build the same
		/// pairs for either direction.
		/// </summary>
		Task LinkWithOperations(IEnumerable<DocumentOperationModel> links);
		Task UnlinkOperations(IEnumerable<DocumentOperationModel> links);
	}
}

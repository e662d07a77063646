/*
 * Repository contract for operations that adds to the generic async repository a lookup by long id
 * and a queryable of full operation models for further query composition.
 */
using System.Linq;
using System.Threading.Tasks;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface IOperationRepository : IAsyncRepository<OperationModel>
{
    Task<OperationModel> GetAsync(long id);
    IQueryable<FullOperationModel> GetAsQueryableForFullOperation();
}

/*
 * Repository contract for additive operations that adds to the generic async repository a lookup
 * by long id and a queryable of full additive operation models.
 */
using System.Linq;
using System.Threading.Tasks;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface IAdditiveOperationRepository : Core.Domain.Repositories.IAsyncRepository<AdditiveOperationModel>
{
    Task<AdditiveOperationModel> GetAsync(long id);
    IQueryable<FullAdditiveOperationModel> GetAsQueryableForFullOperation();
}

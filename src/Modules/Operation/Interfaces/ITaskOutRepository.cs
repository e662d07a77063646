/*
 * Repository contract for outgoing tasks: lookup by long id, the list for a shift id, and the last
 * operation for an ASN, which may be null.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface ITaskOutRepository : Core.Domain.Repositories.IAsyncRepository<TaskOutModel>
{
    Task<TaskOutModel> GetAsync(long id);
    Task<List<TaskOutModel>> GetForShift(int shiftId);
    Task<TaskOutModel?> GetLastOperation(int asnId);
}

/*
 * Repository of operation verification records that adds a lookup by long id and a per-shift list
 * to the generic contract.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Domain.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Core.Domain.Repositories;

public interface IOperationVerificationRepository : IAsyncRepository<OperationVerificationModel>
{
    Task<OperationVerificationModel> GetAsync(long id);
    Task<List<OperationVerificationModel>> GetForShift(int shiftId);
}

/*
 * Contract for operations at an ASN given by integer id: creating one from a filling task yields a
 * TaskModel, saving a filling model yields the OperationModel, and SyncByIntegration takes a batch
 * of full operation models.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Unit;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface IOperationService
{
    Task<TaskModel> CreateOperation(int asnId, AsnFillingTask asnFillingTask);
    Task<OperationModel> SaveOperation(int asnId, BaseFillingModel fillingModel);
    Task SyncByIntegration(int asnId, List<FullOperationModel> data);
}

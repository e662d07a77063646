/*
 * Contract that creates an outgoing task for an ASN from a filling task and closes a task given an
 * operation, each returning the task model.
 */
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Interfaces;

public interface ITaskOutService
{
    Task<TaskOutModel> CreateTask(AsnModel asn, AsnFillingTask asnFillingTask);
    Task<TaskOutModel> CloseTask(OperationModel operation);
}

/*
 * Creates and updates operation verification records, either from operations or by id. It also
 * binds or unbinds a record to a verification protocol, and every call returns the affected
 * record.
 */
using System.Threading.Tasks;
using Sakura.Core.Domain.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Core.Domain.Services;

public interface IOperationVerificationService
{
    Task<OperationVerificationModel> Create(OperationModel operation);
    Task<OperationVerificationModel> Update(OperationModel operation);
    Task<OperationVerificationModel> Update(int id, OperationVerificationModel operation);
    Task<OperationVerificationModel> BindToDocument(int id, VerificationProtocolModel document);
    Task<OperationVerificationModel> UnbindFromDocument(int id, VerificationProtocolModel document);
}

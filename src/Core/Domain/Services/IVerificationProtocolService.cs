/*
 * Covers a verification protocol's lifecycle: create for an ASN, update, close, and attach or
 * detach operations by id, with each call returning the protocol.
 */
using System.Threading.Tasks;
using Sakura.Core.Domain.Models;

namespace Sakura.Core.Domain.Services;

public interface IVerificationProtocolService
{
    Task<VerificationProtocolModel> Create(int asnId);
    Task<VerificationProtocolModel> Update(int id, VerificationProtocolModel document);
    Task<VerificationProtocolModel> Close(int id);
    Task<VerificationProtocolModel> AppendOperation(int id, int idOperation);
    Task<VerificationProtocolModel> RemoveOperation(int id, int idOperation);
}

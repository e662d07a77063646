/*
 * Repository of verification protocols with extra lookups for a shift's protocols and for the
 * protocol of one ASN.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Sakura.Core.Domain.Models;

namespace Sakura.Core.Domain.Repositories;

public interface IVerificationProtocolRepository : IAsyncRepository<VerificationProtocolModel>
{
    Task<List<VerificationProtocolModel>> GetForShift(int shiftId);
    Task<VerificationProtocolModel> GetForAsn(int asnId);
}

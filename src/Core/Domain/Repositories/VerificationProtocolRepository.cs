/*
 * Reads verification protocols from the application context, always through one query that
 * eager-loads the protocol's ASN, its document with that document's shift and the shift's user,
 * and its operations with each operation and that operation's ASN. The lookup methods only add
 * filters to that shared query.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core.Domain.Models;
using Sakura.Modules.Operation.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Sakura.Core.Domain.Repositories
{
    /// <summary>
    /// Репозиторий протоколов поверки продукции
    /// </summary>
    public class VerificationProtocolRepository : EFAsyncRepository<VerificationProtocolModel, ApplicationContext>, IVerificationProtocolRepository
    {
        public VerificationProtocolRepository(ApplicationContext context) : base(context)
        { }
        /// <summary>
        /// Получить протокол
        /// </summary>
        /// <param name="id">Идентификатор протокола</param>
        public async Task<VerificationProtocolModel> GetAsync(int id)
        {
            return await GetAsQueryable().FirstOrDefaultAsync((t) => t.Id == id);
        }

        public IQueryable<VerificationProtocolModel> GetAsQueryable()
        {
            return context.Set<VerificationProtocolModel>()
                .Include(u => u.Asn)
                .Include(u => u.Document).ThenInclude(u => u.Shift).ThenInclude(u => u.User)
                .Include(u => u.Operations).ThenInclude(u => u.Operation).ThenInclude(u => u.Asn);
        }

        public async Task<List<VerificationProtocolModel>> GetForShift(int shiftId)
        {
            return await GetAsQueryable().Where(u => u.Document.ShiftId == shiftId).ToListAsync()!;
        }

        /// <summary>
        /// Returns the protocol for the ASN whose document has no ClosedAt, or null. Closing the
        /// document takes it out of this lookup, and when several open protocols match, the one
        /// returned is not fixed by any ordering.
        /// </summary>
        public async Task<VerificationProtocolModel> GetForAsn(int asnId)
        {
            return await GetAsQueryable().FirstOrDefaultAsync((t) => t.AsnId == asnId && t.Document.ClosedAt == null);
        }
    }
}

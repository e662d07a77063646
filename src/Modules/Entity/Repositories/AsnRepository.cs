/*
 * Stores AsnModel records through the generic EFAsyncRepository over ApplicationContext. Its only
 * change to the base class is the queryable it hands out: reads are untracked and bring the
 * related FuelType with them.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Entity.Interfaces;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.FuelType.Models;

namespace Sakura.Modules.Entity.Repositories;

public class AsnRepository : EFAsyncRepository<AsnModel, ApplicationContext>, IAsnRepository
{
    public AsnRepository(ApplicationContext context) : base(context)
    {
    }
    
    /// <summary>
    /// AsNoTracking keeps the context from tracking the returned Asn objects. Include loads
    /// FuelType in the same query, so callers can read FuelType without a second lookup.
    /// </summary>
    public override IQueryable<AsnModel> GetAsQueryable()
    {
        return context
            .Set<AsnModel>()
            .AsNoTracking()
            .Include(u => u.FuelType);
    }
}

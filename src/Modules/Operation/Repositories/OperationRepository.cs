/*
 * Reads operations through Entity Framework, loading each with its ASN and the ASN's fuel type. It
 * exposes the flattened full-operation set as a separate query.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Repositories;

public class OperationRepository : EFAsyncRepository<OperationModel, ApplicationContext>, IOperationRepository
{
    public OperationRepository(ApplicationContext context) : base(context)
    {
    }

    public async Task<OperationModel> GetAsync(long id)
    {
        return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
    }

    /// <summary>
    /// Overriding the base query gives every caller of GetAsQueryable, GetAsync included, the ASN
    /// and fuel type includes.
    /// </summary>
    public override IQueryable<OperationModel> GetAsQueryable()
    {
        return context.Set<OperationModel>()
            .Include(u => u.Asn)
            .Include(u => u.Asn.FuelType);
    }

    /// <summary>
    /// No includes, since the full model is flat.
    /// </summary>
    public IQueryable<FullOperationModel> GetAsQueryableForFullOperation()
    {
        return context.Set<FullOperationModel>();
    }
}

/*
 * Reads additive operation records through Entity Framework. The overridden GetAsQueryable always
 * loads each record's additive ASN, and GetAsync builds on it, so a single record comes back with
 * that navigation filled. GetAsQueryableForFullOperation instead flattens each record and the
 * names of its ASNs into a FullAdditiveOperationModel for listing.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Operation.Interfaces;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.Operation.Repositories;

public class AdditiveOperationRepository :
    EFAsyncRepository<AdditiveOperationModel, ApplicationContext>, IAdditiveOperationRepository
{
    public AdditiveOperationRepository(ApplicationContext context) : base(context)
    {
    }

    /// <summary>
    /// Returns null when no record has the given id.
    /// </summary>
    public async Task<AdditiveOperationModel> GetAsync(long id)
    {
        return await GetAsQueryable()
            .Where(u => u.Id == id)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// The ASN names are read inside the projection, so EF Core turns them into joins in the query;
    /// it returns only the flat models, not tracked entities.
    /// </summary>
    public IQueryable<FullAdditiveOperationModel> GetAsQueryableForFullOperation()
    {
        return GetAsMinimalQueryable()
            .Include(u => u.AdditiveAsn)
            .ThenInclude(u => u.Asn)
            .Select(u => new FullAdditiveOperationModel
            {
                Id = u.Id,
                AdditiveAsnId = u.AdditiveAsnId,
                AdditiveAsnName = u.AdditiveAsn.Name,
                AsnId = u.AdditiveAsn.AsnId,
                AsnName = u.AdditiveAsn.Asn.Name,
                Mode = u.Mode,
                StartTime = u.StartTime,
                EndTime = u.EndTime,
                Dose = u.Dose,
                Volume = u.Volume,
                Mass = u.Mass,
                MeanDensity = u.MeanDensity,
                LastDensity = u.LastDensity,
                MeanTemperature = u.MeanTemperature,
                LastTemperature = u.LastTemperature,
                StartVolumeCounter = u.StartVolumeCounter,
                EndVolumeCounter = u.EndVolumeCounter,
                StartMassCounter = u.StartMassCounter,
                EndMassCounter = u.EndMassCounter,
                NumberOfOperation = u.NumberOfOperation,
                NumberOfUnit = u.NumberOfUnit,
                NumberOfDispenser = u.NumberOfDispenser,
                Checksum = u.Checksum
            });
    }

    /// <summary>
    /// Overrides the base query so every caller of GetAsQueryable, GetAsync included, gets the
    /// additive ASN loaded.
    /// </summary>
    public override IQueryable<AdditiveOperationModel> GetAsQueryable()
    {
        return context.Set<AdditiveOperationModel>().Include(u => u.AdditiveAsn);
    }
}

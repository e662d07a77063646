/*
 * Loads partners through Entity Framework together with their contracts, each contract's limits
 * and each limit's fuel type, so one read returns the whole partner graph used in API responses.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;

using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Repositories
{
    public class PartnerRepository : EFAsyncRepository<PartnerModel, ApplicationContext>, IPartnerRepository
    {
        public PartnerRepository(ApplicationContext context) : base(context)
        {
        }

        /// <summary>
        /// Returns null when no partner has this id.
        /// </summary>
        public async Task<PartnerModel> GetAsync(int id)
        {
            return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
        }

        public override IQueryable<PartnerModel> GetAsQueryable()
        {
            // The include chain runs three levels deep (partner, contracts, limits, fuel type),
            // and every partner response carries this full graph.
            return context.Set<PartnerModel>()
                .Include(u => u.Contracts)
                .ThenInclude(u => u.Limits)
                .ThenInclude(u => u.FuelType);
        }

         
        public Task<PartnerModel> DeleteAsync(int id)
        {
            throw new NotImplementedException();
        }
    }
}

/*
 * Loads limits through Entity Framework, fetching each limit's fuel type and contract, and
 * bulk-inserts new limits. The contract service uses AddRange to save a contract's new limits, and
 * the limit service reads and updates single limits here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Glossary.FuelType.Models;
using Sakura.Modules.Glossary.Partner.Interfaces;
using Sakura.Modules.Glossary.Partner.Models;

namespace Sakura.Modules.Glossary.Partner.Repositories
{
    public class LimitRepository : EFAsyncRepository<LimitModel, ApplicationContext>, ILimitRepository
    {
        public LimitRepository(ApplicationContext context) : base(context)
        {
        }

        /// <summary>
        /// Declared with new, so it hides the base GetAsync; callers that use the base repository
        /// type get the base version, not this included query.
        /// </summary>
        public async new Task<LimitModel> GetAsync(int id)
        {
            return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
        }

        public override IQueryable<LimitModel> GetAsQueryable()
        {
            return context.Set<LimitModel>()
                .Include(u => u.FuelType)
                .Include(u => u.Contract);
        }

        /// <summary>
        /// Saves at once in its own SaveChangesAsync call, so the new limits are stored before the
        /// caller saves the contract. It returns the same instances, whose generated Ids Entity
        /// Framework fills in on save.
        /// </summary>
        public async Task<IEnumerable<LimitModel>> AddRange(IEnumerable<LimitModel> limits)
        {
            context.Set<LimitModel>().AddRange(limits);
            await context.SaveChangesAsync();
            return limits;
        }        

        public Task<LimitModel> DeleteAsync(int id)
        {
            throw new NotImplementedException();
        }
    }
}

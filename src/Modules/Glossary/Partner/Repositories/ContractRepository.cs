/*
 * Loads contracts through Entity Framework, fetching each contract's limits and their fuel types
 * together, so services can add limits to the loaded list and save the whole contract.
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
    public class ContractRepository : EFAsyncRepository<ContractModel, ApplicationContext>, IContractRepository
    {
        public ContractRepository(ApplicationContext context) : base(context)
        {
        }

        public async Task<ContractModel> GetAsync(int id)
        {
            // Returns null when no contract has this id, and the services turn that into
            // ObjectNotFoundException.
            return await GetAsQueryable().FirstOrDefaultAsync(u => u.Id == id);
        }

        public override IQueryable<ContractModel> GetAsQueryable()
        {
            // Partner is not included, so a contract loaded here has a null Partner navigation
            // unless the context already tracks that partner.
            return context.Set<ContractModel>()
                .Include(u => u.Limits)
                .ThenInclude(u => u.FuelType);
        }


        public Task<ContractModel> DeleteAsync(int id)
        {
            throw new NotImplementedException();
        }
    }
}

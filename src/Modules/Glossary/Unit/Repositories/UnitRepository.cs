/*
 * Reads units through the EF Core context and always loads their linked entities, plus the
 * FuelType of any entity that is an AsnModel. GetAsync and GetActiveUnitAsync both start from the
 * overridden GetAsQueryable, so they share those includes. They also share the soft-delete query
 * filter, so a deleted unit comes back as null or is left out of the list.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Glossary.Unit.Models;
using System.Linq;
using System.Threading.Tasks;
using Sakura.Modules.Glossary.Unit.Interfaces;
using System.Collections.Generic;

namespace Sakura.Modules.Glossary.Unit.Repositories
{
    public class UnitRepository : EFAsyncRepository<UnitModel, ApplicationContext>, IUnitRepository
    {
        public UnitRepository(ApplicationContext context) : base(context)
        {
        }

        public async Task<UnitModel?> GetAsync(int id)
        {
            return await GetAsQueryable()
                .Where(u => u.Id == id)
                .FirstOrDefaultAsync();
        }

        public override IQueryable<UnitModel> GetAsQueryable()
        {
            return context.Set<UnitModel>()
                .Include(u => u.Entities).ThenInclude(u => ((AsnModel)u).FuelType);
        }

        public async Task<List<UnitModel>> GetActiveUnitAsync()
        {
            return await GetAsQueryable()
                .Where(u => u.State == UnitState.ACTIVE)
                .ToListAsync();
        }
    }
}

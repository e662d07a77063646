/*
 * Reads and writes entity-signal rows through the shared generic EF repository, changing only the
 * base query so that results come back with their Entity already loaded.
 */
using Microsoft.EntityFrameworkCore;
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.EntitySignal.Interfaces;
using Sakura.Modules.EntitySignal.Models;

namespace Sakura.Modules.EntitySignal.Repositories;

public class EntitySignalRepository : EFAsyncRepository<EntitySignalModel, ApplicationContext>, IEntitySignalRepository
{
    /// <summary>
    /// One instance per scope, bound to that scope's context.
    /// </summary>
    public EntitySignalRepository(ApplicationContext context) : base(context)
    {
    }

    public override IQueryable<EntitySignalModel> GetAsQueryable()
    {
        return context.Set<EntitySignalModel>()
                    .Include(u => u.Entity);
    }
}

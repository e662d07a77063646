/*
 * EF repository for DbDumpModel over ApplicationContext, using the base behaviour without
 * overrides.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.App.Interfaces;
using Sakura.Modules.App.Models;

namespace Sakura.Modules.App.Repositories;

public class DbDumpRepository : EFAsyncRepository<DbDumpModel, ApplicationContext>, IDbDumpRepository
{
    public DbDumpRepository(ApplicationContext context) : base(context)
    {
    }
}

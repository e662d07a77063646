/*
 * Generic EF Core access to TrendMetaModel; TrendMetaManager builds one directly over its own
 * context instead of resolving it.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Trend.Repositories;

public class TrendMetaRepository : EFAsyncRepository<TrendMetaModel, ApplicationContext>, ITrendMetaRepository
{
    public TrendMetaRepository(ApplicationContext context) : base(context)
    {
    }
}

/*
 * Gives ITrendDataRepository the generic EF Core queries over TrendDataModel used by
 * TrendController, adding nothing of its own.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Trend.Interfaces;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Trend.Repositories;

public class TrendDataRepository : EFAsyncRepository<TrendDataModel, ApplicationContext>, ITrendDataRepository
{
    public TrendDataRepository(ApplicationContext context) : base(context)
    {
    }
}

/*
 * Async repository for trend meta models, adding nothing to the generic contract.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Trend.Interfaces
{
    public interface ITrendMetaRepository : IAsyncRepository<TrendMetaModel>
    {
    }
}

/*
 * Contract for trend metadata: create, update and delete by integer id, each returning the model,
 * plus deletion by entity id, which returns no value.
 */
using System.Threading.Tasks;
using Sakura.Modules.Trend.Models;

namespace Sakura.Modules.Trend.Interfaces;

public interface ITrendMetaService
{
    Task<TrendMetaModel> CreateAsync(TrendMetaModel data);
    Task<TrendMetaModel> UpdateAsync(int id, TrendMetaModel data);
    Task<TrendMetaModel> DeleteAsync(int id);
    Task DeleteByEntityIdAsync(int entityId);
}

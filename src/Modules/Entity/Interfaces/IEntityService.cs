/*
 * Entity service that creates under a unit id and updates or deletes by entity id; settings and
 * meta are each updated from a config string.
 */
using System.Threading.Tasks;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Interfaces
{
    public interface IEntityService
    {
        Task<EntityModel> CreateAsync(int unitId, EntityModel entity);

        Task<EntityModel> UpdateAsync(int id, EntityModel entity);

        Task<EntityModel> UpdateSettingAsync(int id, string config);

        Task<EntityModel> UpdateMetaAsync(int id, string config);

        Task<EntityModel> DeleteAsync(int id);
    }
}

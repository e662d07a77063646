/*
 * Repository contract for EntityModel, with no members beyond IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Entity.Models;

namespace Sakura.Modules.Entity.Interfaces
{
    public interface IEntityRepository : IAsyncRepository<EntityModel>
    {
    }
}

/*
 * Repository contract for EntitySignalModel, adding nothing to IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.EntitySignal.Models;

namespace Sakura.Modules.EntitySignal.Interfaces
{
    public interface IEntitySignalRepository : IAsyncRepository<EntitySignalModel>
    {
    }
}

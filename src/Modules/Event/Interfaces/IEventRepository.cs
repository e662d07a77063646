/*
 * Repository contract for EventModel, with no members beyond IAsyncRepository.
 */
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Event.Models;

namespace Sakura.Modules.Event.Interfaces
{
    public interface IEventRepository : IAsyncRepository<EventModel>
    {
    }
}

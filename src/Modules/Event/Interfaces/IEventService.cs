/*
 * Event logging: Add takes an optional nullable entity id, and AddAsync takes a required one
 * placed before the payload.
 */
using System.Threading.Tasks;
using Sakura.Modules.Event.Enums;

namespace Sakura.Modules.Event.Interfaces
{
    public interface IEventService
    {
        void Add(EventAction action, object payload, long? entityId = null);
        
        Task AddAsync(EventAction action, long entityId, object payload);
    }
}

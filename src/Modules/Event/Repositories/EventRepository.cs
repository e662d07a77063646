/*
 * Event storage built on the generic async EF repository over ApplicationContext. It adds nothing
 * beyond what the base class provides.
 */
using Sakura.Core;
using Sakura.Core.Domain.Repositories;
using Sakura.Modules.Event.Interfaces;
using Sakura.Modules.Event.Models;

namespace Sakura.Modules.Event.Repositories
{
    public class EventRepository : EFAsyncRepository<EventModel, ApplicationContext>, IEventRepository
    {
        public EventRepository(ApplicationContext context) : base(context)
        {
        }
    }
}

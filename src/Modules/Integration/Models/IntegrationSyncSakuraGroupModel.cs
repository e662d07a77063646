/*
 * One resource type and the synchronization kinds it uses.
 */
using Sakura.Modules.Integration.Enums;
using Sakura.Modules.Resource.Enums;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationSyncSakuraGroupModel
    {
        public ResourceType Resource { get; set; }
        public IntegrationSyncSakuraSynchronizedType[] SynchronizationType { get; set; }
    }
}

/*
 * Remote server, token, period and resource groups for synchronization.
 */
using System.Collections.Generic;

namespace Sakura.Modules.Integration.Models
{
    public class IntegrationSyncSakuraModel
    {
        public string Server { get; set; }
        public string Token { get; set; }
        public ushort Period { get; set; }
        public List<IntegrationSyncSakuraGroupModel> Groups { get; set; }
    }
}

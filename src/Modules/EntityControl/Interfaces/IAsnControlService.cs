/*
 * ASN control by asn id, with the same ownership calls as the additive and PAZ control services
 * plus filling run control, error clearing and service-mode toggling.
 */
using System.Threading.Tasks;
using Sakura.Core.Common.Models;
using Sakura.Core.Entity.Additive.Models;
using Sakura.Core.Unit.Common.Models;
using Sakura.Modules.Entity.Models;
using Sakura.Modules.Operation.Models;

namespace Sakura.Modules.EntityControl.Interfaces
{
    public interface IAsnControlService
    {
        Task InterceptionControl(int asnId);

        Task ReleaseControl(int asnId);

        Task DeclineExternalRequestInterceptionControl(int asnId);

        /// <summary>
        /// Start and SystemStart share a signature and both return a TaskModel.
        /// </summary>
        Task<TaskModel> Start(int asnId, AsnFillingTask task);

        Task<TaskModel> SystemStart(int asnId, AsnFillingTask task);

        Task Stop(int asnId);

        Task Pause(int asnId);

        Task Continue(int asnId);

        Task ClearError(int asnId);

        Task ToggleServiceMode(int asnId);
    }
}

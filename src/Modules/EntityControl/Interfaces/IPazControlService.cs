/*
 * PAZ control by entity id: the three ownership calls shared with the ASN and additive services,
 * error clearing, and entering and leaving manual mode.
 */
using System.Threading.Tasks;

namespace Sakura.Modules.EntityControl.Interfaces
{
    public interface IPazControlService
    {
        Task InterceptionControl(int entityId);

        Task ReleaseControl(int entityId);

        Task DeclineExternalRequestInterceptionControl(int entityId);

        Task ClearError(int entityId);

        Task ToManual(int entityId);

        Task FromManual(int entityId);
    }
}

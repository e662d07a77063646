/*
 * Additive control by entity id: the ownership calls (intercept, release, decline an external
 * request) plus run control; Start passes an AdditiveTaskModel and Launch does not.
 */
using System.Threading.Tasks;
using Sakura.Core.Entity.Additive.Models;

namespace Sakura.Modules.EntityControl.Interfaces
{
    public interface IAdditiveControlService
    {
        Task InterceptionControl(int entityId);

        Task ReleaseControl(int entityId);

        Task DeclineExternalRequestInterceptionControl(int entityId);

        Task Start(int entityId, AdditiveTaskModel task);

        Task Launch(int entityId);

        Task Stop(int entityId);

        Task Pause(int entityId);

        Task Continue(int entityId);
    }
}

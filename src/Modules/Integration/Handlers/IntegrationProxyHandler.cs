/*
 * Forwards each event taken from the hub to the notification manager.
 */
using System.Threading.Tasks;
using Sakura.Core.Common;
using Sakura.Modules.Event.Models;
using Sakura.Modules.Integration.Managers;

namespace Sakura.Modules.Integration.Handlers;

public class IntegrationProxyHandler : IHubHandler<EventModel>
{
    private readonly IntegrationNotificationManager _integrationNotificationManager;

    public IntegrationProxyHandler(IntegrationNotificationManager integrationNotificationManager)
    {
        _integrationNotificationManager = integrationNotificationManager;
    }

    /// <summary>
    /// NewEvent sends its requests synchronously, so they finish before the already-completed Task
    /// is returned.
    /// </summary>
    public Task Handle(EventModel payload)
    {
        _integrationNotificationManager.NewEvent(payload);
        return Task.CompletedTask;
    }
}

/*
 * One rule: the event action it fires on and its target URL.
 */
using Sakura.Modules.Event.Enums;

namespace Sakura.Modules.Integration.Models.Notification
{
    public class IntegrationNotificationGroupModel
    {
        public EventAction Event { get; set; }
        public string HttpMethod { get; set; }
        public string Url { get; set; }
    }
}

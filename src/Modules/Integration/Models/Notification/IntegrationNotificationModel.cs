/*
 * Notification settings; only Groups are read, and an empty Groups list turns the integration off.
 */
using System.Collections.Generic;
using Sakura.Modules.Integration.Enums;

namespace Sakura.Modules.Integration.Models.Notification
{
    public class IntegrationNotificationModel
    {
        public IntegrationNotificationType Type { get; set; }
        public List<IntegrationNotificationGroupModel> Groups { get; set; }
    }
}

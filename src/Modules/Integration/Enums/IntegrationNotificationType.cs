/*
 * Lists the notification delivery channels; HTTP is the only one defined.
 */
namespace Sakura.Modules.Integration.Enums;

public enum IntegrationNotificationType
{
    Http,
}

/*
 * Lists the integration kinds: Modbus, database, REST API, SyncSakura and notification.
 */
namespace Sakura.Modules.Integration.Enums;

public enum IntegrationType
{
    Modbus,
    Database,
    RestApi,
    SyncSakura,
    Notification,
}

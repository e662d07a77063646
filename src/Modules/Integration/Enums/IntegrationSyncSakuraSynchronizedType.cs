/*
 * Lists synchronization event kinds: a track being created, updated or deleted, and sending an
 * update.
 */
namespace Sakura.Modules.Integration.Enums;

public enum IntegrationSyncSakuraSynchronizedType
{
    TrackCreated,
    TrackUpdate,
    TrackDelete,
    SendUpdate
}

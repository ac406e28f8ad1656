using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for SignalR hub notification service
/// Sends real-time notifications when entities are synced
/// </summary>
public interface ISyncHubNotifier
{
    /// <summary>
    /// Notifies clients and other servers that new changes are available for an event
    /// </summary>
    /// <param name="eventCode">Event code that has new changes</param>
    /// <param name="entityType">Type of entity that changed (Session, Attendee, etc.)</param>
    /// <param name="sourceServerCode">Server that made the change</param>
    Task NotifyChangesAvailableAsync(string? eventCode, string entityType, string? sourceServerCode = null);

    /// <summary>
    /// Broadcast sync-now to all connected clients (or a specific event group)
    /// </summary>
    /// <param name="eventCode">Event code to target, or null to broadcast to all connected clients</param>
    Task BroadcastSyncNowAsync(string? eventCode = null);

    /// <summary>
    /// Pushes a fresh heartbeat status to the cloud so the server detail page
    /// reflects manual local actions immediately (no wait for the next tick).
    /// </summary>
    Task BroadcastServerStatusAsync(ServerStatusDto status);
}

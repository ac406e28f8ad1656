namespace EvmeVan.Core.Services;

/// <summary>
/// Notifies the cloud SyncHub that a server should subscribe to sync for a newly
/// assigned event, immediately — so its changes don't wait for the next periodic
/// background cycle. Called when an event code is assigned to the server.
/// </summary>
public interface ISyncEventSubscriptionNotifier
{
    /// <summary>
    /// Ensures this server is registered in the cloud SyncHub for the given event,
    /// without waiting for the next periodic sync. Safe to call when offline — the
    /// existing 2-second delayed sync path plus the existing periodic cycle are the
    /// fallback. Calling this when already subscribed is a cheap, harmless no-op.
    /// </summary>
    Task EnsureSubscribedAsync(string eventCode, CancellationToken ct = default);
}

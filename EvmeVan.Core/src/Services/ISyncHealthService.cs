namespace EvmeVan.Core.Services;

/// <summary>
/// Pre-flight sync health check - finds the ways a
/// subscribed event can drift or go stale BEFORE a sync run silently
/// skips or loses data.
/// </summary>
public interface ISyncHealthService
{
    /// <summary>
    /// Runs every pre-flight check for the given event codes (this server's
    /// local view of its subscriptions) and returns a finding per problem
    /// (nothing when clean). Read-only. If the cloud is unreachable the
    /// server-side checks are skipped - the local checks still run.
    /// </summary>
    Task<IReadOnlyList<SyncHealthFinding>> CheckAsync(
        IEnumerable<string> subscribedEventCodes,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// Kind of problem reported by the pre-flight sync health check
/// </summary>
public enum SyncHealthKind
{
    /// <summary>
    /// Subscription is for an event that has been deleted.
    /// </summary>
    SubscriptionEventDeleted,
    /// <summary>
    /// Subscription names an event that cannot be found.
    /// </summary>
    SubscriptionEventMissing,
    /// <summary>
    /// Assignment points at a deleted event.
    /// </summary>
    AssignmentEventDeleted,
    /// <summary>
    /// Assignment exists but is stale.
    /// </summary>
    AssignmentStale
}

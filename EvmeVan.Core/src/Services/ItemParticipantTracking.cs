using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

/// <summary>
/// Change-tracking helpers for participant-scoped entities. Recording a change
/// against an <see cref="ItemParticipant"/> is what lets the offline-first sync
/// push that attachment to the master and fan it out to every event database.
/// </summary>
public static class ItemParticipantTracking
{
    /// <summary>
    /// The <see cref="SyncQueueItem.EntityType"/> recorded for a participant-scoped
    /// entity.
    /// </summary>
    public const string EntityTypeName = "ItemParticipant";

    /// <summary>
    /// Enqueues a participant-scoped entity for sync. The row must already be
    /// assigned its <see cref="ItemParticipant.EventCode"/> so the master can
    /// route it to the owning event's database; the change is stored under it.
    /// </summary>
    /// <param name="writer">
    /// The database-specific tracking writer, so the change is recorded in the
    /// same database the row lives in.
    /// </param>
    /// <param name="link">The participant-scoped entity being recorded.</param>
    /// <param name="operation">
    /// One of the <c>TrackingOperations</c> constants.
    /// </param>
    /// <param name="ct">Propagates task cancellation.</param>
    /// <returns>A task that completes once the change has been enqueued.</returns>
    public static Task RecordLinkChangeAsync(
        this ITrackingWriter writer,
        ItemParticipant link,
        string operation,
        CancellationToken ct = default)
    {
        // The whole link is serialized as the sync payload, so every public property of
        // ItemParticipant crosses to the master; renaming or adding a property changes what other
        // databases receive. EventCode is passed separately because the master routes on it, and
        // it must be set before this call.
        return writer.RecordChangeAsync(
            EntityTypeName,
            link.Id,
            link.EventCode,
            operation,
            System.Text.Json.JsonSerializer.Serialize(link),
            ct: ct);
    }
}

using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for tracking writer
/// </summary>
public interface ITrackingWriter
{
    /// <summary>
    /// Record a sync change
    /// </summary>
    /// <param name="trackingId">Stable per-change GUID — reuse at return-leg enqueue sites so the RecordChange guard can dedup; generated when null</param>
    Task RecordChangeAsync(
        string entityType,
        string entityId,
        string eventCode,
        string operation,
        string? snapshotJson = null,
        string? changedFieldsJson = null,
        string? sourceServerCode = null,
        string? createdBy = null,
        string? trackingId = null,
        long? originTimestamp = null,
        CancellationToken ct = default);

    /// <summary>
    /// Record an audit event
    /// </summary>
    Task RecordAuditEventAsync(
        TrackingType type,
        string entityType,
        string entityId,
        string eventCode,
        string? value = null,
        string? detailJson = null,
        string? createdBy = null,
        CancellationToken ct = default);
}

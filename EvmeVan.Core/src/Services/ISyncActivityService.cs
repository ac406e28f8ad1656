using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Lists recent sync activity with one row per presentation, optionally filtered by event, entity
/// type and operation, capped at limit rows.
/// </summary>
public interface ISyncActivityService
{
    /// <summary>
    /// Return a flat list of recent sync activity items (one row per
    /// Presentation, with File/FileSessions/FileMedia aggregated as Files),
    /// optionally filtered by event code.
    /// Designed for server-side pagination — caller passes a larger Take
    /// and Blazor slices it client-side.
    /// </summary>
    Task<IEnumerable<SyncActivityItem>> GetRecentAsync(
        string? eventCode = null,
        string? entityType = null,
        string? operation = null,
        int limit = 300,
        CancellationToken ct = default);
}

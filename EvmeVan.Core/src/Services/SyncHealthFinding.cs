using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// A SyncHealth data-quality finding, carrying which event/server it concerned
/// and when that server last synced.
/// </summary>
public record SyncHealthFinding(
    SyncHealthKind Kind,
    string EventCode,
    string ServerCode = "",
    DateTimeOffset? LastSync = null);

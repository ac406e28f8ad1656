using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// The read-only shape of a purge before anything is destroyed. Rows listed in
/// <see cref="NotSoftDeleted"/> and <see cref="TooRecentlyDeleted"/> are reported separately.
/// </summary>
public record PurgeBlastRadius(
    EntityType EntityType,
    int Events,
    int Rooms,
    int Sessions,
    int Presentations,
    int Posters,
    int People,
    int Links,
    int MetadataRows,
    IReadOnlyList<string> EventCodes,
    IReadOnlyList<string> NotSoftDeleted,
    IReadOnlyList<string> TooRecentlyDeleted)
{
    /// <summary>
    /// Sums every row count except EventCodes, NotSoftDeleted and TooRecentlyDeleted, which are
    /// lists rather than counts; for example, 1 event, 3 rooms and 10 sessions with the rest zero
    /// give 14.
    /// </summary>
    public int TotalRows => Events + Rooms + Sessions + Presentations + Posters + People + Links + MetadataRows;

    /// <summary>True when any row is listed as not soft-deleted or too recently deleted.</summary>
    public bool HasIneligibleRows => NotSoftDeleted.Count > 0 || TooRecentlyDeleted.Count > 0;
}

namespace EvmeVan.Core.Services;

/// <summary>
/// One entry of a replica manifest compared by the reconciler.
/// </summary>
/// <param name="ModifiedAtUnixUTC">Last modification time as a Unix timestamp, UTC.</param>
/// <param name="Deleted">Whether the entity is marked as deleted.</param>
public record ManifestEntry(
    string EntityType,
    string EntityId,
    string Hash,
    long ModifiedAtUnixUTC,
    bool Deleted);

/// <summary>
/// Kind and Action are free strings, so no set of allowed values is enforced by this record; its
/// equality compares all four fields.
/// </summary>
public record ReconcileDifference(string EntityType, string EntityId, string Kind, string Action);

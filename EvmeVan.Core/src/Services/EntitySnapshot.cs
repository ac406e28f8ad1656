using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

/// <summary>
/// A full-row snapshot of an event-scoped entity, used by reconciliation.
/// <see cref="SnapshotJson"/> is the entity serialized as JSON so it can be
/// crossed over HTTP without dragging in the EF entity graph.
/// </summary>
public record EntitySnapshot(
    string EntityType,
    string EntityId,
    string EventCode,
    string SnapshotJson,
    long ModifiedAtUnixUTC,
    bool Deleted);

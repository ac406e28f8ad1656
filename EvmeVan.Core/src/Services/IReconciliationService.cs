using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// Per-event reconciliation.
/// </summary>
public interface IReconciliationService
{
    /// <summary>Manifest entries for this event.</summary>
    Task<IReadOnlyList<ManifestEntry>> BuildManifestAsync(string eventCode, CancellationToken ct = default);

    /// <summary>EntitySnapshot per entity ID.</summary>
    Task<IReadOnlyList<EntitySnapshot>> GetSnapshotsAsync(string entityType, IReadOnlyList<string> entityIds, CancellationToken ct = default);

    /// <summary>
    /// Reconciles the event; <paramref name="dryRun"/> reports without writing.
    /// </summary>
    Task<ReconcileReport> ReconcileEventAsync(string eventCode, bool dryRun = false, CancellationToken ct = default);
}

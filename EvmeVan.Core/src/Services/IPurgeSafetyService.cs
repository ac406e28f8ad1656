using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

// Purge safety: previews the blast radius of a purge of persons or presentations and
// gates the destructive action with a confirmation and a pre-purge backup.
public interface IPurgeSafetyService
{
    /// <summary>Blast radius for a purge of the given entities.</summary>
    Task<PurgeBlastRadius> PreviewAsync(EntityType entityType, IReadOnlyList<string> ids, CancellationToken ct = default);

    /// <summary>Validate confirmation, take the backup, and return the blast radius.</summary>
    Task<PurgeBlastRadius> AuthorizeAsync(EntityType entityType, IReadOnlyList<string> ids, PurgeConfirmation confirmation, CancellationToken ct = default);

    /// <summary>Exports the entities to a purge backup file.</summary>
    Task<string> ExportAsync(EntityType entityType, IReadOnlyList<string> ids, CancellationToken ct = default);

    /// <summary>Records a purge in the audit.</summary>
    Task RecordAuditAsync(EntityType entityType, IReadOnlyList<string> ids, PurgeBlastRadius blastRadius, PurgeConfirmation confirmation, string backupPath, CancellationToken ct = default);
}

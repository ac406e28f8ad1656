using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for Purge (Expiry) audit operations.
/// </summary>
public interface IPurgeAuditRepository
{
    /// <summary>
    /// Appends one audit row for a purge run; rows are written only, never updated here.
    /// </summary>
    Task InsertAsync(PurgeAudit audit, CancellationToken ct = default);
    /// <summary>
    /// Caps the result at limit rows, 100 by default, so the full audit history is not loaded at
    /// once.
    /// </summary>
    Task<IEnumerable<PurgeAudit>> GetRecentAsync(int limit = 100, CancellationToken ct = default);
}

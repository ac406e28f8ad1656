/*
 * Contract for recording entity changes as old and new JSON snapshots. The records are queried
 * back as EntityAuditDto sequences by entity, type, server code, recency or time range.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface IEntityChangeService
{
    /// <summary>
    /// Both snapshots are nullable, syncSource defaults to null, and the call returns a string.
    /// </summary>
    Task<string> RecordAsync(string entityId, string entityType, string operation,
                             string? oldJson, string? newJson, string serverCode,
                             string? syncSource = null, CancellationToken cancellationToken = default);

    Task<IEnumerable<EntityAuditDto>> GetByEntityIdAsync(string entityId, CancellationToken cancellationToken = default);
    Task<IEnumerable<EntityAuditDto>> GetByEntityTypeAsync(string entityType, CancellationToken cancellationToken = default);
    Task<IEnumerable<EntityAuditDto>> GetByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// limit defaults to 100.
    /// </summary>
    Task<IEnumerable<EntityAuditDto>> GetRecentAsync(int limit = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// The range is given as two Unix UTC timestamps held in longs.
    /// </summary>
    Task<IEnumerable<EntityAuditDto>> GetByDateRangeAsync(long fromUnixUtc, long toUnixUtc, CancellationToken cancellationToken = default);
    Task<int> GetCountByEntityIdAsync(string entityId, CancellationToken cancellationToken = default);
}

/*
 * Declares the per-entity sync state store, addressed by id or by the pair of an entity id and an
 * entity type. Each Mark method takes that pair: MarkForSyncAsync also takes the change time and
 * an optional source computer, MarkSyncedAsync takes an optional hash, and MarkFailedAsync and
 * MarkConflictAsync take an error. A separate cursor, a long keyed by event code and source server
 * code, is read and written through GetSyncCursorAsync and SetSyncCursorAsync.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for sync state data access and management.
/// Handles the bidirectional synchronization flow tracking, queuing, and state transitions.
/// </summary>
public interface ISyncStateRepository
{
    Task<SyncState?> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<SyncState?> GetByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncState>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Caps the result at maxCount, which is 100 by default.
    /// </summary>
    Task<IEnumerable<SyncState>> GetPendingSyncsAsync(int maxCount = 100, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncState>> GetActiveSyncsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncState>> GetFailedSyncsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncState>> GetByStatusAsync(string status, CancellationToken cancellationToken = default);
    /// <summary>
    /// Age here is in seconds, while CleanupOldSyncStatesAsync takes days, so passing days here
    /// would select far newer states.
    /// </summary>
    Task<IEnumerable<SyncState>> GetStaleSyncsAsync(int olderThanSeconds, CancellationToken cancellationToken = default);
    Task<SyncState> CreateAsync(SyncState syncState, CancellationToken cancellationToken = default);
    Task<SyncState> UpdateAsync(SyncState syncState, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    Task MarkForSyncAsync(string entityId, string entityType, long modifiedAtUnixUTC, string? sourceComputerName = null, CancellationToken cancellationToken = default);
    Task MarkSyncingAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task MarkSyncedAsync(string entityId, string entityType, string? hash = null, CancellationToken cancellationToken = default);
    Task MarkFailedAsync(string entityId, string entityType, string error, CancellationToken cancellationToken = default);
    Task MarkConflictAsync(string entityId, string entityType, string error, CancellationToken cancellationToken = default);
    Task ResetSyncStateAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task<int> GetPendingSyncCountAsync(CancellationToken cancellationToken = default);
    Task CleanupOldSyncStatesAsync(int olderThanDays = 30, CancellationToken cancellationToken = default);
    Task<Dictionary<string, int>> GetStatisticsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a plain long rather than a nullable one, so a caller cannot tell from the type alone
    /// whether a cursor was ever set.
    /// </summary>
    Task<long> GetSyncCursorAsync(string eventCode, string sourceServerCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// The timestamp is a long stored under the same event code and source server pair that
    /// GetSyncCursorAsync reads.
    /// </summary>
    Task SetSyncCursorAsync(string eventCode, string sourceServerCode, long timestamp, CancellationToken cancellationToken = default);
}

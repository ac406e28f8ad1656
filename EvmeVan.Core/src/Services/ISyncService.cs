using EvmeVan.Core.DTOs;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for synchronization service between local and cloud servers
/// </summary>
public interface ISyncService
{
    /// <summary>
    /// Start the synchronization worker (background service)
    /// </summary>
    Task StartSyncAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stop the synchronization worker
    /// </summary>
    Task StopSyncAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually trigger a sync operation
    /// </summary>
    Task<SyncLog> SyncNowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually trigger a sync operation (DEPRECATED)
    /// </summary>
    Task<int> ForcePushAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync a specific entity by ID
    /// </summary>
    Task<bool> SyncEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Detect changes that need to be synced (DEPRECATED)
    /// </summary>
    Task<IEnumerable<SyncState>> DetectChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Push local changes to cloud server (DEPRECATED)
    /// </summary>
    Task<SyncLog> PushChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Pull changes from cloud server
    /// </summary>
    Task<SyncLog> PullChangesAsync(string? specificEventCode = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolve pending conflicts using server wins strategy (DEPRECATED)
    /// </summary>
    Task<int> ResolveConflictsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Manually resolve a specific conflict
    /// </summary>
    Task<bool> ResolveConflictAsync(string conflictId, string resolutionStrategy, string? customValue = null, string? resolvedBy = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all pending syncs
    /// </summary>
    Task<IEnumerable<SyncState>> GetPendingSyncsAsync(int maxCount = 100, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all unresolved conflicts
    /// </summary>
    Task<IEnumerable<SyncConflict>> GetUnresolvedConflictsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all conflicts (resolved and unresolved)
    /// </summary>
    Task<IEnumerable<SyncConflict>> GetAllConflictsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sync statistics
    /// </summary>
    Task<Dictionary<string, object>> GetSyncStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get recent sync logs
    /// </summary>
    Task<IEnumerable<SyncLog>> GetRecentSyncLogsAsync(int limit = 50, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a specific sync log by ID
    /// </summary>
    Task<SyncLog?> GetSyncLogByIdAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sync logs for a specific batch
    /// </summary>
    Task<IEnumerable<SyncLog>> GetSyncLogsByBatchIdAsync(string batchId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if sync service is currently running (DEPRECATED)
    /// </summary>
    bool IsSyncRunning { get; }

    /// <summary>
    /// Get the timestamp of the last sync operation
    /// </summary>
    DateTime? LastSyncTime { get; }

    /// <summary>
    /// Cleanup old sync records
    /// </summary>
    Task CleanupOldRecordsAsync(int olderThanDays = 30, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate sync configuration and connectivity
    /// </summary>
    Task<bool> ValidateSyncConfigurationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Mark an entity for sync (called when entity is created/updated)
    /// </summary>
    Task MarkEntityForSyncAsync(string entityId, string entityType, long modifiedAtUnixUTC, string? sourceComputerName = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sync state for a specific entity
    /// </summary>
    Task<SyncState?> GetEntitySyncStateAsync(string entityId, string entityType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reset sync state for an entity (force re-sync)
    /// </summary>
    Task ResetSyncStateAsync(string entityId, string entityType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get available cloud endpoints
    /// </summary>
    Task<IEnumerable<string>> GetAvailableCloudEndpointsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Test connectivity to cloud endpoints
    /// </summary>
    Task<bool> TestConnectivityAsync(CancellationToken cancellationToken = default);

    // ==================== API Methods ====================

    /// <summary>
    /// Get changed entities since a specific timestamp (for HTTP push protocol)
    /// </summary>
    Task<List<EntityChangeDto>> GetChangedEntitiesAsync(
        long? sinceTimestamp,
        List<string> entityTypes,
        List<string> eventCodes,
        int maxChanges,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Apply sync changes received from remote computer
    /// </summary>
    Task<(int accepted, int conflicts, List<ConflictDto> conflictDetails, List<string> errors)> ApplySyncChangesAsync(
        List<EntityChangeDto> changes,
        string sourceComputerName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if an event code exists on the cloud databases
    /// </summary>
    Task<bool> EventCodeExistsOnCloudAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Bump SyncMetadata.ModifiedAt on every entity of the event (idempotent).
    /// Used by OnboardEventWizard step 4 to make the newly-assigned event's data
    /// visible to any cloud client deriving `lastModified` from MAX(SyncVersion)
    /// on the returned changes (e.g. the live signage app).
    /// </summary>
    Task TouchAllEntitiesForEventAsync(string eventCode, string touchedBy, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adopt-not-create: for every EvmeVan.CloudServer-stamped entity
    /// of the event, write a tracking snapshot (all fields) WITHOUT touching the
    /// entity, so the browser-built LocalizationVersion chain is adopted server-side.
    /// </summary>
    Task<int> ReEmitTrackingForEventAsync(string eventCode, CancellationToken cancellationToken = default);
}

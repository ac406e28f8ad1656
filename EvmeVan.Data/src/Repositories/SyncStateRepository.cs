/*
 * Persists per-entity synchronization state in a SyncStates table using Dapper, and also stores
 * per-event, per-source-server sync cursors as rows of the same table. Each method opens its own
 * connection from the factory and disposes it when the method returns. The Mark* methods look a
 * row up by entity id and type, let the SyncState entity change its own fields, then write the
 * whole row back through UpdateAsync. Query methods pick rows by the NeedsSync, IsSyncing and
 * SyncStatus columns, and cursor rows are marked with EntityType "SyncCursor" so that cleanup
 * leaves them alone.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class SyncStateRepository : ISyncStateRepository
{
    /// <summary>
    /// Only used to open a new connection per call; no connection is held between calls.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;

    public SyncStateRepository(DatabaseFactory dbFactory)
    {
        // A null factory fails here at construction rather than on the first query.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    public async Task<SyncState?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE Id = @Id";

        return await connection.QueryFirstOrDefaultAsync<SyncState>(sql, new { Id = id });
    }

    /// <summary>
    /// With no ORDER BY, if duplicate rows exist for the same entity id and type, which of them
    /// LIMIT 1 returns is not defined by the query.
    /// </summary>
    public async Task<SyncState?> GetByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE EntityId = @EntityId AND EntityType = @EntityType
            LIMIT 1";

        return await connection.QueryFirstOrDefaultAsync<SyncState>(sql, new { EntityId = entityId, EntityType = entityType });
    }

    public async Task<IEnumerable<SyncState>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            ORDER BY Priority DESC, UpdatedAtUnixUTC DESC";

        return await connection.QueryAsync<SyncState>(sql);
    }

    /// <summary>
    /// Selects rows that need a sync and are not already being synced, highest Priority first.
    /// Within the same priority the least recently updated row comes first, so for two rows of
    /// priority 5 updated at 100 and 200, the row updated at 100 is returned first.
    /// </summary>
    public async Task<IEnumerable<SyncState>> GetPendingSyncsAsync(int maxCount = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE NeedsSync = 1 AND IsSyncing = 0
            ORDER BY Priority DESC, UpdatedAtUnixUTC ASC
            LIMIT @MaxCount";

        return await connection.QueryAsync<SyncState>(sql, new { MaxCount = maxCount });
    }

    /// <summary>
    /// Oldest UpdatedAtUnixUTC first, so rows that have been marked as syncing the longest head the
    /// list.
    /// </summary>
    public async Task<IEnumerable<SyncState>> GetActiveSyncsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE IsSyncing = 1
            ORDER BY UpdatedAtUnixUTC ASC";

        return await connection.QueryAsync<SyncState>(sql);
    }

    /// <summary>
    /// Covers both failure statuses, with the most recent error first.
    /// </summary>
    public async Task<IEnumerable<SyncState>> GetFailedSyncsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE SyncStatus IN ('Failed', 'Failed_Permanent')
            ORDER BY LastErrorAtUnixUTC DESC";

        return await connection.QueryAsync<SyncState>(sql);
    }

    public async Task<IEnumerable<SyncState>> GetByStatusAsync(string status, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM SyncStates
            WHERE SyncStatus = @Status
            ORDER BY UpdatedAtUnixUTC DESC";

        return await connection.QueryAsync<SyncState>(sql, new { Status = status });
    }

    /// <summary>
    /// The cutoff is now minus olderThanSeconds in Unix seconds. At now = 1,700,000,000 and
    /// olderThanSeconds = 3600 it is 1,699,996,400. Rows never synced (NULL timestamp) always
    /// qualify and sort before the others within a priority. The result is capped at 100 rows
    /// whatever the caller needs.
    /// </summary>
    public async Task<IEnumerable<SyncState>> GetStaleSyncsAsync(int olderThanSeconds, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        var cutoffTimestamp = DateTimeOffset.UtcNow.AddSeconds(-olderThanSeconds).ToUnixTimeSeconds();
        const string sql = @"
            SELECT * FROM SyncStates
            WHERE (LastSyncedAtUnixUTC IS NULL OR LastSyncedAtUnixUTC < @CutoffTimestamp)
              AND NeedsSync = 1
              AND IsSyncing = 0
            ORDER BY Priority DESC, LastSyncedAtUnixUTC ASC NULLS FIRST
            LIMIT 100";

        return await connection.QueryAsync<SyncState>(sql, new { CutoffTimestamp = cutoffTimestamp });
    }

    /// <summary>
    /// Writes every column from the object, including Id and CreatedAtUnixUTC as the caller or the
    /// entity set them, and returns the same instance it was given.
    /// </summary>
    public async Task<SyncState> CreateAsync(SyncState syncState, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            INSERT INTO SyncStates (
                Id, EntityId, EntityType, SourceComputerName, LastKnownModifiedAt,
                LastSyncedAtUnixUTC, SyncStatus, SyncCount, FailureCount, LastError,
                LastErrorAtUnixUTC, NeedsSync, IsSyncing, Priority, RetryCount,
                LastSyncedHash, CreatedAtUnixUTC, UpdatedAtUnixUTC, Metadata
            ) VALUES (
                @Id, @EntityId, @EntityType, @SourceComputerName, @LastKnownModifiedAt,
                @LastSyncedAtUnixUTC, @SyncStatus, @SyncCount, @FailureCount, @LastError,
                @LastErrorAtUnixUTC, @NeedsSync, @IsSyncing, @Priority, @RetryCount,
                @LastSyncedHash, @CreatedAtUnixUTC, @UpdatedAtUnixUTC, @Metadata
            )";

        await connection.ExecuteAsync(sql, syncState);
        return syncState;
    }

    public async Task<SyncState> UpdateAsync(SyncState syncState, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // The new timestamp is set on the caller's object before the write, so the returned
        // instance matches the stored row. CreatedAtUnixUTC is left out of the SET list and keeps
        // its stored value.
        syncState.UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        const string sql = @"
            UPDATE SyncStates SET
                EntityId = @EntityId,
                EntityType = @EntityType,
                SourceComputerName = @SourceComputerName,
                LastKnownModifiedAt = @LastKnownModifiedAt,
                LastSyncedAtUnixUTC = @LastSyncedAtUnixUTC,
                SyncStatus = @SyncStatus,
                SyncCount = @SyncCount,
                FailureCount = @FailureCount,
                LastError = @LastError,
                LastErrorAtUnixUTC = @LastErrorAtUnixUTC,
                NeedsSync = @NeedsSync,
                IsSyncing = @IsSyncing,
                Priority = @Priority,
                RetryCount = @RetryCount,
                LastSyncedHash = @LastSyncedHash,
                UpdatedAtUnixUTC = @UpdatedAtUnixUTC,
                Metadata = @Metadata
            WHERE Id = @Id";

        // The affected-row count is ignored, so an Id with no matching row finishes without an
        // error and without inserting anything.
        await connection.ExecuteAsync(sql, syncState);
        return syncState;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = "DELETE FROM SyncStates WHERE Id = @Id";

        var rows = await connection.ExecuteAsync(sql, new { Id = id });
        // True only when at least one row was removed; an unknown id gives false.
        return rows > 0;
    }

    /// <summary>
    /// Creates or updates the single state row for an entity. This is the only Mark* method that
    /// inserts a row when none exists.
    /// </summary>
    public async Task MarkForSyncAsync(string entityId, string entityType, long modifiedAtUnixUTC, string? sourceComputerName = null, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            // MarkForSync runs first, so the modified time and source name set below take
            // precedence over anything it changes.
            existing.MarkForSync();
            existing.LastKnownModifiedAt = modifiedAtUnixUTC;
            // A null or blank source name keeps the stored one instead of clearing it.
            if (!string.IsNullOrWhiteSpace(sourceComputerName))
                existing.SourceComputerName = sourceComputerName;
            await UpdateAsync(existing, cancellationToken);
        }
        else
        {
            var syncState = new SyncState
            {
                EntityId = entityId,
                EntityType = entityType,
                SourceComputerName = sourceComputerName ?? Environment.MachineName,
                LastKnownModifiedAt = modifiedAtUnixUTC,
                NeedsSync = true,
                SyncStatus = "Pending"
            };
            await CreateAsync(syncState, cancellationToken);
        }
    }

    /// <summary>
    /// Like the other Mark* methods below, this does nothing if no row exists for the entity. The
    /// state change itself happens in the SyncState entity and is then saved in full.
    /// </summary>
    public async Task MarkSyncingAsync(string entityId, string entityType, CancellationToken cancellationToken = default)
    {
        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            existing.MarkSyncing();
            await UpdateAsync(existing, cancellationToken);
        }
    }

    public async Task MarkSyncedAsync(string entityId, string entityType, string? hash = null, CancellationToken cancellationToken = default)
    {
        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            existing.MarkSynced(hash);
            await UpdateAsync(existing, cancellationToken);
        }
    }

    public async Task MarkFailedAsync(string entityId, string entityType, string error, CancellationToken cancellationToken = default)
    {
        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            existing.MarkFailed(error);
            await UpdateAsync(existing, cancellationToken);
        }
    }

    public async Task MarkConflictAsync(string entityId, string entityType, string error, CancellationToken cancellationToken = default)
    {
        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            existing.MarkConflict(error);
            await UpdateAsync(existing, cancellationToken);
        }
    }

    public async Task ResetSyncStateAsync(string entityId, string entityType, CancellationToken cancellationToken = default)
    {
        var existing = await GetByEntityAsync(entityId, entityType, cancellationToken);
        if (existing != null)
        {
            existing.Reset();
            await UpdateAsync(existing, cancellationToken);
        }
    }

    /// <summary>
    /// Uses the same filter as GetPendingSyncsAsync but without its row limit, so the count can
    /// exceed the number of rows one call returns.
    /// </summary>
    public async Task<int> GetPendingSyncCountAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT COUNT(*) FROM SyncStates
            WHERE NeedsSync = 1 AND IsSyncing = 0";

        return await connection.ExecuteScalarAsync<int>(sql);
    }

    /// <summary>
    /// Removes Synced rows whose last sync is older than olderThanDays. With the default of 30 the
    /// cutoff is now minus 2,592,000 seconds. Cursor rows are excluded even though they are stored
    /// as Synced, and rows with no sync time are kept.
    /// </summary>
    public async Task CleanupOldSyncStatesAsync(int olderThanDays = 30, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        var cutoffTimestamp = DateTimeOffset.UtcNow.AddDays(-olderThanDays).ToUnixTimeSeconds();
        const string sql = @"
            DELETE FROM SyncStates
            WHERE SyncStatus = 'Synced'
              AND EntityType <> 'SyncCursor'
              AND LastSyncedAtUnixUTC IS NOT NULL
              AND LastSyncedAtUnixUTC < @CutoffTimestamp";

        await connection.ExecuteAsync(sql, new { CutoffTimestamp = cutoffTimestamp });
    }

    public async Task<Dictionary<string, int>> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT
                SyncStatus,
                COUNT(*) as Count
            FROM SyncStates
            GROUP BY SyncStatus";

        // Dapper fills the tuple by column position: status from SyncStatus, count from Count.
        var results = await connection.QueryAsync<(string status, int count)>(sql);

        var statistics = new Dictionary<string, int>();
        foreach (var (status, count) in results)
        {
            statistics[status] = count;
        }

        // Total is the sum of the per-status counts, computed before the Pending entry is added
        // below, so the added zero does not change it. For Synced = 5 and Failed = 2 the result is
        // Total = 7 and Pending = 0.
        statistics["Total"] = statistics.Values.Sum();
        // Pending is always present in the result, so callers can read it without checking for the
        // key.
        if (!statistics.ContainsKey("Pending"))
        {
            statistics["Pending"] = 0;
        }

        return statistics;
    }

    /// <summary>
    /// A cursor is a SyncState row whose EntityId joins the two codes with "::", so event "E1" and
    /// server "S2" give "E1::S2". The cursor value is its LastSyncedAtUnixUTC, and 0 is returned
    /// when no row exists or the value is null.
    /// </summary>
    public async Task<long> GetSyncCursorAsync(string eventCode, string sourceServerCode, CancellationToken cancellationToken = default)
    {
        var cursorId = $"{eventCode}::{sourceServerCode}";
        var state = await GetByEntityAsync(cursorId, "SyncCursor", cancellationToken);
        return state?.LastSyncedAtUnixUTC ?? 0L;
    }

    public async Task SetSyncCursorAsync(string eventCode, string sourceServerCode, long timestamp, CancellationToken cancellationToken = default)
    {
        var cursorId = $"{eventCode}::{sourceServerCode}";
        var state = await GetByEntityAsync(cursorId, "SyncCursor", cancellationToken);
        if (state != null)
        {
            // UpdateAsync sets UpdatedAtUnixUTC again when it saves the row.
            state.LastSyncedAtUnixUTC = timestamp;
            state.UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            state.SyncStatus = "Synced";
            await UpdateAsync(state, cancellationToken);
        }
        else
        {
            // NeedsSync is false, so cursor rows never appear in the pending or stale queries.
            var syncState = new SyncState
            {
                EntityId = cursorId,
                EntityType = "SyncCursor",
                LastSyncedAtUnixUTC = timestamp,
                LastKnownModifiedAt = timestamp,
                SyncStatus = "Synced",
                NeedsSync = false
            };
            await CreateAsync(syncState, cancellationToken);
        }
    }
}

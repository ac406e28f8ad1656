/*
 * Stores and queries sync log records in a SyncLogs table through Dapper, with one short-lived
 * connection per call taken from the injected factory. Most read methods are single parameterised
 * SELECTs that differ only in filter, sort direction and row limit, and each maps its rows
 * straight onto SyncLog. Writes go through CreateAsync and UpdateAsync, which bind every column
 * from the SyncLog object by property name. CreateBatchAsync, MarkCompletedAsync and
 * MarkFailedAsync build on these two; the last two read a row, change it in memory and write every
 * column back. GetStatisticsAsync and CleanupOldLogsAsync summarise or prune the table, optionally
 * by a Unix time range.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class SyncLogRepository : ISyncLogRepository
{
    /// <summary>
    /// The repository's only field; each method opens and disposes its own connection from it, so
    /// no connection or query state is kept between calls.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;

    public SyncLogRepository(DatabaseFactory dbFactory)
    {
        // Rejecting null here means every method can call CreateConnection without checking the
        // factory first.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    /// <summary>
    /// Returns null when no row has this Id.
    /// </summary>
    public async Task<SyncLog?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE Id = @Id",
            new { Id = id });
    }

    /// <summary>
    /// Newest first by start time, capped at limit rows; the query matches GetRecentAsync, and only
    /// the default cap differs (1000 here, 50 there).
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetAllAsync(int limit = 1000, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { Limit = limit });
    }

    /// <summary>
    /// Oldest first, so the rows of one batch come back in the order they started; no limit is
    /// applied.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByBatchIdAsync(string batchId, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE BatchId = @BatchId
            ORDER BY StartedAtUnixUTC ASC",
            new { BatchId = batchId });
    }

    /// <summary>
    /// Both the entity id and the entity type must match exactly; results are newest first and
    /// unbounded.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE EntityId = @EntityId AND EntityType = @EntityType
            ORDER BY StartedAtUnixUTC DESC",
            new { EntityId = entityId, EntityType = entityType });
    }

    /// <summary>
    /// Exact string match on Operation, newest first, at most limit rows.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByOperationAsync(string operation, int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE Operation = @Operation
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { Operation = operation, Limit = limit });
    }

    /// <summary>
    /// Status is compared as an exact string, so passing 'Failed' gives the same rows as
    /// GetFailedSyncsAsync with the same limit.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByStatusAsync(string status, int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE Status = @Status
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { Status = status, Limit = limit });
    }

    /// <summary>
    /// Filters on the sending machine only; LocalComputerName plays no part here, unlike
    /// GetLastSuccessfulSyncAsync.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetBySourceComputerAsync(string sourceComputerName, int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE SourceComputerName = @SourceComputerName
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { SourceComputerName = sourceComputerName, Limit = limit });
    }

    /// <summary>
    /// Both bounds are inclusive and test only StartedAtUnixUTC. With start 1000 and end 2000, rows
    /// started at 1000 or 2000 are kept, but a sync that began at 999 and finished inside the range
    /// is left out. No limit is applied.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByDateRangeAsync(long startUnixUTC, long endUnixUTC, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE StartedAtUnixUTC >= @StartUnixUTC
              AND StartedAtUnixUTC <= @EndUnixUTC
            ORDER BY StartedAtUnixUTC DESC",
            new { StartUnixUTC = startUnixUTC, EndUnixUTC = endUnixUTC });
    }

    /// <summary>
    /// The status literal here must match the string written to the Status column for failures, or
    /// this returns nothing.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetFailedSyncsAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE Status = 'Failed'
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { Limit = limit });
    }

    /// <summary>
    /// Same query as GetAllAsync, with a smaller default cap.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetRecentAsync(int limit = 50, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { Limit = limit });
    }

    /// <summary>
    /// Treats 'Started' and 'InProgress' as active, the same pair GetStatisticsAsync counts as
    /// ActiveSyncs. Results are oldest first and unbounded, so the longest-running syncs come
    /// first.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetActiveAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE Status IN ('Started', 'InProgress')
            ORDER BY StartedAtUnixUTC ASC");
    }

    /// <summary>
    /// Exact match on EntityType alone, newest first, at most limit rows.
    /// </summary>
    public async Task<IEnumerable<SyncLog>> GetByEntityTypeAsync(string entityType, int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE EntityType = @EntityType
            ORDER BY StartedAtUnixUTC DESC
            LIMIT @Limit",
            new { EntityType = entityType, Limit = limit });
    }

    public async Task<SyncLog> CreateAsync(SyncLog syncLog, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        await connection.ExecuteAsync(
            @"
            INSERT INTO SyncLogs (
                Id, BatchId, EntityId, EntityType, Operation, SourceComputerName,
                LocalComputerName, Direction, Status, StartedAtUnixUTC, CompletedAtUnixUTC,
                DurationMs, EntitiesProcessed, EntitiesSucceeded, EntitiesFailed,
                ConflictsDetected, ConflictsResolved, ErrorMessage, ErrorStackTrace,
                Details, ProtocolVersion, NetworkLatencyMs, BytesTransferred,
                IsAutomatic, TriggeredBy
            ) VALUES (
                @Id, @BatchId, @EntityId, @EntityType, @Operation, @SourceComputerName,
                @LocalComputerName, @Direction, @Status, @StartedAtUnixUTC, @CompletedAtUnixUTC,
                @DurationMs, @EntitiesProcessed, @EntitiesSucceeded, @EntitiesFailed,
                @ConflictsDetected, @ConflictsResolved, @ErrorMessage, @ErrorStackTrace,
                @Details, @ProtocolVersion, @NetworkLatencyMs, @BytesTransferred,
                @IsAutomatic, @TriggeredBy
            )",
            syncLog);
        return syncLog;
    }

    /// <summary>
    /// Overwrites every column of the row with this Id from the object, so any field the caller did
    /// not load or set is written as it stands. The object is returned whether or not any row
    /// matched.
    /// </summary>
    public async Task<SyncLog> UpdateAsync(SyncLog syncLog, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        await connection.ExecuteAsync(
            @"
            UPDATE SyncLogs SET
                BatchId = @BatchId,
                EntityId = @EntityId,
                EntityType = @EntityType,
                Operation = @Operation,
                SourceComputerName = @SourceComputerName,
                LocalComputerName = @LocalComputerName,
                Direction = @Direction,
                Status = @Status,
                StartedAtUnixUTC = @StartedAtUnixUTC,
                CompletedAtUnixUTC = @CompletedAtUnixUTC,
                DurationMs = @DurationMs,
                EntitiesProcessed = @EntitiesProcessed,
                EntitiesSucceeded = @EntitiesSucceeded,
                EntitiesFailed = @EntitiesFailed,
                ConflictsDetected = @ConflictsDetected,
                ConflictsResolved = @ConflictsResolved,
                ErrorMessage = @ErrorMessage,
                ErrorStackTrace = @ErrorStackTrace,
                Details = @Details,
                ProtocolVersion = @ProtocolVersion,
                NetworkLatencyMs = @NetworkLatencyMs,
                BytesTransferred = @BytesTransferred,
                IsAutomatic = @IsAutomatic,
                TriggeredBy = @TriggeredBy
            WHERE Id = @Id",
            syncLog);
        return syncLog;
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var result = await connection.ExecuteAsync(
            "DELETE FROM SyncLogs WHERE Id = @Id",
            new { Id = id });
        // ExecuteAsync returns the affected row count, so false means no row had this Id.
        return result > 0;
    }

    /// <summary>
    /// Inserts one opening row with a new Id and a separate new BatchId, Status 'Started' and
    /// IsAutomatic true. It returns the BatchId, not the row Id; the row can be found again through
    /// GetByBatchIdAsync.
    /// </summary>
    public async Task<string> CreateBatchAsync(string operation, string sourceComputerName, string direction, CancellationToken cancellationToken = default)
    {
        var batchId = Guid.NewGuid().ToString();
        var log = new SyncLog
        {
            Id = Guid.NewGuid().ToString(),
            BatchId = batchId,
            Operation = operation,
            SourceComputerName = sourceComputerName,
            Direction = direction,
            Status = "Started",
            IsAutomatic = true
        };
        await CreateAsync(log, cancellationToken);
        return batchId;
    }

    /// <summary>
    /// Does a read-modify-write over two separate connections with no transaction around them. An
    /// unknown id does nothing and raises no error.
    /// </summary>
    public async Task MarkCompletedAsync(string id, int entitiesProcessed, int entitiesSucceeded, int entitiesFailed, CancellationToken cancellationToken = default)
    {
        var log = await GetByIdAsync(id, cancellationToken);
        if (log != null)
        {
            log.EntitiesProcessed = entitiesProcessed;
            log.EntitiesSucceeded = entitiesSucceeded;
            log.EntitiesFailed = entitiesFailed;
            // The counts are assigned before MarkCompleted is called on the entity. UpdateAsync
            // then writes back the whole object, including whatever MarkCompleted changed.
            log.MarkCompleted();
            await UpdateAsync(log, cancellationToken);
        }
    }

    /// <summary>
    /// Follows the same read-modify-write as MarkCompletedAsync; a missing row is silently ignored,
    /// and stackTrace may be null.
    /// </summary>
    public async Task MarkFailedAsync(string id, string errorMessage, string? stackTrace = null, CancellationToken cancellationToken = default)
    {
        var log = await GetByIdAsync(id, cancellationToken);
        if (log != null)
        {
            log.MarkFailed(errorMessage, stackTrace);
            await UpdateAsync(log, cancellationToken);
        }
    }

    public async Task<Dictionary<string, object>> GetStatisticsAsync(long? startUnixUTC = null, long? endUnixUTC = null, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var whereClause = "";
        var parameters = new DynamicParameters();

        // The range filter applies only when both bounds are given; a single bound is ignored and
        // the whole table is summarised.
        if (startUnixUTC.HasValue && endUnixUTC.HasValue)
        {
            whereClause = "WHERE StartedAtUnixUTC >= @StartUnixUTC AND StartedAtUnixUTC <= @EndUnixUTC";
            parameters.Add("StartUnixUTC", startUnixUTC.Value);
            parameters.Add("EndUnixUTC", endUnixUTC.Value);
        }

        // Only the fixed whereClause text is interpolated, while the bound values travel as
        // parameters. COUNT yields 0 over no rows, but SUM, AVG, MAX and MIN yield NULL. Otherwise
        // these skip NULL values: DurationMs of 100, 200 and NULL gives average 150, max 200 and
        // min 100.
        var sql = $@"
            SELECT
                COUNT(*) as TotalSyncs,
                SUM(CASE WHEN Status = 'Completed' THEN 1 ELSE 0 END) as CompletedSyncs,
                SUM(CASE WHEN Status = 'Failed' THEN 1 ELSE 0 END) as FailedSyncs,
                SUM(CASE WHEN Status IN ('Started', 'InProgress') THEN 1 ELSE 0 END) as ActiveSyncs,
                SUM(EntitiesProcessed) as TotalEntitiesProcessed,
                SUM(EntitiesSucceeded) as TotalEntitiesSucceeded,
                SUM(EntitiesFailed) as TotalEntitiesFailed,
                SUM(ConflictsDetected) as TotalConflictsDetected,
                SUM(ConflictsResolved) as TotalConflictsResolved,
                AVG(DurationMs) as AverageDurationMs,
                MAX(DurationMs) as MaxDurationMs,
                MIN(DurationMs) as MinDurationMs
            FROM SyncLogs
            {whereClause}";

        // Mapped as dynamic, so each aggregate keeps the numeric type the database returned
        // instead of a fixed C# type.
        var result = await connection.QueryFirstOrDefaultAsync<dynamic>(sql, parameters);
        
        // If no row came back, the dictionary is returned empty rather than filled with zeros.
        var stats = new Dictionary<string, object>();
        if (result != null)
        {
            // Each NULL aggregate becomes 0, so an empty table yields all twelve keys set to zero;
            // non-null values are stored as returned.
            stats["TotalSyncs"] = result.TotalSyncs ?? 0;
            stats["CompletedSyncs"] = result.CompletedSyncs ?? 0;
            stats["FailedSyncs"] = result.FailedSyncs ?? 0;
            stats["ActiveSyncs"] = result.ActiveSyncs ?? 0;
            stats["TotalEntitiesProcessed"] = result.TotalEntitiesProcessed ?? 0;
            stats["TotalEntitiesSucceeded"] = result.TotalEntitiesSucceeded ?? 0;
            stats["TotalEntitiesFailed"] = result.TotalEntitiesFailed ?? 0;
            stats["TotalConflictsDetected"] = result.TotalConflictsDetected ?? 0;
            stats["TotalConflictsResolved"] = result.TotalConflictsResolved ?? 0;
            stats["AverageDurationMs"] = result.AverageDurationMs ?? 0;
            stats["MaxDurationMs"] = result.MaxDurationMs ?? 0;
            stats["MinDurationMs"] = result.MinDurationMs ?? 0;
        }
        
        return stats;
    }

    public async Task CleanupOldLogsAsync(int olderThanDays = 90, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // The cutoff is in Unix seconds; with the default of 90 days it is the current time minus
        // 7,776,000 seconds (90 × 86,400).
        var cutoffTimestamp = DateTimeOffset.UtcNow.AddDays(-olderThanDays).ToUnixTimeSeconds();
        // Only rows with Status 'Completed' and a completion time before the cutoff are removed,
        // so failed and active logs are kept whatever their age. A negative olderThanDays moves
        // the cutoff into the future and removes every completed row.
        await connection.ExecuteAsync(
            @"
            DELETE FROM SyncLogs
            WHERE CompletedAtUnixUTC IS NOT NULL
              AND CompletedAtUnixUTC < @CutoffTimestamp
              AND Status = 'Completed'",
            new { CutoffTimestamp = cutoffTimestamp });
    }

    public async Task<int> GetCountAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Counts every row in the table, with no filter.
        return await connection.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM SyncLogs");
    }

    /// <summary>
    /// Matches any operation for this pair of computer names and picks the row that completed last,
    /// not the one that started last. Returns null when none has completed.
    /// </summary>
    public async Task<SyncLog?> GetLastSuccessfulSyncAsync(string sourceComputerName, string localComputerName, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE SourceComputerName = @SourceComputerName
              AND LocalComputerName = @LocalComputerName
              AND Status = 'Completed'
              AND CompletedAtUnixUTC IS NOT NULL
            ORDER BY CompletedAtUnixUTC DESC
            LIMIT 1",
            new { SourceComputerName = sourceComputerName, LocalComputerName = localComputerName });
    }

    /// <summary>
    /// Same as GetLastSuccessfulSyncAsync, but only rows whose Operation is exactly 'Push' are
    /// considered.
    /// </summary>
    public async Task<SyncLog?> GetLastSuccessfulPushAsync(string sourceComputerName, string localComputerName, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<SyncLog>(
            @"
            SELECT * FROM SyncLogs
            WHERE SourceComputerName = @SourceComputerName
              AND LocalComputerName = @LocalComputerName
              AND Operation = 'Push'
              AND Status = 'Completed'
              AND CompletedAtUnixUTC IS NOT NULL
            ORDER BY CompletedAtUnixUTC DESC
            LIMIT 1",
            new { SourceComputerName = sourceComputerName, LocalComputerName = localComputerName });
    }
}

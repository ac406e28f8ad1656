/*
 * Reads and writes rows of the Trackings table through Dapper, opening a new connection from
 * DatabaseFactory in every method and disposing it when that method ends, so no connection or
 * transaction is shared between calls. Most queries filter by event code, parent entity, creator
 * or creation time and return rows newest first. The two change-feed queries return rows oldest
 * first, ordered by CreatedAtUnixUTC and then rowid, giving a deterministic order for rows with
 * equal timestamps. GetChangesAfterAsync limits rows to a fixed set of tracking types and can drop
 * rows from one source server, while GetLocalChangesForEntityAsync keeps only rows with no source
 * or the local server's code.
 */
using Dapper;
using EvmeVan.Data;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class TrackingRepository : ITrackingRepository
{
    private readonly DatabaseFactory _dbFactory;
    /// <summary>
    /// Only tracking types in this array are returned by GetChangesAfterAsync; Dapper expands the
    /// array into the IN list of the query.
    /// </summary>
    private static readonly int[] SyncedTrackingTypes = [10, 11, 12, 14, 15, 20, 21, 22, 110];
    /// <summary>
    /// Event code of rows not bound to a single event; GetChangesAfterAsync returns such rows under
    /// an event filter only when their ParentEntityId matches a participant of a requested event.
    /// </summary>
    private const string GlobalEventCode = "GLOBAL";

    public TrackingRepository(DatabaseFactory dbFactory)
    {
        // A missing factory fails here at construction rather than on the first query.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    /// <summary>
    /// QueryFirstOrDefaultAsync yields null when no row has this Id.
    /// </summary>
    public async Task<Tracking?> GetByIdAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE Id = @Id";

        return await connection.QueryFirstOrDefaultAsync<Tracking>(sql, new { Id = id });
    }

    /// <summary>
    /// COUNT(1) always returns one row, 0 when the Id is absent, so this gives false instead of
    /// throwing.
    /// </summary>
    public async Task<bool> ExistsAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = "SELECT COUNT(1) FROM Trackings WHERE Id = @Id";

        var count = await connection.ExecuteScalarAsync<int>(sql, new { Id = id });
        return count > 0;
    }

    /// <summary>
    /// All rows of one event, newest first; an unknown event code yields an empty sequence.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE EventCode = @EventCode
            ORDER BY CreatedAtUnixUTC DESC";

        return await connection.QueryAsync<Tracking>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// Matches the parent entity across every event, newest first.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE ParentEntityId = @ParentEntityId
            ORDER BY CreatedAtUnixUTC DESC";

        return await connection.QueryAsync<Tracking>(sql, new { ParentEntityId = parentEntityId });
    }

    public async Task<IEnumerable<Tracking>> GetByEventCodeAndTrackingTypeAsync(string eventCode, int trackingType)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE EventCode = @EventCode
              AND TrackingType = @TrackingType
            ORDER BY CreatedAtUnixUTC DESC";

        return await connection.QueryAsync<Tracking>(sql, new { EventCode = eventCode, TrackingType = trackingType });
    }

    /// <summary>
    /// Both bounds are inclusive: with start 1000 and end 2000, rows created at exactly 1000 or
    /// 2000 are returned.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetByDateRangeAsync(string eventCode, long startDateUnix, long endDateUnix)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE EventCode = @EventCode
              AND CreatedAtUnixUTC >= @StartDateUnix
              AND CreatedAtUnixUTC <= @EndDateUnix
            ORDER BY CreatedAtUnixUTC DESC";

        return await connection.QueryAsync<Tracking>(sql, 
            new { EventCode = eventCode, StartDateUnix = startDateUnix, EndDateUnix = endDateUnix });
    }

    public async Task<IEnumerable<Tracking>> GetByCreatedByAsync(string eventCode, string createdBy)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE EventCode = @EventCode
              AND CreatedBy = @CreatedBy
            ORDER BY CreatedAtUnixUTC DESC";

        return await connection.QueryAsync<Tracking>(sql, new { EventCode = eventCode, CreatedBy = createdBy });
    }

    /// <summary>
    /// Newest rows of one event, at most limit of them (100 by default).
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetRecentAsync(string eventCode, int limit = 100)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            WHERE EventCode = @EventCode
            ORDER BY CreatedAtUnixUTC DESC
            LIMIT @Limit";

        return await connection.QueryAsync<Tracking>(sql, new { EventCode = eventCode, Limit = limit });
    }

    /// <summary>
    /// The Id inserted and returned is whatever the object already holds; the statement does not
    /// generate one, so Id must be set before the call.
    /// </summary>
    public async Task<string> InsertAsync(Tracking tracking)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            INSERT INTO Trackings (
                Id, EventCode, EntityType, EntityTypeName,
                ParentEntityId, ParentEntityType, ParentEntityTypeName,
                ParentItemParticipantType, ParentItemParticipantTypeName,
                ParentEntityInternalCode, ParentEntityExternalId, ParentEntityExternalId2,
                ParentEntityExternalId3, ParentEntityExternalId4, ParentEntityExternalId5,
                TrackingType, TrackingTypeName, Value,
                CreatedAtUnixUTC, CreatedAt, CreatedBy,
                SnapshotJson, ChangedFieldsJson, SourceServerCode, OriginTimestampUnixUTC
            ) VALUES (
                @Id, @EventCode, @EntityType, @EntityTypeName,
                @ParentEntityId, @ParentEntityType, @ParentEntityTypeName,
                @ParentItemParticipantType, @ParentItemParticipantTypeName,
                @ParentEntityInternalCode, @ParentEntityExternalId, @ParentEntityExternalId2,
                @ParentEntityExternalId3, @ParentEntityExternalId4, @ParentEntityExternalId5,
                @TrackingType, @TrackingTypeName, @Value,
                @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @SnapshotJson, @ChangedFieldsJson, @SourceServerCode, @OriginTimestampUnixUTC
            )";

        await connection.ExecuteAsync(sql, tracking);
        return tracking.Id;
    }

    /// <summary>
    /// Same statement as InsertAsync; given a sequence, Dapper runs it once per item and returns
    /// the summed affected rows, so an empty sequence returns 0. No transaction is opened here, so
    /// if one insert throws, items inserted before it stay in the table.
    /// </summary>
    public async Task<int> InsertBatchAsync(IEnumerable<Tracking> trackings)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            INSERT INTO Trackings (
                Id, EventCode, EntityType, EntityTypeName,
                ParentEntityId, ParentEntityType, ParentEntityTypeName,
                ParentItemParticipantType, ParentItemParticipantTypeName,
                ParentEntityInternalCode, ParentEntityExternalId, ParentEntityExternalId2,
                ParentEntityExternalId3, ParentEntityExternalId4, ParentEntityExternalId5,
                TrackingType, TrackingTypeName, Value,
                CreatedAtUnixUTC, CreatedAt, CreatedBy,
                SnapshotJson, ChangedFieldsJson, SourceServerCode, OriginTimestampUnixUTC
            ) VALUES (
                @Id, @EventCode, @EntityType, @EntityTypeName,
                @ParentEntityId, @ParentEntityType, @ParentEntityTypeName,
                @ParentItemParticipantType, @ParentItemParticipantTypeName,
                @ParentEntityInternalCode, @ParentEntityExternalId, @ParentEntityExternalId2,
                @ParentEntityExternalId3, @ParentEntityExternalId4, @ParentEntityExternalId5,
                @TrackingType, @TrackingTypeName, @Value,
                @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @SnapshotJson, @ChangedFieldsJson, @SourceServerCode, @OriginTimestampUnixUTC
            )";

        return await connection.ExecuteAsync(sql, trackings);
    }

    /// <summary>
    /// Strict less-than: a row created exactly at beforeDateUnix is kept. Returns the number of
    /// rows removed.
    /// </summary>
    public async Task<int> DeleteOldEntriesAsync(long beforeDateUnix)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            DELETE FROM Trackings
            WHERE CreatedAtUnixUTC < @BeforeDateUnix";

        return await connection.ExecuteAsync(sql, new { BeforeDateUnix = beforeDateUnix });
    }

    /// <summary>
    /// Removes the parent entity's rows in every event and returns how many were deleted.
    /// </summary>
    public async Task<int> DeleteByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = "DELETE FROM Trackings WHERE ParentEntityId = @ParentEntityId";

        return await connection.ExecuteAsync(sql, new { ParentEntityId = parentEntityId });
    }

    /// <summary>
    /// COUNT(*) always yields exactly one row, which QuerySingleAsync requires; 0 when the event
    /// has no rows.
    /// </summary>
    public async Task<int> GetCountByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT COUNT(*)
            FROM Trackings
            WHERE EventCode = @EventCode";

        return await connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode });
    }

    public async Task<int> GetCountByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT COUNT(*)
            FROM Trackings
            WHERE ParentEntityId = @ParentEntityId";

        return await connection.QuerySingleAsync<int>(sql, new { ParentEntityId = parentEntityId });
    }

    /// <summary>
    /// Like GetRecentAsync but across all events.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetRecentAllAsync(int limit = 100)
    {
        using var connection = _dbFactory.CreateConnection();

        const string sql = @"
            SELECT * FROM Trackings
            ORDER BY CreatedAtUnixUTC DESC
            LIMIT @Limit";

        return await connection.QueryAsync<Tracking>(sql, new { Limit = limit });
    }
    
    /// <summary>
    /// Returns synced-type rows created strictly after since, oldest first; a row whose
    /// CreatedAtUnixUTC equals since is not returned.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetChangesAfterAsync(
        long since, IEnumerable<string>? eventCodes, string? excludeSource = null, 
        CancellationToken ct = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Materialised once because the list is both tested for Count and passed to Dapper as the
        // IN parameter.
        var eventCodeList = eventCodes?.ToList();
        // A null or empty excludeSource disables source filtering, selecting the query without
        // that predicate.
        var hasExcludeSource = !string.IsNullOrEmpty(excludeSource);
        
        // A null or empty event list means no event filter and takes the else branch.
        if (eventCodeList is { Count: > 0 })
        {
            // Synced Trackings either target one of our events directly, or are
            // global rows that target an ItemParticipant living in one of our events.
            var sql = hasExcludeSource
                ? @"SELECT * FROM Trackings t
                    WHERE t.CreatedAtUnixUTC > @Since
                      AND t.TrackingType IN @SyncedTypes
                      AND (t.SourceServerCode IS NULL OR t.SourceServerCode != @ExcludeSource)
                      AND (t.EventCode IN @EventCodes
                           OR (t.EventCode = @GlobalEventCode
                               AND EXISTS (SELECT 1 FROM ItemParticipants ip
                                           WHERE ip.ParticipantId = t.ParentEntityId
                                             AND ip.EventCode IN @EventCodes)))
                    ORDER BY t.CreatedAtUnixUTC ASC, t.rowid ASC"
                : @"SELECT * FROM Trackings t
                    WHERE t.CreatedAtUnixUTC > @Since
                      AND t.TrackingType IN @SyncedTypes
                      AND (t.EventCode IN @EventCodes
                           OR (t.EventCode = @GlobalEventCode
                               AND EXISTS (SELECT 1 FROM ItemParticipants ip
                                           WHERE ip.ParticipantId = t.ParentEntityId
                                             AND ip.EventCode IN @EventCodes)))
                    ORDER BY t.CreatedAtUnixUTC ASC, t.rowid ASC";
            // The IS NULL test in the exclude variant is needed because in SQL NULL !=
            // @ExcludeSource is unknown, not true; with excludeSource "A", rows from "A" are
            // dropped while rows from other servers and rows with no source are kept.
            // GlobalEventCode is bound by its member name.
            return await connection.QueryAsync<Tracking>(
                sql, new { Since = since, EventCodes = eventCodeList, ExcludeSource = excludeSource, GlobalEventCode, SyncedTypes = SyncedTrackingTypes });
        }
        else
        {
            // Without an event list, rows of every event, GLOBAL rows included, are returned with
            // no participant check.
            var sql = hasExcludeSource
                ? @"SELECT * FROM Trackings
                    WHERE CreatedAtUnixUTC > @Since
                      AND TrackingType IN @SyncedTypes
                      AND (SourceServerCode IS NULL OR SourceServerCode != @ExcludeSource)
                    ORDER BY CreatedAtUnixUTC ASC, rowid ASC"
                : @"SELECT * FROM Trackings
                    WHERE CreatedAtUnixUTC > @Since
                      AND TrackingType IN @SyncedTypes
                    ORDER BY CreatedAtUnixUTC ASC, rowid ASC";
            return await connection.QueryAsync<Tracking>(
                sql, new { Since = since, ExcludeSource = excludeSource, SyncedTypes = SyncedTrackingTypes });
        }
    }

    /// <summary>
    /// Returns rows of one parent entity created strictly after since, oldest first with rowid
    /// breaking ties, keeping only rows that have no source or the given local server code.
    /// </summary>
    public async Task<IEnumerable<Tracking>> GetLocalChangesForEntityAsync(
        string entityId, string localServerCode, long since, CancellationToken ct = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // Scans ALL events, not just our bundled events.
        //
        // SourceServerCode predicate prevents echo: a Tracking row whose
        // source is some other server (hub or a peer) is not ours to push
        // back out. NULL source = "created locally".
        const string sql = @"
                SELECT * FROM Trackings
                WHERE ParentEntityId = @EntityId
                  AND (SourceServerCode IS NULL OR SourceServerCode = @LocalServerCode)
                  AND CreatedAtUnixUTC > @Since
                ORDER BY CreatedAtUnixUTC ASC, rowid ASC";

        return await connection.QueryAsync<Tracking>(sql, new
        {
            EntityId = entityId,
            LocalServerCode = localServerCode,
            Since = since
        });
    }
}

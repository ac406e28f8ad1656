/*
 * Reads and writes rows of the ServerEventAssignments table, each linking a server code to an
 * event code with a role, an active flag, three permission flags and sync bookkeeping. Every
 * method opens its own connection from the shared factory, runs one parameterised SQL statement
 * through Dapper, and disposes the connection when the method returns, so calls do not share a
 * connection or a transaction. Removal is usually soft: the deactivate methods clear IsActive and
 * stamp UnassignedAt, and most lookups and the permission and count checks then filter on IsActive
 * = 1. The write methods stamp ModifiedAt as fixed-width UTC text with milliseconds and
 * ModifiedAtUnixUTC as whole seconds.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository for ServerEventAssignment entity operations
/// </summary>
public class ServerEventAssignmentRepository : IServerEventAssignmentRepository
{
    /// <summary>
    /// The only state the repository holds; each method asks it for a fresh connection instead of
    /// keeping one open.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;

    /// <summary>
    /// Fails at construction on a null factory, so no method later has to check it.
    /// </summary>
    public ServerEventAssignmentRepository(DatabaseFactory dbFactory)
    {
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    #region Query Operations

    /// <summary>
    /// Returns null when no row has this Id; QueryFirstOrDefault does not throw on an empty result.
    /// </summary>
    public async Task<ServerEventAssignment?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE Id = @Id";
        return await connection.QueryFirstOrDefaultAsync<ServerEventAssignment>(sql, new { Id = id });
    }

    /// <summary>
    /// Returns active and inactive rows alike, grouped by event with the newest assignment first in
    /// each group; an unknown server code gives an empty sequence, not null.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetByServerCodeAsync(
        string serverCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode
            ORDER BY EventCode, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql, new { ServerCode = serverCode });
    }

    /// <summary>
    /// Sorts by Role as text, so roles come out in alphabetical order, not in any rank of
    /// importance.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetByEventCodeAsync(
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE EventCode = @EventCode
            ORDER BY Role, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// Same ordering as the unfiltered server lookup, but soft-deleted rows are left out.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetActiveByServerCodeAsync(
        string serverCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode AND IsActive = 1
            ORDER BY EventCode, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql, new { ServerCode = serverCode });
    }

    /// <summary>
    /// Active-only counterpart of the event lookup, keeping the alphabetical Role ordering.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetActiveByEventCodeAsync(
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE EventCode = @EventCode AND IsActive = 1
            ORDER BY Role, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// Picks the single newest row for the pair by AssignedAt without looking at IsActive, so a
    /// deactivated assignment is returned when it is the most recent one for that pair.
    /// </summary>
    public async Task<ServerEventAssignment?> GetByServerAndEventAsync(
        string serverCode,
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode AND EventCode = @EventCode
            ORDER BY AssignedAt DESC
            LIMIT 1";
        // When several rows exist for the pair, LIMIT 1 together with the descending order keeps
        // only the latest; with no rows the result is null.
        return await connection.QueryFirstOrDefaultAsync<ServerEventAssignment>(
            sql, new { ServerCode = serverCode, EventCode = eventCode });
    }

    /// <summary>
    /// Matches Role exactly as stored, so the role string must use the same spelling and case as
    /// the rows.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetByServerCodeAndRoleAsync(
        string serverCode,
        string role,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode AND Role = @Role
            ORDER BY EventCode, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(
            sql, new { ServerCode = serverCode, Role = role });
    }

    /// <summary>
    /// Rows from all servers holding the given role for one event, newest first, active or not.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetByEventCodeAndRoleAsync(
        string eventCode,
        string role,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE EventCode = @EventCode AND Role = @Role
            ORDER BY AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(
            sql, new { EventCode = eventCode, Role = role });
    }

    /// <summary>
    /// The role literal 'Primary' is fixed in the query, so rows whose Role differs from it in
    /// spelling or case never count as primary; when more than one active primary exists, the
    /// newest by AssignedAt is the one returned.
    /// </summary>
    public async Task<ServerEventAssignment?> GetPrimaryServerForEventAsync(
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE EventCode = @EventCode
              AND Role = 'Primary'
              AND IsActive = 1
            ORDER BY AssignedAt DESC
            LIMIT 1";
        return await connection.QueryFirstOrDefaultAsync<ServerEventAssignment>(sql, new { EventCode = eventCode });
    }

    /// <summary>
    /// Counting rows instead of fetching them always yields exactly one result row, which is why
    /// QuerySingle is used; for example, two active rows for the pair give 2 and the method returns
    /// true.
    /// </summary>
    public async Task<bool> IsServerAssignedToEventAsync(
        string serverCode,
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT COUNT(1)
            FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode
              AND EventCode = @EventCode
              AND IsActive = 1";
        var count = await connection.QuerySingleAsync<int>(sql, new { ServerCode = serverCode, EventCode = eventCode });
        return count > 0;
    }

    /// <summary>
    /// True only when at least one row for the pair is both active and has CanCreateEntities set,
    /// so an inactive row with the flag set still gives false.
    /// </summary>
    public async Task<bool> CanServerCreateEntitiesAsync(
        string serverCode,
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT COUNT(1)
            FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode
              AND EventCode = @EventCode
              AND IsActive = 1
              AND CanCreateEntities = 1";
        var count = await connection.QuerySingleAsync<int>(sql, new { ServerCode = serverCode, EventCode = eventCode });
        return count > 0;
    }

    /// <summary>
    /// A NULL SyncStatus is treated as pending, and NULLS FIRST puts rows that have never synced
    /// ahead of those with the oldest sync time, so the longest-waiting work comes first.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetPendingSyncAssignmentsAsync(
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Rows already marked InProgress are included alongside Pending ones, so a caller working
        // through this list may see rows it or another worker has already started.
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE IsActive = 1
              AND CanSyncEntities = 1
              AND (SyncStatus = 'Pending' OR SyncStatus = 'InProgress' OR SyncStatus IS NULL)
            ORDER BY LastSyncDateTime ASC NULLS FIRST";
        return await connection.QueryAsync<ServerEventAssignment>(sql);
    }

    /// <summary>
    /// Lists failed rows most recently attempted first; unlike the pending query it does not
    /// require CanSyncEntities.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetFailedSyncAssignmentsAsync(
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            WHERE IsActive = 1
              AND SyncStatus = 'Failed'
            ORDER BY LastSyncDateTime DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql);
    }

    #endregion

    #region Insert Operations

    public async Task<string> InsertAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            INSERT INTO ServerEventAssignments (
                Id, ServerCode, EventCode, Role, IsActive,
                CanCreateEntities, CanSyncEntities, CanDeleteEntities,
                AssignedAt, AssignedBy, UnassignedAt, UnassignedBy,
                LastSyncDateTime, LastSyncDirection, SyncStatus,
                CreatedAtUnixUTC, CreatedAt, ModifiedAtUnixUTC, ModifiedAt,
                Notes
            ) VALUES (
                @Id, @ServerCode, @EventCode, @Role, @IsActive,
                @CanCreateEntities, @CanSyncEntities, @CanDeleteEntities,
                @AssignedAt, @AssignedBy, @UnassignedAt, @UnassignedBy,
                @LastSyncDateTime, @LastSyncDirection, @SyncStatus,
                @CreatedAtUnixUTC, @CreatedAt, @ModifiedAtUnixUTC, @ModifiedAt,
                @Notes
            )";

        // A duplicate Id makes the database reject the insert and the exception surfaces from
        // here; the returned Id is simply the one that was passed in.
        await connection.ExecuteAsync(sql, assignment);
        return assignment.Id;
    }

    /// <summary>
    /// Hands back the same instance that was inserted, unchanged, rather than a copy re-read from
    /// the table.
    /// </summary>
    public async Task<ServerEventAssignment> CreateAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default)
    {
        await InsertAsync(assignment, cancellationToken);
        return assignment;
    }

    #endregion

    #region Update Operations

    /// <summary>
    /// Overwrites every column except Id and the two Created fields, so any property left at its
    /// default on the passed object replaces the stored value; the caller is expected to load the
    /// row first and change only what it needs.
    /// </summary>
    public async Task<ServerEventAssignment> UpdateAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            UPDATE ServerEventAssignments SET
                ServerCode = @ServerCode,
                EventCode = @EventCode,
                Role = @Role,
                IsActive = @IsActive,
                CanCreateEntities = @CanCreateEntities,
                CanSyncEntities = @CanSyncEntities,
                CanDeleteEntities = @CanDeleteEntities,
                AssignedAt = @AssignedAt,
                AssignedBy = @AssignedBy,
                UnassignedAt = @UnassignedAt,
                UnassignedBy = @UnassignedBy,
                LastSyncDateTime = @LastSyncDateTime,
                LastSyncDirection = @LastSyncDirection,
                SyncStatus = @SyncStatus,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                Notes = @Notes
            WHERE Id = @Id";

        // The affected-row count is not read, so the caller gets its own object back whether or
        // not a row with that Id existed.
        await connection.ExecuteAsync(sql, assignment);
        return assignment;
    }

    /// <summary>
    /// Deactivates an assignment (sets IsActive = false and records unassignment details)
    /// </summary>
    public async Task<bool> DeactivateAsync(string id, string? unassignedBy = null, CancellationToken cancellationToken = default)
    {
        // Taking the time once gives UnassignedAt, ModifiedAt and ModifiedAtUnixUTC the same
        // instant; ToUnixTimeSeconds drops the fraction, so a time 1.9 seconds past a whole second
        // is stored as that whole second in the Unix column.
        using var connection = _dbFactory.CreateConnection();
        var now = DateTimeOffset.UtcNow;
        // The WHERE clause matches on Id only, so deactivating an already inactive row still
        // succeeds and overwrites its earlier UnassignedAt and UnassignedBy.
        const string sql = @"
            UPDATE ServerEventAssignments
            SET IsActive = 0,
                UnassignedAt = @UnassignedAt,
                UnassignedBy = @UnassignedBy,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt
            WHERE Id = @Id";

        var affected = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            UnassignedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            UnassignedBy = unassignedBy,
            ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
            ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
        // Returns false only when no row has the given Id.
        return affected > 0;
    }

    /// <summary>
    /// Reactivates a previously deactivated assignment
    /// </summary>
    public async Task<bool> ReactivateAsync(string id, CancellationToken cancellationToken = default)
    {
        // Clears both unassignment columns so the row looks as if it had never been removed;
        // AssignedAt and AssignedBy keep their original values.
        using var connection = _dbFactory.CreateConnection();
        var now = DateTimeOffset.UtcNow;
        const string sql = @"
            UPDATE ServerEventAssignments
            SET IsActive = 1,
                UnassignedAt = NULL,
                UnassignedBy = NULL,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt
            WHERE Id = @Id";

        var affected = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
            ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
        return affected > 0;
    }

    /// <summary>
    /// Removes the row outright instead of flagging it, so unlike the deactivate methods nothing
    /// remains for the lookups or later reactivation.
    /// </summary>
    public async Task<bool> HardDeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"DELETE FROM ServerEventAssignments WHERE Id = @Id";
        var affected = await connection.ExecuteAsync(sql, new { Id = id });
        return affected > 0;
    }

    /// <summary>
    /// Deactivates all active assignments for a server
    /// </summary>
    public async Task<int> DeactivateAllByServerCodeAsync(
        string serverCode,
        string? unassignedBy = null,
        CancellationToken cancellationToken = default)
    {
        // One shared timestamp is written to every row this update touches, so all assignments
        // removed by one call carry the same UnassignedAt.
        using var connection = _dbFactory.CreateConnection();
        var now = DateTimeOffset.UtcNow;
        // Restricting to IsActive = 1 leaves rows deactivated earlier untouched, preserving their
        // original unassignment details.
        const string sql = @"
            UPDATE ServerEventAssignments
            SET IsActive = 0,
                UnassignedAt = @UnassignedAt,
                UnassignedBy = @UnassignedBy,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt
            WHERE ServerCode = @ServerCode AND IsActive = 1";

        // Returns the number of rows actually switched off; zero when the server had no active
        // assignments.
        return await connection.ExecuteAsync(sql, new
        {
            ServerCode = serverCode,
            UnassignedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            UnassignedBy = unassignedBy,
            ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
            ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
    }

    /// <summary>
    /// Deactivates all active assignments for an event
    /// </summary>
    public async Task<int> DeactivateAllByEventCodeAsync(
        string eventCode,
        string? unassignedBy = null,
        CancellationToken cancellationToken = default)
    {
        // Event-wide counterpart of the server sweep: one timestamp for the batch, and the same
        // filter so that earlier unassignment details survive.
        using var connection = _dbFactory.CreateConnection();
        var now = DateTimeOffset.UtcNow;
        const string sql = @"
            UPDATE ServerEventAssignments
            SET IsActive = 0,
                UnassignedAt = @UnassignedAt,
                UnassignedBy = @UnassignedBy,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt
            WHERE EventCode = @EventCode AND IsActive = 1";

        // The returned count includes only rows that were active before this call.
        return await connection.ExecuteAsync(sql, new
        {
            EventCode = eventCode,
            UnassignedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            UnassignedBy = unassignedBy,
            ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
            ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
    }

    /// <summary>
    /// Updates the sync status of an assignment
    /// </summary>
    public async Task<bool> UpdateSyncStatusAsync(
        string id,
        string syncStatus,
        string? syncDirection = null,
        CancellationToken cancellationToken = default)
    {
        // Updates the sync bookkeeping only and leaves IsActive and the permission flags
        // unchanged, so it also works on inactive rows.
        using var connection = _dbFactory.CreateConnection();
        var now = DateTimeOffset.UtcNow;
        // COALESCE keeps the stored direction when no direction is passed, so reporting only a
        // status does not erase the last known direction; LastSyncDateTime is reset to now for
        // every status, including Failed.
        const string sql = @"
            UPDATE ServerEventAssignments
            SET SyncStatus = @SyncStatus,
                LastSyncDirection = COALESCE(@LastSyncDirection, LastSyncDirection),
                LastSyncDateTime = @LastSyncDateTime,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt
            WHERE Id = @Id";

        var affected = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            SyncStatus = syncStatus,
            LastSyncDirection = syncDirection,
            LastSyncDateTime = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
            ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        });
        // False means no row has that Id; the status text itself is not checked against any fixed
        // set.
        return affected > 0;
    }

    #endregion

    #region Aggregate Operations

    /// <summary>
    /// COUNT(*) always returns one row, so zero active assignments yields 0, not an error.
    /// </summary>
    public async Task<int> GetActiveCountByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT COUNT(*)
            FROM ServerEventAssignments
            WHERE ServerCode = @ServerCode AND IsActive = 1";
        return await connection.QuerySingleAsync<int>(sql, new { ServerCode = serverCode });
    }

    /// <summary>
    /// Counts active rows for one event across all servers and roles.
    /// </summary>
    public async Task<int> GetActiveCountByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT COUNT(*)
            FROM ServerEventAssignments
            WHERE EventCode = @EventCode AND IsActive = 1";
        return await connection.QuerySingleAsync<int>(sql, new { EventCode = eventCode });
    }

    #endregion

    #region Bulk Queries

    /// <summary>
    /// Loads the whole table, inactive rows included, in the same order as the per-server lookups.
    /// </summary>
    public async Task<IEnumerable<ServerEventAssignment>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ServerEventAssignments
            ORDER BY EventCode, AssignedAt DESC";
        return await connection.QueryAsync<ServerEventAssignment>(sql);
    }

    #endregion

    #region Existence Check

    /// <summary>
    /// Counts rows with this Id regardless of IsActive, so a soft-deleted assignment still exists
    /// by this check.
    /// </summary>
    public async Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT COUNT(1)
            FROM ServerEventAssignments
            WHERE Id = @Id";
        var count = await connection.QuerySingleAsync<int>(sql, new { Id = id });
        return count > 0;
    }

    #endregion

    #region Upsert Operations

    /// <summary>
    /// Uses INSERT OR REPLACE, so a row that conflicts on a unique key is replaced by one built
    /// entirely from this object, CreatedAt and CreatedAtUnixUTC included; to keep the original
    /// creation time the caller must copy it onto the object first.
    /// </summary>
    public async Task<string> UpsertAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            INSERT OR REPLACE INTO ServerEventAssignments (
                Id, ServerCode, EventCode, Role, IsActive,
                CanCreateEntities, CanSyncEntities, CanDeleteEntities,
                AssignedAt, AssignedBy, UnassignedAt, UnassignedBy,
                LastSyncDateTime, LastSyncDirection, SyncStatus,
                CreatedAtUnixUTC, CreatedAt, ModifiedAtUnixUTC, ModifiedAt,
                Notes
            ) VALUES (
                @Id, @ServerCode, @EventCode, @Role, @IsActive,
                @CanCreateEntities, @CanSyncEntities, @CanDeleteEntities,
                @AssignedAt, @AssignedBy, @UnassignedAt, @UnassignedBy,
                @LastSyncDateTime, @LastSyncDirection, @SyncStatus,
                @CreatedAtUnixUTC, @CreatedAt, @ModifiedAtUnixUTC, @ModifiedAt,
                @Notes
            )";

        // Whether a row was inserted or replaced, the Id passed in is what comes back.
        await connection.ExecuteAsync(sql, assignment);
        return assignment.Id;
    }

    #endregion
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;
using System.Collections.Generic;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository implementation for SyncConflict entity using DatabaseFactory
/// Handles sync conflict resolution across multiple computers
/// </summary>
public class SyncConflictRepository : ISyncConflictRepository
{
    private readonly DatabaseFactory _dbFactory;

    /// <summary>
    /// Initializes a new instance of the <see cref="SyncConflictRepository"/> class
    /// </summary>
    /// <param name="dbFactory">Database connection factory</param>
    public SyncConflictRepository(DatabaseFactory dbFactory)
    {
        // The factory is checked here once, so no method needs to guard against a missing factory
        // later.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    #region IRepository<SyncConflict> Implementation

    /// <summary>
    /// Gets a sync conflict by ID
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Sync conflict if found; otherwise, null.</returns>
    public async Task<SyncConflict?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        // Each call opens its own connection and disposes of it when the method returns, so no
        // connection is shared between calls.
        using var connection = _dbFactory.CreateConnection();
        // If no row matches, Dapper returns null instead of throwing.
        return await connection.QueryFirstOrDefaultAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE Id = @Id",
            new { Id = id });
    }

    /// <summary>
    /// Gets all sync conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of all sync conflicts ordered by priority and detection date.</returns>
    public async Task<IEnumerable<SyncConflict>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Ties in priority are broken by the newest detection first, unlike GetUnresolvedAsync,
        // which lists the oldest first.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            ORDER BY Priority DESC, DetectedAtUnixUTC DESC");
    }

    /// <summary>
    /// Gets all sync conflicts for a specific entity
    /// </summary>
    /// <param name="entityId">Entity identifier</param>
    /// <param name="entityType">Type of entity (Sale, StockEntry, Product, Customer, Supplier)</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of sync conflicts for the specified entity.</returns>
    public async Task<IEnumerable<SyncConflict>> GetByEntityAsync(
        string entityId,
        string entityType,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE EntityId = @EntityId AND EntityType = @EntityType
            ORDER BY DetectedAtUnixUTC DESC",
            new { EntityId = entityId, EntityType = entityType });
    }

    /// <summary>
    /// Gets all unresolved conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of unresolved sync conflicts ordered by priority.</returns>
    public async Task<IEnumerable<SyncConflict>> GetUnresolvedAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // The highest priority comes first, and within one priority the oldest detection comes
        // first, so long-waiting conflicts are handled before newer ones.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE IsResolved = 0
            ORDER BY Priority DESC, DetectedAtUnixUTC ASC");
    }

    /// <summary>
    /// Gets all resolved conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of resolved sync conflicts ordered by resolution date.</returns>
    public async Task<IEnumerable<SyncConflict>> GetResolvedAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // SQLite sorts NULL below every value, so any resolved row without a resolution time comes
        // last in this descending order.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE IsResolved = 1
            ORDER BY ResolvedAtUnixUTC DESC");
    }

    /// <summary>
    /// Gets conflicts by status
    /// </summary>
    /// <param name="status">Conflict status</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts with the specified status.</returns>
    public async Task<IEnumerable<SyncConflict>> GetByStatusAsync(string status, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE Status = @Status
            ORDER BY DetectedAtUnixUTC DESC",
            new { Status = status });
    }

    /// <summary>
    /// Gets conflicts by resolution strategy
    /// </summary>
    /// <param name="strategy">Resolution strategy</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts with the specified resolution strategy.</returns>
    public async Task<IEnumerable<SyncConflict>> GetByResolutionStrategyAsync(
        string strategy,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE ResolutionStrategy = @Strategy
            ORDER BY DetectedAtUnixUTC DESC",
            new { Strategy = strategy });
    }

    /// <summary>
    /// Gets high priority conflicts
    /// </summary>
    /// <param name="minPriority">Minimum priority threshold</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of high priority conflicts.</returns>
    public async Task<IEnumerable<SyncConflict>> GetByPriorityAsync(int minPriority, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // The threshold is inclusive: a conflict whose priority equals minPriority is returned.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE Priority >= @MinPriority
            ORDER BY Priority DESC, DetectedAtUnixUTC ASC",
            new { MinPriority = minPriority });
    }

    /// <summary>
    /// Gets conflicts by sync batch ID
    /// </summary>
    /// <param name="syncBatchId">Sync batch identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts from the specified sync batch.</returns>
    public async Task<IEnumerable<SyncConflict>> GetBySyncBatchIdAsync(
        string syncBatchId,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Oldest first, so conflicts come back in the order they were detected within the batch.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE SyncBatchId = @SyncBatchId
            ORDER BY DetectedAtUnixUTC ASC",
            new { SyncBatchId = syncBatchId });
    }

    /// <summary>
    /// Gets conflicts between two specific computers
    /// </summary>
    /// <param name="sourceComputerName">Source computer name</param>
    /// <param name="localComputerName">Local computer name</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts between the two computers.</returns>
    public async Task<IEnumerable<SyncConflict>> GetBetweenComputersAsync(
        string sourceComputerName,
        string localComputerName,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // The pair is matched in both directions. A conflict recorded with the two computers'
        // roles swapped is still returned.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE (SourceComputerName = @SourceComputerName AND LocalComputerName = @LocalComputerName)
               OR (SourceComputerName = @LocalComputerName AND LocalComputerName = @SourceComputerName)
            ORDER BY DetectedAtUnixUTC DESC",
            new { SourceComputerName = sourceComputerName, LocalComputerName = localComputerName });
    }

    /// <summary>
    /// Gets conflicts that can be auto-resolved
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts eligible for auto-resolution.</returns>
    public async Task<IEnumerable<SyncConflict>> GetAutoResolvableAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // These are the rules for automatic resolution. A conflict must be unresolved and have
        // fewer than 3 attempts, so one already tried 3 times is excluded. Its strategy must not
        // be Manual and its status must not be Failed. In SQL, != against NULL is never true, so a
        // row with a NULL ResolutionStrategy or Status is also left out.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE IsResolved = 0
              AND ResolutionAttempts < 3
              AND ResolutionStrategy != 'Manual'
              AND Status != 'Failed'
            ORDER BY Priority DESC, DetectedAtUnixUTC ASC");
    }

    /// <summary>
    /// Gets failed resolution conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts that failed to resolve.</returns>
    public async Task<IEnumerable<SyncConflict>> GetFailedResolutionsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // This filters on Status alone, so a Failed conflict is listed whether IsResolved is 0 or
        // 1.
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE Status = 'Failed'
            ORDER BY DetectedAtUnixUTC DESC");
    }

    /// <summary>
    /// Gets conflicts by entity type
    /// </summary>
    /// <param name="entityType">Type of entity (Sale, StockEntry, Product, Customer, Supplier)</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Collection of conflicts for the specified entity type.</returns>
    public async Task<IEnumerable<SyncConflict>> GetByEntityTypeAsync(string entityType, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE EntityType = @EntityType
            ORDER BY DetectedAtUnixUTC DESC",
            new { EntityType = entityType });
    }

    /// <summary>
    /// Creates a new sync conflict
    /// </summary>
    /// <param name="conflict">Sync conflict entity to create</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>The created sync conflict.</returns>
    public async Task<SyncConflict> CreateAsync(SyncConflict conflict, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Id is inserted exactly as given, so the caller must set a unique Id before calling. Only
        // the columns listed here are stored.
        await connection.ExecuteAsync(
            @"
            INSERT INTO SyncConflicts (
                Id, EntityId, EntityType, ConflictingField, SourceComputerName,
                LocalComputerName, SourceValue, LocalValue, SourceModifiedAtUnixUTC,
                LocalModifiedAtUnixUTC, ResolutionStrategy, Status, IsResolved,
                ResolvedValue, WinnerSide, DetectedAtUnixUTC, ResolvedAtUnixUTC,
                ResolvedBy, ErrorMessage, Notes, Priority, ResolutionAttempts,
                SyncBatchId, Metadata, Severity
            ) VALUES (
                @Id, @EntityId, @EntityType, @ConflictingField, @SourceComputerName,
                @LocalComputerName, @SourceValue, @LocalValue, @SourceModifiedAtUnixUTC,
                @LocalModifiedAtUnixUTC, @ResolutionStrategy, @Status, @IsResolved,
                @ResolvedValue, @WinnerSide, @DetectedAtUnixUTC, @ResolvedAtUnixUTC,
                @ResolvedBy, @ErrorMessage, @Notes, @Priority, @ResolutionAttempts,
                @SyncBatchId, @Metadata, @Severity
            )",
            conflict);
        // The same instance that was passed in is returned; nothing from the database is read back
        // into it.
        return conflict;
    }

    /// <summary>
    /// Updates an existing sync conflict
    /// </summary>
    /// <param name="conflict">Sync conflict entity to update</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>The updated sync conflict.</returns>
    public async Task<SyncConflict> UpdateAsync(SyncConflict conflict, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Every stored column except Id is overwritten from the object, so the caller must pass a
        // fully loaded conflict. If no row has this Id, nothing is written and no error is raised,
        // and the same object is still returned.
        await connection.ExecuteAsync(
            @"
            UPDATE SyncConflicts SET
                EntityId = @EntityId,
                EntityType = @EntityType,
                ConflictingField = @ConflictingField,
                SourceComputerName = @SourceComputerName,
                LocalComputerName = @LocalComputerName,
                SourceValue = @SourceValue,
                LocalValue = @LocalValue,
                SourceModifiedAtUnixUTC = @SourceModifiedAtUnixUTC,
                LocalModifiedAtUnixUTC = @LocalModifiedAtUnixUTC,
                ResolutionStrategy = @ResolutionStrategy,
                Status = @Status,
                IsResolved = @IsResolved,
                ResolvedValue = @ResolvedValue,
                WinnerSide = @WinnerSide,
                DetectedAtUnixUTC = @DetectedAtUnixUTC,
                ResolvedAtUnixUTC = @ResolvedAtUnixUTC,
                ResolvedBy = @ResolvedBy,
                ErrorMessage = @ErrorMessage,
                Notes = @Notes,
                Priority = @Priority,
                ResolutionAttempts = @ResolutionAttempts,
                SyncBatchId = @SyncBatchId,
                Metadata = @Metadata,
                Severity = @Severity
            WHERE Id = @Id",
            conflict);
        return conflict;
    }

    /// <summary>
    /// Deletes a sync conflict
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>True if the conflict was deleted; otherwise, false.</returns>
    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var affected = await connection.ExecuteAsync(
            "DELETE FROM SyncConflicts WHERE Id = @Id",
            new { Id = id });
        // Zero affected rows means no row had this Id. A repeated delete therefore returns false
        // instead of failing.
        return affected > 0;
    }

    #endregion

    #region Conflict Resolution Methods

    /// <summary>
    /// Resolves a conflict using last-write-wins strategy
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task ResolveLastWriteWinsAsync(string id, CancellationToken cancellationToken = default)
    {
        // The conflict is read, changed in memory, and then written back in full. An unknown id is
        // skipped without any error.
        var conflict = await GetByIdAsync(id, cancellationToken);
        if (conflict != null)
        {
            conflict.ResolveLastWriteWins();
            await UpdateAsync(conflict, cancellationToken);
        }
    }

    /// <summary>
    /// Resolves a conflict using source-wins strategy
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task ResolveSourceWinsAsync(string id, CancellationToken cancellationToken = default)
    {
        var conflict = await GetByIdAsync(id, cancellationToken);
        if (conflict != null)
        {
            conflict.ResolveSourceWins();
            await UpdateAsync(conflict, cancellationToken);
        }
    }

    /// <summary>
    /// Resolves a conflict using local-wins strategy
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task ResolveLocalWinsAsync(string id, CancellationToken cancellationToken = default)
    {
        var conflict = await GetByIdAsync(id, cancellationToken);
        if (conflict != null)
        {
            conflict.ResolveLocalWins();
            await UpdateAsync(conflict, cancellationToken);
        }
    }

    /// <summary>
    /// Resolves a conflict manually
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="customValue">Custom resolution value</param>
    /// <param name="resolvedBy">Person who resolved the conflict</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task ResolveManualAsync(string id, string customValue, string? resolvedBy, CancellationToken cancellationToken = default)
    {
        var conflict = await GetByIdAsync(id, cancellationToken);
        if (conflict != null)
        {
            // The entity decides how customValue and resolvedBy are recorded. This method only
            // saves the result.
            conflict.ResolveManual(customValue, resolvedBy);
            await UpdateAsync(conflict, cancellationToken);
        }
    }

    /// <summary>
    /// Marks a conflict as failed with error message
    /// </summary>
    /// <param name="id">Conflict identifier</param>
    /// <param name="errorMessage">Error message describing the failure</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task MarkFailedAsync(string id, string errorMessage, CancellationToken cancellationToken = default)
    {
        var conflict = await GetByIdAsync(id, cancellationToken);
        if (conflict != null)
        {
            // The conflict is saved even though it stays unresolved. A Failed status afterwards
            // keeps it out of GetAutoResolvableAsync and puts it into GetFailedResolutionsAsync.
            conflict.MarkFailed(errorMessage);
            await UpdateAsync(conflict, cancellationToken);
        }
    }

    #endregion

    #region Statistics and Reporting Methods

    /// <summary>
    /// Gets the count of unresolved conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>The number of unresolved conflicts.</returns>
    public async Task<int> GetUnresolvedCountAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // COUNT(*) always returns a single row, so the result is 0, never null, when nothing
        // matches.
        return await connection.ExecuteScalarAsync<int>(
            @"
            SELECT COUNT(*) FROM SyncConflicts
            WHERE IsResolved = 0");
    }

    /// <summary>
    /// Gets statistics about sync conflicts
    /// </summary>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>Dictionary containing conflict statistics by status.</returns>
    public async Task<Dictionary<string, int>> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Dapper fills a value tuple by column position, not by name, so the SELECT must keep
        // Status first and the count second.
        var stats = await connection.QueryAsync<(string Status, int Count)>(
            @"
            SELECT
                Status,
                COUNT(*) as Count
            FROM SyncConflicts
            GROUP BY Status");

        var result = new Dictionary<string, int>();
        // GROUP BY returns each status at most once, so this loop never overwrites a key it has
        // already set.
        foreach (var (status, count) in stats)
        {
            result[status] = count;
        }

        // Add overall counts
        result["Total"] = result.Values.Sum();
        // Resolved and Unresolved are added only after Total has been summed. Total therefore
        // counts each row once, through its status group. Adding these two keys earlier would make
        // Total include them as well.
        using var conn2 = _dbFactory.CreateConnection();
        // The first connection is still open here, because a using declaration only releases it at
        // the end of the method.
        result["Resolved"] = await conn2.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM SyncConflicts WHERE IsResolved = 1");
        result["Unresolved"] = await conn2.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM SyncConflicts WHERE IsResolved = 0");

        return result;
    }

    /// <summary>
    /// Cleans up old resolved conflicts
    /// </summary>
    /// <param name="olderThanDays">Age threshold in days for cleanup</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    public async Task CleanupOldConflictsAsync(int olderThanDays = 30, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // The cutoff is in Unix seconds, so it must match the unit stored in ResolvedAtUnixUTC.
        // For example, with olderThanDays = 30 and a current time of 1,700,000,000, the cutoff is
        // 1,700,000,000 − 30 × 86,400 = 1,697,408,000. A value of 0 removes everything resolved
        // before now, and a negative value moves the cutoff into the future.
        var cutoffTimestamp = DateTimeOffset.UtcNow.AddDays(-olderThanDays).ToUnixTimeSeconds();
        // The comparison is strictly less-than, so a conflict resolved exactly at the cutoff
        // second is kept. Unresolved rows and rows with no resolution time are never removed,
        // whatever their age.
        await connection.ExecuteAsync(
            @"
            DELETE FROM SyncConflicts
            WHERE IsResolved = 1
              AND ResolvedAtUnixUTC IS NOT NULL
              AND ResolvedAtUnixUTC < @CutoffTimestamp",
            new { CutoffTimestamp = cutoffTimestamp });
    }

    /// <summary>
    /// Checks if an entity has any unresolved conflicts
    /// </summary>
    /// <param name="entityId">Entity identifier</param>
    /// <param name="entityType">Type of entity (Sale, StockEntry, Product, Customer, Supplier)</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>True if the entity has unresolved conflicts; otherwise, false.</returns>
    public async Task<bool> HasConflictAsync(string entityId, string entityType, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Only unresolved rows count here. An entity whose conflicts are all resolved returns
        // false, even though GetByEntityAsync still lists those conflicts.
        var count = await connection.ExecuteScalarAsync<int>(
            @"
            SELECT COUNT(*) FROM SyncConflicts
            WHERE EntityId = @EntityId
              AND EntityType = @EntityType
              AND IsResolved = 0",
            new { EntityId = entityId, EntityType = entityType });
        return count > 0;
    }

    /// <summary>
    /// Gets the latest conflict for a specific entity
    /// </summary>
    /// <param name="entityId">Entity identifier</param>
    /// <param name="entityType">Type of entity (Sale, StockEntry, Product, Customer, Supplier)</param>
    /// <param name="cancellationToken">Cancellation token for async operation cancellation</param>
    /// <returns>The most recent conflict for the entity if found; otherwise, null.</returns>
    public async Task<SyncConflict?> GetLatestByEntityAsync(
        string entityId,
        string entityType,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Resolved conflicts count too, so this returns the newest conflict of either state. When
        // two conflicts share the same detection time, which one is returned is not defined.
        return await connection.QueryFirstOrDefaultAsync<SyncConflict>(
            @"
            SELECT * FROM SyncConflicts
            WHERE EntityId = @EntityId AND EntityType = @EntityType
            ORDER BY DetectedAtUnixUTC DESC
            LIMIT 1",
            new { EntityId = entityId, EntityType = entityType });
    }

    #endregion
}

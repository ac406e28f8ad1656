/*
 * Reads and writes BlobCleanupLog rows through Dapper, opening a fresh connection from the shared
 * factory for each call and disposing it when the call ends. Listing queries return runs newest
 * first by RunAtUtc, and the insert maps the entity's properties to parameters of the same name.
 */
using EvmeVan.Data.Entities;
using Dapper;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository implementation for BlobCleanupLog entities.
/// Handles blob cleanup log persistence and queries.
/// </summary>
public class BlobCleanupLogRepository : IBlobCleanupLogRepository
{
    private readonly DatabaseFactory _dbFactory;

    public BlobCleanupLogRepository(DatabaseFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Returns null when no row has the given Id; Dapper fills properties from columns of matching
    /// names.
    /// </summary>
    public async Task<BlobCleanupLog?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<BlobCleanupLog>(
            "SELECT * FROM BlobCleanupLog WHERE Id = @Id",
            new { Id = id }
        );
    }

    /// <summary>
    /// Caps the result at limit rows, newest first: with limit 100 and 250 stored runs, the 100
    /// latest by RunAtUtc come back.
    /// </summary>
    public async Task<List<BlobCleanupLog>> GetAllAsync(int limit = 100, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var result = await connection.QueryAsync<BlobCleanupLog>(
            @"
            SELECT * FROM BlobCleanupLog
            ORDER BY RunAtUtc DESC
            LIMIT @Limit",
            new { Limit = limit }
        );
        return result.ToList();
    }

    /// <summary>
    /// Both bounds are inclusive, so a run stamped exactly at startDateUtc or endDateUtc is
    /// included; if start is after end the list is empty.
    /// </summary>
    public async Task<List<BlobCleanupLog>> GetByDateRangeAsync(DateTime startDateUtc, DateTime endDateUtc, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var result = await connection.QueryAsync<BlobCleanupLog>(
            @"
            SELECT * FROM BlobCleanupLog
            WHERE RunAtUtc >= @StartDateUtc
              AND RunAtUtc <= @EndDateUtc
            ORDER BY RunAtUtc DESC",
            new { StartDateUtc = startDateUtc, EndDateUtc = endDateUtc }
        );
        return result.ToList();
    }

    /// <summary>
    /// Same ordering as GetAllAsync with a fixed limit of one, so it yields null when the table has
    /// no rows.
    /// </summary>
    public async Task<BlobCleanupLog?> GetMostRecentAsync(CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<BlobCleanupLog>(
            @"
            SELECT * FROM BlobCleanupLog
            ORDER BY RunAtUtc DESC
            LIMIT 1"
        );
    }

    /// <summary>
    /// Each listed column is filled from the entity property of the same name, so the caller must
    /// set Id, RunAtUtc and CreatedAtUtc before calling.
    /// </summary>
    public async Task CreateAsync(BlobCleanupLog entity, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        await connection.ExecuteAsync(
            @"
            INSERT INTO BlobCleanupLog (
                Id,
                RunAtUtc,
                BlobsDeleted,
                BytesFreed,
                RetentionDays,
                MinVersionsKept,
                Status,
                ErrorMessage,
                CreatedAtUtc
            ) VALUES (
                @Id,
                @RunAtUtc,
                @BlobsDeleted,
                @BytesFreed,
                @RetentionDays,
                @MinVersionsKept,
                @Status,
                @ErrorMessage,
                @CreatedAtUtc
            )",
            entity
        );
    }
}

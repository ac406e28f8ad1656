/*
 * Stores and reads item versions in the ItemVersion table through Dapper, opening a new connection
 * from the injected factory inside each method and disposing it when the method returns. Each row
 * belongs to an item by ItemId and carries a VersionNumber, a Deleted flag for soft deletion and
 * an IsCurrentVersion flag that SetCurrentVersionAsync moves inside a transaction. List and count
 * queries hide soft-deleted rows unless asked otherwise, while lookups by id or version number and
 * the latest-number query see them too. Writes stamp Unix seconds from the UTC clock and report
 * success as more than zero changed rows.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository implementation for ItemVersion entities using Dapper.
/// </summary>
public class ItemVersionRepository : IItemVersionRepository
{
    /// <summary>
    /// Each method asks this factory for a new connection, so the repository holds no connection
    /// state between calls.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;

    public ItemVersionRepository(DatabaseFactory dbFactory)
    {
        // A null factory fails here at construction rather than at the first query.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    public async Task<ItemVersion> CreateAsync(ItemVersion version)
    {
        if (version == null)
            throw new ArgumentNullException(nameof(version));

        // Callers may supply their own Id; only a null or empty one is replaced with a new GUID
        // string, so the returned object carries the key that was inserted.
        if (string.IsNullOrEmpty(version.Id))
            version.Id = Guid.NewGuid().ToString();

        // One clock reading feeds both stamps, so a version with neither set gets equal created
        // and modified times, while a value the caller already set, such as 500, is kept.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (version.CreatedAtUnixUTC == 0)
            version.CreatedAtUnixUTC = timestamp;
        if (version.ModifiedAtUnixUTC == 0)
            version.ModifiedAtUnixUTC = timestamp;

        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            INSERT INTO ItemVersion (
                Id, ItemId, VersionNumber, FilePath, FileName, ThumbnailPath,
                FileSize, ContentType, Format, FormatName, Comment, Sha256Hash,
                UploadedBy, UploadedAt, IsCurrentVersion, Deleted,
                CreatedAtUnixUTC, CreatedAt, CreatedBy,
                ModifiedAtUnixUTC, ModifiedAt, ModifiedBy
            ) VALUES (
                @Id, @ItemId, @VersionNumber, @FilePath, @FileName, @ThumbnailPath,
                @FileSize, @ContentType, @Format, @FormatName, @Comment, @Sha256Hash,
                @UploadedBy, @UploadedAt, @IsCurrentVersion, @Deleted,
                @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy
            )";

        // Dapper binds each @Name from the same-named property of version; the mutated input
        // object is returned rather than a reloaded row.
        await connection.ExecuteAsync(sql, version);
        return version;
    }

    /// <summary>
    /// Returns null when no row matches; soft-deleted rows are not filtered out here.
    /// </summary>
    public async Task<ItemVersion?> GetByIdAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = "SELECT * FROM ItemVersion WHERE Id = @Id";
        return await connection.QueryFirstOrDefaultAsync<ItemVersion>(sql, new { Id = id });
    }

    public async Task<IEnumerable<ItemVersion>> GetByItemIdAsync(string itemId, bool includeDeleted = false)
    {
        using var connection = _dbFactory.CreateConnection();
        var sql = @"
            SELECT * FROM ItemVersion
            WHERE ItemId = @ItemId";

        // Only fixed text is appended, and the item id stays a bound parameter. By default
        // soft-deleted versions are hidden, and the list comes highest number first, such as 3, 2,
        // 1.
        if (!includeDeleted)
            sql += " AND Deleted = 0";

        sql += " ORDER BY VersionNumber DESC";

        return await connection.QueryAsync<ItemVersion>(sql, new { ItemId = itemId });
    }

    public async Task<ItemVersion?> GetByItemIdAndVersionNumberAsync(string itemId, int versionNumber)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            SELECT * FROM ItemVersion
            WHERE ItemId = @ItemId AND VersionNumber = @VersionNumber";

        // The Deleted flag is not checked, so a soft-deleted version is still found by its number.
        return await connection.QueryFirstOrDefaultAsync<ItemVersion>(sql, new
        {
            ItemId = itemId,
            VersionNumber = versionNumber
        });
    }

    public async Task<ItemVersion?> GetCurrentVersionAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        // LIMIT 1 with QueryFirstOrDefault yields at most one row, or null when no undeleted
        // version is flagged current.
        const string sql = @"
            SELECT * FROM ItemVersion
            WHERE ItemId = @ItemId AND IsCurrentVersion = 1 AND Deleted = 0
            LIMIT 1";

        return await connection.QueryFirstOrDefaultAsync<ItemVersion>(sql, new { ItemId = itemId });
    }

    public async Task<IEnumerable<ItemVersion>> GetCurrentVersionsByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();
        // Items whose Deleted is NULL or 0 count as live. Versions must be current and undeleted,
        // and the ORDER BY keeps rows of the same item together.
        const string sql = @"
            SELECT v.* FROM ItemVersion v
            JOIN Items i ON i.Id = v.ItemId
            WHERE i.EventCode = @EventCode
              AND (i.Deleted IS NULL OR i.Deleted = 0)
              AND v.IsCurrentVersion = 1 AND v.Deleted = 0
            ORDER BY v.ItemId";

        return await connection.QueryAsync<ItemVersion>(sql, new { EventCode = eventCode });
    }

    public async Task<int> GetLatestVersionNumberAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        // MAX over no rows is NULL, which COALESCE turns into 0 for an item without versions.
        // Deleted versions count as well: with versions 1, 2 and 3, and 3 soft-deleted, the result
        // is still 3.
        const string sql = @"
            SELECT COALESCE(MAX(VersionNumber), 0)
            FROM ItemVersion
            WHERE ItemId = @ItemId";

        return await connection.ExecuteScalarAsync<int>(sql, new { ItemId = itemId });
    }

    public async Task<bool> UpdateAsync(ItemVersion version)
    {
        if (version == null)
            throw new ArgumentNullException(nameof(version));

        // Only the Unix modified stamp is refreshed here, and ModifiedAt and ModifiedBy keep what
        // the caller set. Created columns are absent from the SET list, so this method cannot
        // change them.
        version.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            UPDATE ItemVersion SET
                ItemId = @ItemId,
                VersionNumber = @VersionNumber,
                FilePath = @FilePath,
                FileName = @FileName,
                ThumbnailPath = @ThumbnailPath,
                FileSize = @FileSize,
                ContentType = @ContentType,
                Format = @Format,
                FormatName = @FormatName,
                Comment = @Comment,
                Sha256Hash = @Sha256Hash,
                UploadedBy = @UploadedBy,
                UploadedAt = @UploadedAt,
                IsCurrentVersion = @IsCurrentVersion,
                Deleted = @Deleted,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                ModifiedBy = @ModifiedBy
            WHERE Id = @Id";

        // False means no row has this Id.
        var rowsAffected = await connection.ExecuteAsync(sql, version);
        return rowsAffected > 0;
    }

    public async Task<bool> SetCurrentVersionAsync(string itemId, string versionId)
    {
        using var connection = _dbFactory.CreateConnection();
        // The clear and the set share one transaction, so an exception in either rolls both back.
        using var transaction = connection.BeginTransaction();

        try
        {
            // First, clear the current flag for all versions of this item
            const string clearSql = @"
                UPDATE ItemVersion
                SET IsCurrentVersion = 0
                WHERE ItemId = @ItemId";

            // Every version of the item is cleared, deleted ones included, before one is flagged.
            await connection.ExecuteAsync(clearSql, new { ItemId = itemId }, transaction);

            // Then set the specified version as current
            const string setSql = @"
                UPDATE ItemVersion
                SET IsCurrentVersion = 1
                WHERE Id = @VersionId AND ItemId = @ItemId";

            // Matching on ItemId as well stops a version of another item from being flagged. If
            // nothing matches, the method returns false, yet the clear above still commits and
            // leaves the item with no current version.
            var rowsAffected = await connection.ExecuteAsync(setSql, new
            {
                VersionId = versionId,
                ItemId = itemId
            }, transaction);

            transaction.Commit();
            return rowsAffected > 0;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Only the flag and the Unix modified stamp change, so the row stays and GetByIdAsync still
    /// returns it. Returns false for an unknown id.
    /// </summary>
    public async Task<bool> SoftDeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        const string sql = @"
            UPDATE ItemVersion
            SET Deleted = 1,
                ModifiedAtUnixUTC = @Timestamp
            WHERE Id = @Id";

        var rowsAffected = await connection.ExecuteAsync(sql, new
        {
            Id = id,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
        return rowsAffected > 0;
    }

    public async Task<bool> HardDeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        // Removes the row permanently, whether or not it was soft-deleted.
        const string sql = "DELETE FROM ItemVersion WHERE Id = @Id";
        var rowsAffected = await connection.ExecuteAsync(sql, new { Id = id });
        return rowsAffected > 0;
    }

    public async Task<int> GetVersionCountAsync(string itemId, bool includeDeleted = false)
    {
        using var connection = _dbFactory.CreateConnection();
        var sql = "SELECT COUNT(*) FROM ItemVersion WHERE ItemId = @ItemId";

        // Same optional Deleted filter as GetByItemIdAsync: with three versions, one soft-deleted,
        // the count is 2 by default and 3 with includeDeleted.
        if (!includeDeleted)
            sql += " AND Deleted = 0";

        return await connection.ExecuteScalarAsync<int>(sql, new { ItemId = itemId });
    }

    public async Task<IEnumerable<ItemVersion>> GetByUploaderAsync(string uploadedBy, int limit = 100)
    {
        using var connection = _dbFactory.CreateConnection();
        // Newest uploads come first, capped at limit rows, and limit is bound as a parameter like
        // the uploader.
        const string sql = @"
            SELECT * FROM ItemVersion
            WHERE UploadedBy = @UploadedBy AND Deleted = 0
            ORDER BY UploadedAt DESC
            LIMIT @Limit";

        return await connection.QueryAsync<ItemVersion>(sql, new
        {
            UploadedBy = uploadedBy,
            Limit = limit
        });
    }

    public async Task<IEnumerable<ItemVersion>> GetByDateRangeAsync(long startTimestamp, long endTimestamp, bool includeDeleted = false)
    {
        using var connection = _dbFactory.CreateConnection();
        // Both bounds are inclusive: with start 100 and end 200, rows uploaded at 100 and at 200
        // are both returned.
        var sql = @"
            SELECT * FROM ItemVersion
            WHERE UploadedAt >= @StartTimestamp AND UploadedAt <= @EndTimestamp";

        if (!includeDeleted)
            sql += " AND Deleted = 0";

        sql += " ORDER BY UploadedAt DESC";

        return await connection.QueryAsync<ItemVersion>(sql, new
        {
            StartTimestamp = startTimestamp,
            EndTimestamp = endTimestamp
        });
    }

    public async Task<int> DeleteAllVersionsForItemAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        // Removes every version of the item, current and soft-deleted alike, and returns how many
        // rows were deleted.
        const string sql = "DELETE FROM ItemVersion WHERE ItemId = @ItemId";
        return await connection.ExecuteAsync(sql, new { ItemId = itemId });
    }
}

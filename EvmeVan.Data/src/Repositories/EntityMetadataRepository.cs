/*
 * Reads and writes rows of the EntityMetadata table through Dapper, opening a fresh connection
 * from the shared DatabaseFactory in each method and disposing it before the method returns. Rows
 * flagged Deleted = 1 are hidden from every read query but stay in the table until a hard delete
 * removes them. Besides plain create, update and delete, the table holds counter rows
 * (EntityMetadataType 1), which NextInternalCodeStrAsync reads and advances inside one SQLite
 * transaction. Inserts and updates bind parameters straight from the entity's properties, so the
 * SQL parameter names must match the property names.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class EntityMetadataRepository : IEntityMetadataRepository
{
    /// <summary>
    /// The only source of connections; no connection is kept between calls.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;
    public EntityMetadataRepository(DatabaseFactory dbFactory) => _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));

    /// <summary>
    /// Returns null both when no row has this Id and when the row exists but is soft-deleted.
    /// </summary>
    public async Task<EntityMetadata?> GetByIdAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<EntityMetadata>(@"
            SELECT * FROM EntityMetadata
            WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)", new { Id = id });
    }

    public async Task<IEnumerable<EntityMetadata>> GetByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();
        // "Order" is quoted because ORDER is an SQL keyword; rows come back grouped by parent,
        // then in their stored order within each parent.
        return await connection.QueryAsync<EntityMetadata>(@"
            SELECT * FROM EntityMetadata
            WHERE EventCode = @EventCode AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ParentEntityId, ""Order""", new { EventCode = eventCode });
    }

    public async Task<IEnumerable<EntityMetadata>> GetByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();
        // Ties on Order are broken by EntityMetadataType, so rows of different types sharing an
        // Order value come out in a fixed sequence.
        return await connection.QueryAsync<EntityMetadata>(@"
            SELECT * FROM EntityMetadata
            WHERE ParentEntityId = @ParentEntityId AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ""Order"", EntityMetadataType", new { ParentEntityId = parentEntityId });
    }

    /// <summary>
    /// Narrows the parent lookup to one metadata type; the result is ordered by Order alone.
    /// </summary>
    public async Task<IEnumerable<EntityMetadata>> GetByParentEntityIdAndTypeAsync(string parentEntityId, int entityMetadataType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<EntityMetadata>(@"
            SELECT * FROM EntityMetadata
            WHERE ParentEntityId = @ParentEntityId
              AND EntityMetadataType = @EntityMetadataType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ""Order""",
            new { ParentEntityId = parentEntityId, EntityMetadataType = entityMetadataType });
    }

    /// <summary>
    /// Same as GetByEventCodeAsync but limited to one metadata type, keeping the parent-then-Order
    /// sequence.
    /// </summary>
    public async Task<IEnumerable<EntityMetadata>> GetByEventCodeAndTypeAsync(string eventCode, int entityMetadataType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<EntityMetadata>(@"
            SELECT * FROM EntityMetadata
            WHERE EventCode = @EventCode
              AND EntityMetadataType = @EntityMetadataType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ParentEntityId, ""Order""",
            new { EventCode = eventCode, EntityMetadataType = entityMetadataType });
    }

    /// <summary>
    /// No Id is generated here: the caller must set entityMetadata.Id beforehand, and that same
    /// value is returned. Every column, including the Created* and Modified* stamps, is taken from
    /// the entity as supplied.
    /// </summary>
    public async Task<string> InsertAsync(EntityMetadata entityMetadata)
    {
        using var connection = _dbFactory.CreateConnection();
        await connection.ExecuteAsync(@"
            INSERT INTO EntityMetadata (
                Id, EventCode, EntityType, EntityTypeName,
                ParentEntityId, ParentEntityType, ParentEntityTypeName,
                ParentEntityInternalCode, ParentEntityExternalId, ParentEntityExternalId2,
                ParentEntityExternalId3, ParentEntityExternalId4, ParentEntityExternalId5,
                EntityMetadataType, EntityMetadataTypeName,
                ""Order"", Title, Counter, Question, Response, Accepted,
                Authorisation, Summary, Conflict, Detail, Organisation, Uri,
                Deleted, CreatedAtUnixUTC, CreatedAt, CreatedBy,
                ModifiedAtUnixUTC, ModifiedAt, ModifiedBy,
                ServerCode, EntityPrefix
            ) VALUES (
                @Id, @EventCode, @EntityType, @EntityTypeName,
                @ParentEntityId, @ParentEntityType, @ParentEntityTypeName,
                @ParentEntityInternalCode, @ParentEntityExternalId, @ParentEntityExternalId2,
                @ParentEntityExternalId3, @ParentEntityExternalId4, @ParentEntityExternalId5,
                @EntityMetadataType, @EntityMetadataTypeName,
                @Order, @Title, @Counter, @Question, @Response, @Accepted,
                @Authorisation, @Summary, @Conflict, @Detail, @Organisation, @Uri,
                @Deleted, @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy,
                @ServerCode, @EntityPrefix
            )", entityMetadata);

        return entityMetadata.Id;
    }

    /// <summary>
    /// Created* columns are left out of the SET list, so the original creation stamp survives,
    /// while all other columns are overwritten from the entity, null values included. Returns true
    /// when a row with this Id exists, whether or not it is soft-deleted.
    /// </summary>
    public async Task<bool> UpdateAsync(EntityMetadata entityMetadata)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE EntityMetadata SET
                EventCode = @EventCode,
                EntityType = @EntityType,
                EntityTypeName = @EntityTypeName,
                ParentEntityId = @ParentEntityId,
                ParentEntityType = @ParentEntityType,
                ParentEntityTypeName = @ParentEntityTypeName,
                ParentEntityInternalCode = @ParentEntityInternalCode,
                ParentEntityExternalId = @ParentEntityExternalId,
                ParentEntityExternalId2 = @ParentEntityExternalId2,
                ParentEntityExternalId3 = @ParentEntityExternalId3,
                ParentEntityExternalId4 = @ParentEntityExternalId4,
                ParentEntityExternalId5 = @ParentEntityExternalId5,
                EntityMetadataType = @EntityMetadataType,
                EntityMetadataTypeName = @EntityMetadataTypeName,
                ""Order"" = @Order,
                Title = @Title,
                Counter = @Counter,
                Question = @Question,
                Response = @Response,
                Accepted = @Accepted,
                Authorisation = @Authorisation,
                Summary = @Summary,
                Conflict = @Conflict,
                Detail = @Detail,
                Organisation = @Organisation,
                Uri = @Uri,
                Deleted = @Deleted,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                ModifiedBy = @ModifiedBy,
                ServerCode = @ServerCode,
                EntityPrefix = @EntityPrefix
            WHERE Id = @Id", entityMetadata) > 0;
    }

    /// <summary>
    /// Returns the next number for the (eventId, serverCode, entityPrefix) key. The first call
    /// creates a counter row holding 1, and later calls raise it: for example, a stored Counter of
    /// 4 becomes 5, and 5 is returned. eventCode is only written when the counter row is created.
    /// </summary>
    public async Task<int> NextInternalCodeStrAsync(string eventId, string eventCode, string serverCode, string entityPrefix, CancellationToken cancellationToken = default)
    {
        // The cast requires the factory to return a SqliteConnection; any other connection type
        // makes it throw InvalidCastException.
        using var connection = (SqliteConnection)_dbFactory.CreateConnection();

        // If an exception escapes before CommitAsync, disposing the transaction rolls back the
        // counter change.
        using var transaction = await connection.BeginTransactionAsync(cancellationToken) as SqliteTransaction
            ?? throw new InvalidOperationException("Failed to begin SQLite transaction.");

        // No match yields the default tuple with a null Id, which selects the insert branch below;
        // if several rows match, only the first is used.
        var existing = await connection.QueryFirstOrDefaultAsync<(string Id, int Counter)>(@"
            SELECT Id, Counter FROM EntityMetadata
            WHERE ParentEntityId = @EventId
              AND EntityMetadataType = 1
              AND ServerCode = @ServerCode
              AND EntityPrefix = @EntityPrefix
              AND (Deleted IS NULL OR Deleted = 0)",
            new { EventId = eventId, ServerCode = serverCode, EntityPrefix = entityPrefix },
            transaction: transaction);

        int counter;

        // A row with Counter 0 or less is reused and restarts at 1. A soft-deleted counter row is
        // skipped, so a new one starts again at 1.
        if (existing.Id != null)
        {
            // The value is computed from the read and written back by the UPDATE inside the same
            // transaction.
            counter = Math.Max(existing.Counter, 0) + 1;

            // Update existing record
            var now = DateTimeOffset.UtcNow;
            // ModifiedBy is left as it was; only the count and the two modification stamps change.
            await connection.ExecuteAsync(@"
                UPDATE EntityMetadata
                SET Counter = @Counter,
                    ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                    ModifiedAt = @ModifiedAt
                WHERE Id = @Id",
                new
                {
                    Id = existing.Id,
                    Counter = counter,
                    ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
                    ModifiedAt = now.UtcDateTime.ToString("o")
                },
                transaction: transaction);
        }
        else
        {
            // Insert new counter record
            counter = 1;
            // One timestamp feeds both the Unix-seconds columns and the ISO 8601 ("o") columns, so
            // the created and modified values match exactly.
            var now = DateTimeOffset.UtcNow;
            // Columns a counter row does not use are written as literal NULLs. The row is typed as
            // an Event-level InternalCodeCounter parented to eventId with the given ServerCode and
            // EntityPrefix, matching the SELECT filter above so that the next call finds it.
            await connection.ExecuteAsync(@"
                INSERT INTO EntityMetadata (
                    Id, EventCode, EntityType, EntityTypeName,
                    ParentEntityId, ParentEntityType, ParentEntityTypeName,
                    ParentEntityInternalCode, ParentEntityExternalId, ParentEntityExternalId2,
                    ParentEntityExternalId3, ParentEntityExternalId4, ParentEntityExternalId5,
                    EntityMetadataType, EntityMetadataTypeName,
                    ""Order"", Title, Counter, Question, Response, Accepted,
                    Authorisation, Summary, Conflict, Detail, Organisation, Uri,
                    Deleted, CreatedAtUnixUTC, CreatedAt, CreatedBy,
                    ModifiedAtUnixUTC, ModifiedAt, ModifiedBy,
                    ServerCode, EntityPrefix
                ) VALUES (
                    @Id, @EventCode, @EntityType, @EntityTypeName,
                    @ParentEntityId, @ParentEntityType, @ParentEntityTypeName,
                    NULL, NULL, NULL,
                    NULL, NULL, NULL,
                    @EntityMetadataType, @EntityMetadataTypeName,
                    NULL, NULL, @Counter, NULL, NULL, NULL,
                    NULL, NULL, NULL, NULL, NULL, NULL,
                    NULL, @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                    @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy,
                    @ServerCode, @EntityPrefix
                )",
                new
                {
                    Id = Guid.NewGuid().ToString(),
                    EventCode = eventCode,
                    EntityType = 1,
                    EntityTypeName = "Event",
                    ParentEntityId = eventId,
                    ParentEntityType = 1,
                    ParentEntityTypeName = "Event",
                    EntityMetadataType = 1,
                    EntityMetadataTypeName = "InternalCodeCounter",
                    Counter = 1,
                    CreatedAtUnixUTC = now.ToUnixTimeSeconds(),
                    CreatedAt = now.UtcDateTime.ToString("o"),
                    CreatedBy = "System",
                    ModifiedAtUnixUTC = now.ToUnixTimeSeconds(),
                    ModifiedAt = now.UtcDateTime.ToString("o"),
                    ModifiedBy = "System",
                    ServerCode = serverCode,
                    EntityPrefix = entityPrefix
                },
                transaction: transaction);
        }

        // Nothing is persisted until this commit, and the counter is returned only after the
        // commit succeeds.
        await transaction.CommitAsync(cancellationToken);
        return counter;
    }

    /// <summary>
    /// Soft delete: the row stays in the table but disappears from the read queries, and only
    /// ModifiedAtUnixUTC is stamped. Returns true for any matching Id, including a row that was
    /// already deleted.
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE EntityMetadata
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE Id = @Id",
            new { Id = id, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }) > 0;
    }

    /// <summary>
    /// Removes the row permanently, whether or not it was soft-deleted; false means no row had this
    /// Id.
    /// </summary>
    public async Task<bool> HardDeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(
            "DELETE FROM EntityMetadata WHERE Id = @Id",
            new { Id = id }) > 0;
    }

    /// <summary>
    /// Marks every child row of the parent as deleted and returns how many rows matched,
    /// already-deleted ones included. For example, 3 children of which one was deleted earlier
    /// gives 3.
    /// </summary>
    public async Task<int> DeleteByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE EntityMetadata
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE ParentEntityId = @ParentEntityId",
            new { ParentEntityId = parentEntityId, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Permanently removes all rows under the parent and returns the number removed, or 0 when none
    /// exist.
    /// </summary>
    public async Task<int> HardDeleteByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(
            "DELETE FROM EntityMetadata WHERE ParentEntityId = @ParentEntityId",
            new { ParentEntityId = parentEntityId });
    }

    /// <summary>
    /// Counts only rows that are not soft-deleted, so the result agrees with the length of
    /// GetByParentEntityIdAsync's result. COUNT(*) always yields exactly one row, which
    /// QuerySingleAsync requires.
    /// </summary>
    public async Task<int> GetCountByParentEntityIdAsync(string parentEntityId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(*)
            FROM EntityMetadata
            WHERE ParentEntityId = @ParentEntityId AND (Deleted IS NULL OR Deleted = 0)",
            new { ParentEntityId = parentEntityId });
    }
}

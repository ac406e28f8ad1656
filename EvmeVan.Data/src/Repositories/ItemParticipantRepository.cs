/*
 * Stores and reads links between items and participants in the ItemParticipants table through
 * Dapper, with one short-lived connection per call taken from the injected DatabaseFactory. Rows
 * are soft-deleted by a Deleted flag. Most readers keep only rows whose Deleted is NULL or 0,
 * while the IncludingDeleted methods and the hard deletes see every row. Soft deletes and
 * undeletes stamp only ModifiedAtUnixUTC with the current Unix seconds, whereas InsertAsync and
 * UpdateAsync write whatever audit values the caller put on the entity. Several overloads near the
 * end forward to the token-free methods of the same name, and no state is shared between calls
 * beyond the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Instances hold only the factory. Each method opens a connection, runs one statement and disposes
/// the connection when the method returns, so no transaction spans two calls.
/// </summary>
public class ItemParticipantRepository : IItemParticipantRepository
{
    private readonly DatabaseFactory _dbFactory;

    public ItemParticipantRepository(DatabaseFactory dbFactory)
    {
        // Fails at construction rather than with a NullReferenceException on the first query.
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
    }

    public async Task<ItemParticipant?> GetByIdAsync(string id)
    {
        // The using declaration disposes at the end of the method scope, after the awaited query
        // has finished, so the connection stays open for the whole round trip.
        using var connection = _dbFactory.CreateConnection();
        // A NULL Deleted counts as live, so rows inserted without a flag still show. The result is
        // null when no live row has this Id.
        return await connection.QueryFirstOrDefaultAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)",
            new { Id = id });
    }

    /// <summary>
    /// Same lookup without the soft-delete filter, so a row with Deleted = 1 is still returned.
    /// </summary>
    public async Task<ItemParticipant?> GetByIdIncludingDeletedAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE Id = @Id",
            new { Id = id });
    }

    public async Task<IEnumerable<ItemParticipant>> GetByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();
        // Order is double-quoted because it is an SQL keyword. Sorting by ItemId first groups the
        // event's links per item, each in its stored order.
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE EventCode = @EventCode AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ItemId, ""Order""",
            new { EventCode = eventCode });
    }

    public async Task<IEnumerable<ItemParticipant>> GetByItemIdAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        // Ties on Order are broken by ItemParticipantType, so two links at the same position come
        // back in role-number order.
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ItemId = @ItemId AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ""Order"", ItemParticipantType",
            new { ItemId = itemId });
    }

    /// <summary>
    /// Returns live and deleted links together, sorted the same way as GetByItemIdAsync.
    /// </summary>
    public async Task<IEnumerable<ItemParticipant>> GetByItemIdIncludingDeletedAsync(string itemId, CancellationToken cancellationToken = default)
    {
        using (var connection = _dbFactory.CreateConnection())
        {
            return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ItemId = @ItemId
            ORDER BY ""Order"", ItemParticipantType",
                new { ItemId = itemId });
        }
    }


    /// <summary>
    /// Returns live and deleted links together, sorted the same way as GetByParticipantIdAsync.
    /// </summary>
    public async Task<IEnumerable<ItemParticipant>> GetByParticipantIdIncludingDeletedAsync(string participantId, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ParticipantId = @ParticipantId
            ORDER BY ItemId",
            new { ParticipantId = participantId });
    }

    public async Task<IEnumerable<ItemParticipant>> GetByParticipantIdAsync(string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ParticipantId = @ParticipantId AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ItemId",
            new { ParticipantId = participantId });
    }

    /// <summary>
    /// The role is matched as a raw int; the role-name columns play no part in the filter.
    /// </summary>
    public async Task<IEnumerable<ItemParticipant>> GetByItemIdAndRoleAsync(string itemId, int itemParticipantType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ItemId = @ItemId
              AND ItemParticipantType = @ItemParticipantType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ""Order""",
            new { ItemId = itemId, ItemParticipantType = itemParticipantType });
    }

    public async Task<IEnumerable<ItemParticipant>> GetByParticipantIdAndRoleAsync(string participantId, int itemParticipantType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ParticipantId = @ParticipantId
              AND ItemParticipantType = @ItemParticipantType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ItemId",
            new { ParticipantId = participantId, ItemParticipantType = itemParticipantType });
    }

    /// <summary>
    /// The query has no ORDER BY, so if several live rows share all three keys, QueryFirstOrDefault
    /// returns whichever row the database yields first.
    /// </summary>
    public async Task<ItemParticipant?> GetByItemParticipantAndRoleAsync(string itemId, string participantId, int itemParticipantType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryFirstOrDefaultAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE ItemId = @ItemId
              AND ParticipantId = @ParticipantId
              AND ItemParticipantType = @ItemParticipantType
              AND (Deleted IS NULL OR Deleted = 0)",
            new { ItemId = itemId, ParticipantId = participantId, ItemParticipantType = itemParticipantType });
    }

    public async Task<IEnumerable<ItemParticipant>> GetByEventCodeAndRoleAsync(string eventCode, int itemParticipantType)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QueryAsync<ItemParticipant>(@"
            SELECT * FROM ItemParticipants
            WHERE EventCode = @EventCode
              AND ItemParticipantType = @ItemParticipantType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY ItemId, ""Order""",
            new { EventCode = eventCode, ItemParticipantType = itemParticipantType });
    }

    public async Task<string> InsertAsync(ItemParticipant itemParticipant)
    {
        using var connection = _dbFactory.CreateConnection();
        await connection.ExecuteAsync(@"
            INSERT INTO ItemParticipants (
                Id, EventCode, ItemId, ItemInternalCode, ItemType, ItemTypeName,
                ItemExternalId, ItemExternalId2, ItemExternalId3, ItemExternalId4, ItemExternalId5,
                ParticipantId, ParticipantInternalCode,
                ParticipantExternalId, ParticipantExternalId2, ParticipantExternalId3, ParticipantExternalId4, ParticipantExternalId5,
                ItemParticipantType, ItemParticipantTypeName, ItemParticipantTypeCustomTypeName,
                IsPrimary, ""Order"", InternalBarcode, ExternalBarcode, Deleted,
                CreatedAtUnixUTC, CreatedAt, CreatedBy,
                ModifiedAtUnixUTC, ModifiedAt, ModifiedBy
            ) VALUES (
                @Id, @EventCode, @ItemId, @ItemInternalCode, @ItemType, @ItemTypeName,
                @ItemExternalId, @ItemExternalId2, @ItemExternalId3, @ItemExternalId4, @ItemExternalId5,
                @ParticipantId, @ParticipantInternalCode,
                @ParticipantExternalId, @ParticipantExternalId2, @ParticipantExternalId3, @ParticipantExternalId4, @ParticipantExternalId5,
                @ItemParticipantType, @ItemParticipantTypeName, @ItemParticipantTypeCustomTypeName,
                @IsPrimary, @Order, @InternalBarcode, @ExternalBarcode, @Deleted,
                @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy
            )",
            itemParticipant);

        return itemParticipant.Id;
    }

    /// <summary>
    /// Rewrites every column except Id and the Created fields, so creation audit data survives an
    /// update. The caller must set the Modified values on the entity, and Deleted can be switched
    /// either way here.
    /// </summary>
    public async Task<bool> UpdateAsync(ItemParticipant itemParticipant)
    {
        using var connection = _dbFactory.CreateConnection();
        var rowsAffected = await connection.ExecuteAsync(@"
            UPDATE ItemParticipants SET
                EventCode = @EventCode,
                ItemId = @ItemId,
                ItemInternalCode = @ItemInternalCode,
                ItemType = @ItemType,
                ItemTypeName = @ItemTypeName,
                ItemExternalId = @ItemExternalId,
                ItemExternalId2 = @ItemExternalId2,
                ItemExternalId3 = @ItemExternalId3,
                ItemExternalId4 = @ItemExternalId4,
                ItemExternalId5 = @ItemExternalId5,
                ParticipantId = @ParticipantId,
                ParticipantInternalCode = @ParticipantInternalCode,
                ParticipantExternalId = @ParticipantExternalId,
                ParticipantExternalId2 = @ParticipantExternalId2,
                ParticipantExternalId3 = @ParticipantExternalId3,
                ParticipantExternalId4 = @ParticipantExternalId4,
                ParticipantExternalId5 = @ParticipantExternalId5,
                ItemParticipantType = @ItemParticipantType,
                ItemParticipantTypeName = @ItemParticipantTypeName,
                ItemParticipantTypeCustomTypeName = @ItemParticipantTypeCustomTypeName,
                IsPrimary = @IsPrimary,
                ""Order"" = @Order,
                InternalBarcode = @InternalBarcode,
                ExternalBarcode = @ExternalBarcode,
                Deleted = @Deleted,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                ModifiedBy = @ModifiedBy
            WHERE Id = @Id",
            itemParticipant);

        // False when no row has this Id. The WHERE has no Deleted filter, so soft-deleted rows are
        // updated too.
        return rowsAffected > 0;
    }

    /// <summary>
    /// Soft delete: only Deleted and ModifiedAtUnixUTC change, while ModifiedAt and ModifiedBy keep
    /// their old values. A row that is already deleted still matches the WHERE, so a second call
    /// does not fail.
    /// </summary>
    public async Task<bool> DeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        var rowsAffected = await connection.ExecuteAsync(@"
            UPDATE ItemParticipants
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE Id = @Id",
            new { Id = id, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });

        return rowsAffected > 0;
    }

    /// <summary>
    /// Physically removes the row whether or not it is deleted. The Undelete methods cannot bring
    /// it back.
    /// </summary>
    public async Task<bool> HardDeleteAsync(string id)
    {
        using var connection = _dbFactory.CreateConnection();
        var rowsAffected = await connection.ExecuteAsync(
            "DELETE FROM ItemParticipants WHERE Id = @Id",
            new { Id = id });

        return rowsAffected > 0;
    }

    /// <summary>
    /// Returns the number of rows removed, or 0 when the item has no links. Soft-deleted links are
    /// removed as well.
    /// </summary>
    public async Task<int> HardDeleteByItemIdAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(
            "DELETE FROM ItemParticipants WHERE ItemId = @ItemId",
            new { ItemId = itemId });
    }

    /// <summary>
    /// Removes every link of the participant, live or deleted, and returns the row count.
    /// </summary>
    public async Task<int> HardDeleteByParticipantIdAsync(string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(
            "DELETE FROM ItemParticipants WHERE ParticipantId = @ParticipantId",
            new { ParticipantId = participantId });
    }

    /// <summary>
    /// Removes every link in the event, live or deleted, and returns the row count.
    /// </summary>
    public async Task<int> HardDeleteByEventCodeAsync(string eventCode)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(
            "DELETE FROM ItemParticipants WHERE EventCode = @EventCode",
            new { EventCode = eventCode });
    }

    /// <summary>
    /// Soft-deletes every link of the item, including ones already deleted. The returned count can
    /// therefore exceed the number of live links, and those older rows also get a fresh
    /// ModifiedAtUnixUTC.
    /// </summary>
    public async Task<int> DeleteByItemIdAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE ItemParticipants
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE ItemId = @ItemId",
            new { ItemId = itemId, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Participant-side counterpart of DeleteByItemIdAsync, with the same counting and restamping
    /// of already deleted rows.
    /// </summary>
    public async Task<int> DeleteByParticipantIdAsync(string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE ItemParticipants
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE ParticipantId = @ParticipantId",
            new { ParticipantId = participantId, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Ignores role: returns true if the pair has a live link under any ItemParticipantType.
    /// </summary>
    public async Task<bool> ExistsAsync(string itemId, string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        var count = await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(1)
            FROM ItemParticipants
            WHERE ItemId = @ItemId
              AND ParticipantId = @ParticipantId
              AND (Deleted IS NULL OR Deleted = 0)",
            new { ItemId = itemId, ParticipantId = participantId });

        return count > 0;
    }

    /// <summary>
    /// Counts link rows, not distinct participants, so one participant holding two roles on the
    /// item adds 2.
    /// </summary>
    public async Task<int> GetParticipantCountForItemAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(*)
            FROM ItemParticipants
            WHERE ItemId = @ItemId AND (Deleted IS NULL OR Deleted = 0)",
            new { ItemId = itemId });
    }

    /// <summary>
    /// Counts link rows, so an item that links the participant under two roles adds 2.
    /// </summary>
    public async Task<int> GetItemCountForParticipantAsync(string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(*)
            FROM ItemParticipants
            WHERE ParticipantId = @ParticipantId AND (Deleted IS NULL OR Deleted = 0)",
            new { ParticipantId = participantId });
    }

    /// <summary>
    /// Given two overloads, C# prefers the one whose parameters all receive arguments over one that
    /// needs a default. This call therefore binds to the token-free GetByParticipantIdAsync rather
    /// than recursing into itself.
    /// </summary>
    public async Task<IEnumerable<ItemParticipant>> GetByParticipantIdAsync(string participantId, CancellationToken cancellationToken = default)
    {
        return await GetByParticipantIdAsync(participantId);
    }

    public async Task<IEnumerable<ItemParticipant>> GetByItemIdAsync(string itemId, CancellationToken cancellationToken = default)
    {
        // Binds to the single-parameter overload by the same overload rule, so it does not call
        // itself.
        return await GetByItemIdAsync(itemId);
    }

    /// <summary>
    /// Returns the instance it was given, carrying the caller's Id, without re-reading the row.
    /// </summary>
    public async Task<ItemParticipant> CreateAsync(ItemParticipant itemParticipant, CancellationToken cancellationToken = default)
    {
        await InsertAsync(itemParticipant);
        return itemParticipant;
    }

    public async Task<ItemParticipant> UpdateAsync(ItemParticipant itemParticipant, CancellationToken cancellationToken = default)
    {
        // Resolves to the Task<bool> overload. Its false result for a missing Id is discarded, so
        // the entity is returned whether or not a row changed.
        await UpdateAsync(itemParticipant);
        return itemParticipant;
    }

    /// <summary>
    /// Restores only rows with Deleted = 1. Live rows (NULL or 0) are left alone, so the count is
    /// the number actually restored. The flag does not record why a row was deleted, so links
    /// removed one by one via DeleteAsync are restored too.
    /// </summary>
    public async Task<int> UndeleteByItemIdAsync(string itemId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE ItemParticipants
            SET Deleted = 0,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE ItemId = @ItemId AND Deleted = 1",
            new { ItemId = itemId, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    /// <summary>
    /// Participant-side counterpart of UndeleteByItemIdAsync, also touching only rows with Deleted
    /// = 1.
    /// </summary>
    public async Task<int> UndeleteByParticipantIdAsync(string participantId)
    {
        using var connection = _dbFactory.CreateConnection();
        return await connection.ExecuteAsync(@"
            UPDATE ItemParticipants
            SET Deleted = 0,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE ParticipantId = @ParticipantId AND Deleted = 1",
            new { ParticipantId = participantId, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // Binds to the single-parameter DeleteAsync, so it soft-deletes by the same rules.
        return await DeleteAsync(id);
    }


    /// <summary>
    /// Returns live and deleted rows alike, sorted by ModifiedAtUnixUTC ascending, so the last row
    /// carries the newest stamp. Four query shapes cover the combinations of a timestamp and a
    /// non-empty code list.
    /// </summary>
    public async Task<IEnumerable<ItemParticipant>> GetAllIncludingDeletedSinceAsync(
    long? sinceTimestamp,
    IEnumerable<string>? eventCodes,
    CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // Materialised once so the sequence is not enumerated again for the Count checks and the
        // parameter. A null stays null.
        var codes = eventCodes?.ToList();

        // The comparison is strictly greater: with sinceTimestamp = 1000, a row stamped 1000 is
        // skipped and a row stamped 1001 is returned. Dapper expands IN @Codes into one parameter
        // per list element.
        if (sinceTimestamp.HasValue && codes is not null && codes.Count > 0)
        {
            return await connection.QueryAsync<ItemParticipant>(
                "SELECT * FROM ItemParticipants WHERE ModifiedAtUnixUTC > @Since AND EventCode IN @Codes ORDER BY ModifiedAtUnixUTC",
                new { Since = sinceTimestamp.Value, Codes = codes });
        }
        if (sinceTimestamp.HasValue)
        {
            return await connection.QueryAsync<ItemParticipant>(
                "SELECT * FROM ItemParticipants WHERE ModifiedAtUnixUTC > @Since ORDER BY ModifiedAtUnixUTC",
                new { Since = sinceTimestamp.Value });
        }
        // An empty code list counts as no filter, so it returns rows from every event rather than
        // none.
        if (codes is not null && codes.Count > 0)
        {
            return await connection.QueryAsync<ItemParticipant>(
                "SELECT * FROM ItemParticipants WHERE EventCode IN @Codes ORDER BY ModifiedAtUnixUTC",
                new { Codes = codes });
        }
        // Neither filter applies, so this returns the whole table with deleted rows included.
        return await connection.QueryAsync<ItemParticipant>(
            "SELECT * FROM ItemParticipants ORDER BY ModifiedAtUnixUTC");
    }

    public async Task<IDictionary<string, IEnumerable<string>>> GetEventCodesByParticipantIdsAsync(
    IEnumerable<string> participantIds,
    CancellationToken cancellationToken = default)
    {
        var ids = participantIds?.ToList();
        // A null or empty input returns an empty dictionary without opening a connection, which
        // also avoids sending an IN clause with no values.
        if (ids is null || ids.Count == 0)
            return new Dictionary<string, IEnumerable<string>>();

        using var connection = _dbFactory.CreateConnection();

        // Dapper fills a value tuple by column position, not by name, so the SELECT must keep
        // ParticipantId before EventCode. Each live link yields one row, so a participant on
        // several items of one event repeats that event code.
        var rows = await connection.QueryAsync<(string ParticipantId, string EventCode)>(@"
            SELECT ParticipantId, EventCode
            FROM ItemParticipants
            WHERE ParticipantId IN @Ids
              AND (Deleted IS NULL OR Deleted = 0)",
            new { Ids = ids });

        // Grouping and keys ignore case. Rows for "p1" and "P1" merge under the spelling of the
        // first row seen, and event codes "ev" and "EV" reduce to one entry with the first
        // spelling kept. Participant ids with no live link are absent from the result rather than
        // mapped to an empty list.
        return rows
            .GroupBy(r => r.ParticipantId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g => (IEnumerable<string>)g.Select(r => r.EventCode).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                StringComparer.OrdinalIgnoreCase);
    }
}

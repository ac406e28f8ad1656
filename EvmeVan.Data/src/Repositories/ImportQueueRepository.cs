/*
 * Backs a review queue of proposed imports, keyed by connector and event code. Items are inserted
 * with a caller-chosen Status and empty review and import columns. They are listed or counted with
 * a 'Pending' filter, moved to another status one at a time or in bulk with the reviewer and
 * review time, and stamped with ImportedAt by a separate call. Each method opens and disposes its
 * own connection, and all times are Unix seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class ImportQueueRepository : IImportQueueRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public ImportQueueRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task<IEnumerable<ImportQueueItem>> GetPendingAsync(
            string connectorId,
            string eventCode,
            string entityType = null,
            CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // The two SQL texts differ only in the EntityType condition. A null entityType drops
            // that filter, returning pending items of every type, instead of matching rows whose
            // EntityType is NULL. Both list the newest items first.
            var sql = entityType == null
                ? @"
                SELECT Id, ConnectorId, EventCode, EntityType, EntityId, SourceId,
                       FieldChanges, Status, ReviewedBy, ReviewedAt, ImportedAt, CreatedAt
                FROM ImportQueue
                WHERE ConnectorId = @ConnectorId
                  AND EventCode   = @EventCode
                  AND Status      = 'Pending'
                ORDER BY CreatedAt DESC"
                : @"
                SELECT Id, ConnectorId, EventCode, EntityType, EntityId, SourceId,
                       FieldChanges, Status, ReviewedBy, ReviewedAt, ImportedAt, CreatedAt
                FROM ImportQueue
                WHERE ConnectorId = @ConnectorId
                  AND EventCode   = @EventCode
                  AND EntityType  = @EntityType
                  AND Status      = 'Pending'
                ORDER BY CreatedAt DESC";
            return await conn.QueryAsync<ImportQueueItem>(sql, new
            {
                ConnectorId = connectorId,
                EventCode = eventCode,
                EntityType = entityType
            });
        }

        /// <summary>
        /// Yields null when no item has this Id.
        /// </summary>
        public async Task<ImportQueueItem> GetByIdAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryFirstOrDefaultAsync<ImportQueueItem>(@"
            SELECT Id, ConnectorId, EventCode, EntityType, EntityId, SourceId,
                   FieldChanges, Status, ReviewedBy, ReviewedAt, ImportedAt, CreatedAt
            FROM ImportQueue
            WHERE Id = @Id", new { Id = id });
        }

        /// <summary>
        /// Unlike GetPendingAsync, returns items in every status, newest first.
        /// </summary>
        public async Task<IEnumerable<ImportQueueItem>> GetByConnectorAndEventAsync(
            string connectorId,
            string eventCode,
            CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryAsync<ImportQueueItem>(@"
            SELECT Id, ConnectorId, EventCode, EntityType, EntityId, SourceId,
                   FieldChanges, Status, ReviewedBy, ReviewedAt, ImportedAt, CreatedAt
            FROM ImportQueue
            WHERE ConnectorId = @ConnectorId
              AND EventCode   = @EventCode
            ORDER BY CreatedAt DESC",
                new
                {
                    ConnectorId = connectorId,
                    EventCode = eventCode
                });
        }

        /// <summary>
        /// Keeps a caller-supplied non-empty Id and stores Status as given. ReviewedBy, ReviewedAt
        /// and ImportedAt are written as literal NULL regardless of the entity's values, though the
        /// returned entity still holds whatever the caller put in them.
        /// </summary>
        public async Task<ImportQueueItem> CreateAsync(ImportQueueItem entity, CancellationToken ct = default)
        {
            // Auto-generate ID if not set
            if (string.IsNullOrEmpty(entity.Id))
                entity.Id = Guid.NewGuid().ToString();
            // Always overwrites any CreatedAt the caller set.
            entity.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using var conn = _dbFactory.CreateConnection();
            await conn.ExecuteAsync(@"
            INSERT INTO ImportQueue (
                Id, ConnectorId, EventCode, EntityType, EntityId, SourceId,
                FieldChanges, Status, ReviewedBy, ReviewedAt, ImportedAt, CreatedAt
            ) VALUES (
                @Id, @ConnectorId, @EventCode, @EntityType, @EntityId, @SourceId,
                @FieldChanges, @Status, NULL, NULL, NULL, @CreatedAt
            )", entity);

            return entity;
        }

        /// <summary>
        /// Status, reviewer and review time change together, and ImportedAt is untouched. A null
        /// reviewedBy clears any earlier reviewer rather than keeping it. Returns false when no
        /// item has this id.
        /// </summary>
        public async Task<bool> UpdateStatusAsync(
            string id,
            string status,
            string reviewedBy = null,
            CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var rows = await conn.ExecuteAsync(@"
            UPDATE ImportQueue SET
                Status     = @Status,
                ReviewedBy = @ReviewedBy,
                ReviewedAt = @ReviewedAt
            WHERE Id = @Id",
                new
                {
                    Id = id,
                    Status = status,
                    ReviewedBy = reviewedBy,
                    ReviewedAt = now
                });
            return rows > 0;
        }

        public async Task<int> UpdateStatusBulkAsync(
            IEnumerable<string> ids,
            string status,
            string reviewedBy = null,
            CancellationToken ct = default)
        {
            // Materializes the ids once, so a lazy sequence is enumerated a single time for both
            // the count check and the query.
            var idList = ids.ToList();
            // An empty list returns 0 without opening a connection.
            if (idList.Count == 0)
                return 0;

            using var conn = _dbFactory.CreateConnection();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Dapper expands `IN @Ids` into one parameter per element, e.g. three ids become three
            // bound values. Every matched row gets the same ReviewedAt. The result is the
            // affected-row count: unknown ids add nothing, and a repeated id counts once.
            return await conn.ExecuteAsync(@"
            UPDATE ImportQueue SET
                Status     = @Status,
                ReviewedBy = @ReviewedBy,
                ReviewedAt = @ReviewedAt
            WHERE Id IN @Ids",
                new
                {
                    Ids = idList,
                    Status = status,
                    ReviewedBy = reviewedBy,
                    ReviewedAt = now
                });
        }

        /// <summary>
        /// Only ImportedAt changes, and Status is left as it is, so recording a review and
        /// recording an import are separate calls. Calling again overwrites the earlier time.
        /// Returns false for an unknown id.
        /// </summary>
        public async Task<bool> MarkImportedAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var rows = await conn.ExecuteAsync(@"
            UPDATE ImportQueue SET
                ImportedAt = @ImportedAt
            WHERE Id = @Id",
                new
                {
                    Id = id,
                    ImportedAt = now
                });
            return rows > 0;
        }

        public async Task<int> GetPendingCountAsync(
            string connectorId,
            string eventCode,
            CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // Counts the same rows GetPendingAsync returns with no entityType. COUNT(*) yields 0
            // when nothing is pending, so the scalar is never null.
            return await conn.ExecuteScalarAsync<int>(@"
            SELECT COUNT(*)
            FROM ImportQueue
            WHERE ConnectorId = @ConnectorId
              AND EventCode   = @EventCode
              AND Status      = 'Pending'",
                new { ConnectorId = connectorId, EventCode = eventCode });
        }
    }
}

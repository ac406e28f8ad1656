/*
 * Stores and queries entries of the EntityChanges log through Dapper, opening a new connection
 * from the injected DatabaseFactory in each method. Lookups filter by entity, entity type, server
 * code, sync origin or time range. Every list query puts the newest entry first by
 * ChangedAtUnixUTC, a numeric Unix time that the range and cleanup methods also compare against.
 * InsertAsync writes an entry exactly as given, and DeleteOldEntriesAsync removes entries older
 * than a cutoff.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class EntityChangeRepository : IEntityChangeRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public EntityChangeRepository(DatabaseFactory dbFactory)
        {
            // A missing factory fails here at construction rather than at the first query.
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task<EntityChange?> GetByIdAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE Id = @Id";

            return await connection.QueryFirstOrDefaultAsync<EntityChange>(sql, new { Id = id });
        }

        public async Task<IEnumerable<EntityChange>> GetByEntityIdAsync(string entityId)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE EntityId = @EntityId
            ORDER BY ChangedAtUnixUTC DESC";

            return await connection.QueryAsync<EntityChange>(sql, new { EntityId = entityId });
        }

        public async Task<IEnumerable<EntityChange>> GetByEntityTypeAsync(string entityType)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE EntityType = @EntityType
            ORDER BY ChangedAtUnixUTC DESC";

            return await connection.QueryAsync<EntityChange>(sql, new { EntityType = entityType });
        }

        public async Task<IEnumerable<EntityChange>> GetByServerCodeAsync(string serverCode)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE ServerCode = @ServerCode
            ORDER BY ChangedAtUnixUTC DESC";

            return await connection.QueryAsync<EntityChange>(sql, new { ServerCode = serverCode });
        }

        /// <summary>
        /// Gets changes from the source sync server (not originated by this server).
        /// </summary>
        public async Task<IEnumerable<EntityChange>> GetSyncOriginatedAsync()
        {
            using var connection = _dbFactory.CreateConnection();

            // An entry counts as sync-originated when SyncSource holds any non-null value, an
            // empty string included.
            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE SyncSource IS NOT NULL
            ORDER BY ChangedAtUnixUTC DESC";

            return await connection.QueryAsync<EntityChange>(sql);
        }

        public async Task<IEnumerable<EntityChange>> GetRecentAsync(int limit = 100)
        {
            using var connection = _dbFactory.CreateConnection();

            // Returns at most limit entries, the most recent ones; the default keeps 100.
            const string sql = @"
            SELECT * FROM EntityChanges
            ORDER BY ChangedAtUnixUTC DESC
            LIMIT @Limit";

            return await connection.QueryAsync<EntityChange>(sql, new { Limit = limit });
        }

        public async Task<IEnumerable<EntityChange>> GetByDateRangeAsync(long fromUnixUtc, long toUnixUtc)
        {
            using var connection = _dbFactory.CreateConnection();

            // Both bounds are inclusive, so an entry stamped exactly at toUnixUtc is returned. If
            // fromUnixUtc is greater than toUnixUtc, nothing matches.
            const string sql = @"
            SELECT * FROM EntityChanges
            WHERE ChangedAtUnixUTC >= @FromUnixUtc
              AND ChangedAtUnixUTC <= @ToUnixUtc
            ORDER BY ChangedAtUnixUTC DESC";

            return await connection.QueryAsync<EntityChange>(sql, new { FromUnixUtc = fromUnixUtc, ToUnixUtc = toUnixUtc });
        }

        public async Task<string> InsertAsync(EntityChange entityChange)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            INSERT INTO EntityChanges (
                Id, EntityId, EntityType, Operation,
                ChangedAt, ChangedAtUnixUTC, ChangedBy,
                ServerCode, FieldChanges, SyncSource
            ) VALUES (
                @Id, @EntityId, @EntityType, @Operation,
                @ChangedAt, @ChangedAtUnixUTC, @ChangedBy,
                @ServerCode, @FieldChanges, @SyncSource
            )";

            // Dapper binds the entity's properties by name to the @ parameters, so each column
            // needs a property of the same name. The Id is not generated here: the caller must set
            // it, and that same value is returned.
            await connection.ExecuteAsync(sql, entityChange);
            return entityChange.Id;
        }

        public async Task<int> DeleteOldEntriesAsync(long beforeUnixUtc)
        {
            using var connection = _dbFactory.CreateConnection();

            // The cutoff is exclusive, so an entry stamped exactly at beforeUnixUtc is kept; the
            // result is the number of rows deleted.
            const string sql = @"
            DELETE FROM EntityChanges
            WHERE ChangedAtUnixUTC < @BeforeUnixUtc";

            return await connection.ExecuteAsync(sql, new { BeforeUnixUtc = beforeUnixUtc });
        }

        public async Task<int> GetCountByEntityIdAsync(string entityId)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT COUNT(*)
            FROM EntityChanges
            WHERE EntityId = @EntityId";

            // COUNT(*) always yields exactly one row, so QuerySingleAsync does not throw and
            // returns 0 for an entity with no entries.
            return await connection.QuerySingleAsync<int>(sql, new { EntityId = entityId });
        }
    }
}

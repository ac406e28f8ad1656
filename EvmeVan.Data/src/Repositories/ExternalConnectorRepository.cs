/*
 * Reads and writes rows of the ExternalConnectors table through Dapper, mapping result columns
 * onto ExternalConnector properties by name. Each method opens its own connection from the shared
 * DatabaseFactory and disposes it when the method ends, so no connection or transaction spans two
 * calls. Create and Update change the passed entity in place (Id and Unix-second timestamps) and
 * return that same instance. Update writes every column except Id and CreatedAt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class ExternalConnectorRepository : IExternalConnectorRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public ExternalConnectorRepository(DatabaseFactory dbFactory)
        {
            // A null factory fails here at construction rather than later on the first query.
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        /// <summary>
        /// Returns every connector, active or not, ordered by Name; an empty table gives an empty
        /// sequence.
        /// </summary>
        public async Task<IEnumerable<ExternalConnector>> GetAllAsync(CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryAsync<ExternalConnector>(@"
            SELECT Id, Name, ConnectorType, IsActive, EventCode, BaseUrl,
                   AuthType, AuthConfig, PollSchedule, Timezone,
                   EntityMappings, LastPollAt, LastPollStatus,
                   CreatedAt, ModifiedAt
            FROM ExternalConnectors
            ORDER BY Name");
        }

        /// <summary>
        /// Yields null when no row has this Id, so callers must check the result.
        /// </summary>
        public async Task<ExternalConnector> GetByIdAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryFirstOrDefaultAsync<ExternalConnector>(@"
            SELECT Id, Name, ConnectorType, IsActive, EventCode, BaseUrl,
                   AuthType, AuthConfig, PollSchedule, Timezone,
                   EntityMappings, LastPollAt, LastPollStatus,
                   CreatedAt, ModifiedAt
            FROM ExternalConnectors
            WHERE Id = @Id", new { Id = id });
        }

        /// <summary>
        /// Includes inactive connectors. A null eventCode becomes SQL `EventCode = NULL`, which is
        /// never true, so it returns nothing rather than the rows with no event code.
        /// </summary>
        public async Task<IEnumerable<ExternalConnector>> GetByEventCodeAsync(string eventCode, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryAsync<ExternalConnector>(@"
            SELECT Id, Name, ConnectorType, IsActive, EventCode, BaseUrl,
                   AuthType, AuthConfig, PollSchedule, Timezone,
                   EntityMappings, LastPollAt, LastPollStatus,
                   CreatedAt, ModifiedAt
            FROM ExternalConnectors
            WHERE EventCode = @EventCode
            ORDER BY Name", new { EventCode = eventCode });
        }

        /// <summary>
        /// Keeps a caller-supplied non-empty Id; only a null or empty Id is replaced with a new
        /// GUID string.
        /// </summary>
        public async Task<ExternalConnector> CreateAsync(ExternalConnector entity, CancellationToken ct = default)
        {
            // Auto-generate ID if not set
            if (string.IsNullOrEmpty(entity.Id))
                entity.Id = Guid.NewGuid().ToString();

            // Both timestamps get the same Unix-seconds value, so a freshly created row has
            // CreatedAt equal to ModifiedAt.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            entity.CreatedAt = now;
            entity.ModifiedAt = now;

            using var conn = _dbFactory.CreateConnection();
            // Dapper binds each @name from the entity property of the same name, so LastPollAt and
            // LastPollStatus are stored exactly as the caller set them.
            await conn.ExecuteAsync(@"
            INSERT INTO ExternalConnectors (
                Id, Name, ConnectorType, IsActive, EventCode, BaseUrl,
                AuthType, AuthConfig, PollSchedule, Timezone,
                EntityMappings, LastPollAt, LastPollStatus,
                CreatedAt, ModifiedAt
            ) VALUES (
                @Id, @Name, @ConnectorType, @IsActive, @EventCode, @BaseUrl,
                @AuthType, @AuthConfig, @PollSchedule, @Timezone,
                @EntityMappings, @LastPollAt, @LastPollStatus,
                @CreatedAt, @ModifiedAt
            )", entity);

            return entity;
        }

        /// <summary>
        /// Any ModifiedAt the caller set is overwritten. The entity is returned whether or not a
        /// row with its Id existed, since the affected-row count is not inspected.
        /// </summary>
        public async Task<ExternalConnector> UpdateAsync(ExternalConnector entity, CancellationToken ct = default)
        {
            entity.ModifiedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using var conn = _dbFactory.CreateConnection();
            // CreatedAt is absent from the SET list, so the stored creation time is kept even if
            // the entity carries a different value.
            await conn.ExecuteAsync(@"
            UPDATE ExternalConnectors SET
                Name           = @Name,
                ConnectorType  = @ConnectorType,
                IsActive       = @IsActive,
                EventCode      = @EventCode,
                BaseUrl        = @BaseUrl,
                AuthType       = @AuthType,
                AuthConfig     = @AuthConfig,
                PollSchedule   = @PollSchedule,
                Timezone       = @Timezone,
                EntityMappings = @EntityMappings,
                LastPollAt     = @LastPollAt,
                LastPollStatus = @LastPollStatus,
                ModifiedAt     = @ModifiedAt
            WHERE Id = @Id", entity);

            return entity;
        }

        public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // True only when at least one row was removed; an unknown id gives false.
            return await conn.ExecuteAsync(@"DELETE FROM ExternalConnectors WHERE Id = @Id", new { Id = id }) > 0;
        }
    }
}

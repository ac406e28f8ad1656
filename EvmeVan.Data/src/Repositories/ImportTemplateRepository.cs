/*
 * Stores import templates in the ImportTemplates table, with each template's mappings kept as
 * opaque JSON text in MappingsJson. No JSON is parsed here. Lookups by mode treat a template whose
 * EntityType is NULL as applying to any entity type. Insert and update stamp Unix-second
 * timestamps on the passed entity. Each method opens and disposes its own connection.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class ImportTemplateRepository : IImportTemplateRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public ImportTemplateRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task<IEnumerable<ImportTemplate>> GetAllAsync(CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryAsync<ImportTemplate>(@"
            SELECT Id, Name, Mode, EntityType, MappingsJson, CreatedAt, UpdatedAt
            FROM ImportTemplates
            ORDER BY Name ASC");
        }

        /// <summary>
        /// Templates come back ordered by Name in both branches.
        /// </summary>
        public async Task<IEnumerable<ImportTemplate>> GetByModeAsync(string mode, string entityType = null, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // With an entityType, both matching and type-less templates are returned; for example,
            // entityType "A" yields templates for "A" plus those with NULL EntityType. With null,
            // every template of the mode is returned, whatever its EntityType.
            var sql = entityType == null
                ? @"
                SELECT Id, Name, Mode, EntityType, MappingsJson, CreatedAt, UpdatedAt
                FROM ImportTemplates
                WHERE Mode = @Mode
                ORDER BY Name ASC"
                : @"
                SELECT Id, Name, Mode, EntityType, MappingsJson, CreatedAt, UpdatedAt
                FROM ImportTemplates
                WHERE Mode = @Mode
                  AND (EntityType = @EntityType OR EntityType IS NULL)
                ORDER BY Name ASC";
            return await conn.QueryAsync<ImportTemplate>(sql, new { Mode = mode, EntityType = entityType });
        }

        /// <summary>
        /// Yields null when no template has this Id.
        /// </summary>
        public async Task<ImportTemplate> GetByIdAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            return await conn.QueryFirstOrDefaultAsync<ImportTemplate>(@"
            SELECT Id, Name, Mode, EntityType, MappingsJson, CreatedAt, UpdatedAt
            FROM ImportTemplates
            WHERE Id = @Id", new { Id = id });
        }

        public async Task<ImportTemplate> InsertAsync(ImportTemplate entity, CancellationToken ct = default)
        {
            // Keeps a caller-supplied non-empty Id; only a null or empty Id gets a new GUID
            // string.
            if (string.IsNullOrEmpty(entity.Id))
                entity.Id = Guid.NewGuid().ToString();

            // CreatedAt and UpdatedAt start equal, and any values the caller set are overwritten.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            entity.CreatedAt = now;
            entity.UpdatedAt = now;

            using var conn = _dbFactory.CreateConnection();
            await conn.ExecuteAsync(@"
            INSERT INTO ImportTemplates (
                Id, Name, Mode, EntityType, MappingsJson, CreatedAt, UpdatedAt
            ) VALUES (
                @Id, @Name, @Mode, @EntityType, @MappingsJson, @CreatedAt, @UpdatedAt
            )", entity);

            return entity;
        }

        /// <summary>
        /// Returns false when no row has the entity's Id, yet entity.UpdatedAt has already been
        /// changed by then. CreatedAt is never rewritten.
        /// </summary>
        public async Task<bool> UpdateAsync(ImportTemplate entity, CancellationToken ct = default)
        {
            entity.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            using var conn = _dbFactory.CreateConnection();
            var rows = await conn.ExecuteAsync(@"
            UPDATE ImportTemplates SET
                Name         = @Name,
                Mode         = @Mode,
                EntityType   = @EntityType,
                MappingsJson = @MappingsJson,
                UpdatedAt    = @UpdatedAt
            WHERE Id = @Id", entity);
            return rows > 0;
        }

        public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // True only when a row was removed; an unknown id gives false.
            return await conn.ExecuteAsync(@"DELETE FROM ImportTemplates WHERE Id = @Id", new { Id = id }) > 0;
        }
    }
}

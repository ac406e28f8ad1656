/*
 * Stores export templates in the ExportTemplates table via Dapper, opening a new connection from
 * DatabaseFactory for each call. Timestamps are Unix seconds set inside these methods rather than
 * by the caller, and deletion removes rows outright.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class ExportTemplateRepository : IExportTemplateRepository
{
    private readonly DatabaseFactory _dbFactory;

    public ExportTemplateRepository(DatabaseFactory dbFactory) =>
        _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));

    /// <summary>
    /// Templates come back sorted by Name.
    /// </summary>
    public async Task<IEnumerable<ExportTemplate>> GetAllAsync(CancellationToken ct = default)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryAsync<ExportTemplate>(
            @"
            SELECT Id, Name, DefinitionJson, CreatedAt, UpdatedAt
            FROM ExportTemplates
            ORDER BY Name ASC");
    }

    /// <summary>
    /// Returns null when no template has this Id.
    /// </summary>
    public async Task<ExportTemplate?> GetByIdAsync(string id, CancellationToken ct = default)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.QueryFirstOrDefaultAsync<ExportTemplate>(
            @"
            SELECT Id, Name, DefinitionJson, CreatedAt, UpdatedAt
            FROM ExportTemplates
            WHERE Id = @Id",
            new { Id = id });
    }

    /// <summary>
    /// Mutates and returns the instance it was given: a null or empty Id gets a new GUID string,
    /// and CreatedAt and UpdatedAt both receive the same Unix-seconds value.
    /// </summary>
    public async Task<ExportTemplate> InsertAsync(ExportTemplate entity, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(entity.Id))
            entity.Id = Guid.NewGuid().ToString();

        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        entity.CreatedAt = now;
        entity.UpdatedAt = now;

        using var conn = _dbFactory.CreateConnection();
        await conn.ExecuteAsync(
            @"
            INSERT INTO ExportTemplates (
                Id, Name, DefinitionJson, CreatedAt, UpdatedAt
            ) VALUES (
                @Id, @Name, @DefinitionJson, @CreatedAt, @UpdatedAt
            )",
            entity);

        return entity;
    }

    /// <summary>
    /// UpdatedAt on the caller's object is refreshed before the write, even if no row matches, and
    /// CreatedAt is never changed. True means a row with this Id was found.
    /// </summary>
    public async Task<bool> UpdateAsync(ExportTemplate entity, CancellationToken ct = default)
    {
        entity.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(
            @"
            UPDATE ExportTemplates SET
                Name           = @Name,
                DefinitionJson = @DefinitionJson,
                UpdatedAt      = @UpdatedAt
            WHERE Id = @Id",
            entity) > 0;
    }

    /// <summary>
    /// Hard delete; returns false when no template had this Id.
    /// </summary>
    public async Task<bool> DeleteAsync(string id, CancellationToken ct = default)
    {
        using var conn = _dbFactory.CreateConnection();
        return await conn.ExecuteAsync(
            "DELETE FROM ExportTemplates WHERE Id = @Id",
            new { Id = id }) > 0;
    }
}

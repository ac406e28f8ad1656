/*
 * Declares asynchronous CRUD for ImportTemplate records and a filtered listing by mode;
 * GetByIdAsync may return null.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public interface IImportTemplateRepository
{
    Task<IEnumerable<ImportTemplate>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// mode is required while entityType may be null.
    /// </summary>
    Task<IEnumerable<ImportTemplate>> GetByModeAsync(string mode, string? entityType = null, CancellationToken ct = default);
    Task<ImportTemplate?> GetByIdAsync(string id, CancellationToken ct = default);
    Task<ImportTemplate> InsertAsync(ImportTemplate entity, CancellationToken ct = default);
    Task<bool> UpdateAsync(ImportTemplate entity, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}

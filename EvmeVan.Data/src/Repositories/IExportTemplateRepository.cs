/*
 * Declares asynchronous CRUD for ExportTemplate records; GetByIdAsync may return null, InsertAsync
 * returns the stored entity, and update and delete report success as a bool.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public interface IExportTemplateRepository
{
    Task<IEnumerable<ExportTemplate>> GetAllAsync(CancellationToken ct = default);
    Task<ExportTemplate?> GetByIdAsync(string id, CancellationToken ct = default);
    Task<ExportTemplate> InsertAsync(ExportTemplate entity, CancellationToken ct = default);
    Task<bool> UpdateAsync(ExportTemplate entity, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}

/*
 * Declares asynchronous CRUD for ExternalConnector records, plus a lookup by event code.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public interface IExternalConnectorRepository
{
    Task<IEnumerable<ExternalConnector>> GetAllAsync(CancellationToken ct = default);
    Task<ExternalConnector?> GetByIdAsync(string id, CancellationToken ct = default);
    Task<IEnumerable<ExternalConnector>> GetByEventCodeAsync(string eventCode, CancellationToken ct = default);
    /// <summary>
    /// CreateAsync and UpdateAsync return an ExternalConnector instead of a flag, so callers read
    /// the stored state from that result.
    /// </summary>
    Task<ExternalConnector> CreateAsync(ExternalConnector entity, CancellationToken ct = default);
    Task<ExternalConnector> UpdateAsync(ExternalConnector entity, CancellationToken ct = default);
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);
}

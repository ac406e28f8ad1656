/*
 * Declares storage for ImportQueueItem records scoped by connector id and event code: listing
 * pending items, changing status one at a time or in bulk with an optional reviewer, marking items
 * imported, and counting pending rows.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public interface IImportQueueRepository
{
    Task<IEnumerable<ImportQueueItem>> GetPendingAsync(string connectorId, string eventCode, string? entityType = null, CancellationToken ct = default);
    Task<ImportQueueItem?> GetByIdAsync(string id, CancellationToken ct = default);
    Task<IEnumerable<ImportQueueItem>> GetByConnectorAndEventAsync(string connectorId, string eventCode, CancellationToken ct = default);
    Task<ImportQueueItem> CreateAsync(ImportQueueItem entity, CancellationToken ct = default);
    Task<bool> UpdateStatusAsync(string id, string status, string? reviewedBy = null, CancellationToken ct = default);
    /// <summary>
    /// Returns an int rather than the bool of UpdateStatusAsync.
    /// </summary>
    Task<int> UpdateStatusBulkAsync(IEnumerable<string> ids, string status, string? reviewedBy = null, CancellationToken ct = default);
    Task<bool> MarkImportedAsync(string id, CancellationToken ct = default);
    Task<int> GetPendingCountAsync(string connectorId, string eventCode, CancellationToken ct = default);
}

/*
 * Contract for reviewing queued import changes per connector and event. It lists pending changes,
 * accepts or ignores them singly or in bulk with an optional reviewer, applies accepted ones, and
 * counts pending ones.
 */
using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services;

public interface IImportQueueService
{
    /// <summary>
    /// entityType narrows the listing and defaults to null.
    /// </summary>
    Task<IEnumerable<ImportChangeDto>> GetPendingAsync(string connectorId, string eventCode, string? entityType = null, CancellationToken ct = default);

    Task<bool> AcceptAsync(string importQueueId, string? reviewedBy = null, CancellationToken ct = default);

    Task<bool> IgnoreAsync(string importQueueId, string? reviewedBy = null, CancellationToken ct = default);

    /// <summary>
    /// Bulk variants return an int rather than a bool.
    /// </summary>
    Task<int> AcceptBulkAsync(IEnumerable<string> importQueueIds, string? reviewedBy = null, CancellationToken ct = default);

    Task<int> IgnoreBulkAsync(IEnumerable<string> importQueueIds, string? reviewedBy = null, CancellationToken ct = default);

    Task<int> ApplyAcceptedAsync(string connectorId, string eventCode, CancellationToken ct = default);

    Task<int> GetPendingCountAsync(string connectorId, string eventCode, CancellationToken ct = default);
}

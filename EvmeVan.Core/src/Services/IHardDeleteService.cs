/*
 * Contract for permanent deletion. Callers browse candidates of one EntityType using title and
 * event-code filters and include flags for active and deleted items. A batch of ids is then
 * deleted, which needs a PurgeConfirmation, takes an optional progress callback and returns a
 * count.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

public interface IHardDeleteService
{
    Task<IReadOnlyList<HardDeleteCandidate>> BrowseAsync(
        EntityType entityType,
        string titleFilter,
        string eventCodeFilter,
        bool includeActive,
        bool includeDeleted,
        CancellationToken ct = default);

    Task<int> HardDeleteBatchAsync(
        EntityType entityType,
        IEnumerable<string> ids,
        PurgeConfirmation confirmation,
        Func<string, Task>? onProgress = null,
        CancellationToken ct = default);
}

/*
 * Contract for pruning old blob versions, with defaults retentionDays 30, minVersionsKept 3 and
 * dryRun false.
 */
namespace EvmeVan.Core.Services;

public interface IBlobCleanupService
{
    Task<BlobCleanupResult> CleanupOldVersionsAsync(
        int retentionDays = 30,
        int minVersionsKept = 3,
        bool dryRun = false,
        CancellationToken cancellationToken = default);
}

/*
 * Runs orphan cleanup with a required dryRun flag and optional string progress.
 */
namespace EvmeVan.Core.Services;

public interface IOrphanCleanupService
{
    Task<OrphanCleanupResult> CleanupAsync(bool dryRun, Func<string, Task>? onProgress = null, CancellationToken ct = default);
}

/*
 * Declares storage and resolution for sync conflicts, each addressed by id or by the pair of an
 * entity id and an entity type. Conflicts are created, then queried by status, strategy, priority,
 * batch or computer pair. They are closed by one of the Resolve methods or by MarkFailedAsync, and
 * counts, statistics and age-based cleanup work over the whole set.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for sync conflict operations.
/// </summary>
public interface ISyncConflictRepository
{
    Task<SyncConflict?> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The entity id comes before the entity type here and in HasConflictAsync and
    /// GetLatestByEntityAsync; both are strings, so a swapped pair still compiles.
    /// </summary>
    Task<IEnumerable<SyncConflict>> GetByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetUnresolvedAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetResolvedAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetByStatusAsync(string status, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetByResolutionStrategyAsync(string strategy, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a lower bound on priority rather than an exact value.
    /// </summary>
    Task<IEnumerable<SyncConflict>> GetByPriorityAsync(int minPriority, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetBySyncBatchIdAsync(string syncBatchId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The source computer comes first and the local computer second; both are strings, so swapping
    /// them compiles but asks for the other direction.
    /// </summary>
    Task<IEnumerable<SyncConflict>> GetBetweenComputersAsync(string sourceComputerName, string localComputerName, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetAutoResolvableAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetFailedResolutionsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncConflict>> GetByEntityTypeAsync(string entityType, CancellationToken cancellationToken = default);
    Task<SyncConflict> CreateAsync(SyncConflict conflict, CancellationToken cancellationToken = default);
    Task<SyncConflict> UpdateAsync(SyncConflict conflict, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The three strategy methods take only the conflict id, so each must work from what the stored
    /// conflict already holds; only ResolveManualAsync takes a chosen value and who chose it.
    /// </summary>
    Task ResolveLastWriteWinsAsync(string id, CancellationToken cancellationToken = default);
    Task ResolveSourceWinsAsync(string id, CancellationToken cancellationToken = default);
    Task ResolveLocalWinsAsync(string id, CancellationToken cancellationToken = default);
    Task ResolveManualAsync(string id, string customValue, string resolvedBy, CancellationToken cancellationToken = default);
    Task MarkFailedAsync(string id, string errorMessage, CancellationToken cancellationToken = default);
    Task<int> GetUnresolvedCountAsync(CancellationToken cancellationToken = default);
    Task<Dictionary<string, int>> GetStatisticsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Age is given in days, with a default of 30, while the sync log cleanup defaults to 90.
    /// </summary>
    Task CleanupOldConflictsAsync(int olderThanDays = 30, CancellationToken cancellationToken = default);
    Task<bool> HasConflictAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task<SyncConflict?> GetLatestByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
}

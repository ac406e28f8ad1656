/*
 * Declares access to sync log records, looked up by id, batch, entity, operation, status, source
 * computer, entity type or time. CreateBatchAsync starts a record from an operation, a source
 * computer and a direction, and it returns a string. MarkCompletedAsync and MarkFailedAsync close
 * a record by id: the first takes processed, succeeded and failed counts, and the second takes an
 * error and an optional stack trace.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for sync log data operations.
/// </summary>
public interface ISyncLogRepository
{
    Task<SyncLog?> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The list reads cap their results by default: 1000 here, 100 for the filtered reads and 50
    /// for GetRecentAsync.
    /// </summary>
    Task<IEnumerable<SyncLog>> GetAllAsync(int limit = 1000, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetByBatchIdAsync(string batchId, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetByEntityAsync(string entityId, string entityType, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetByOperationAsync(string operation, int limit = 100, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetByStatusAsync(string status, int limit = 100, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetBySourceComputerAsync(string sourceComputerName, int limit = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both bounds are Unix UTC values with the start before the end; GetStatisticsAsync takes the
    /// same kind of bounds but lets either one be null.
    /// </summary>
    Task<IEnumerable<SyncLog>> GetByDateRangeAsync(long startUnixUTC, long endUnixUTC, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetFailedSyncsAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetRecentAsync(int limit = 50, CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetActiveAsync(CancellationToken cancellationToken = default);
    Task<SyncLog> CreateAsync(SyncLog syncLog, CancellationToken cancellationToken = default);
    Task<SyncLog> UpdateAsync(SyncLog syncLog, CancellationToken cancellationToken = default);
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    Task<string> CreateBatchAsync(string operation, string sourceComputerName, string direction, CancellationToken cancellationToken = default);
    Task MarkCompletedAsync(string id, int entitiesProcessed, int entitiesSucceeded, int entitiesFailed, CancellationToken cancellationToken = default);
    Task MarkFailedAsync(string id, string errorMessage, string? stackTrace = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Values are typed as object, so callers must cast each one to the type they expect.
    /// </summary>
    Task<Dictionary<string, object>> GetStatisticsAsync(long? startUnixUTC = null, long? endUnixUTC = null, CancellationToken cancellationToken = default);
    Task CleanupOldLogsAsync(int olderThanDays = 90, CancellationToken cancellationToken = default);
    Task<int> GetCountAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<SyncLog>> GetByEntityTypeAsync(string entityType, int limit = 100, CancellationToken cancellationToken = default);
    /// <summary>
    /// The source computer comes first and the local computer second, as in the conflict
    /// repository; GetLastSuccessfulPushAsync takes the same pair in the same order.
    /// </summary>
    Task<SyncLog?> GetLastSuccessfulSyncAsync(string sourceComputerName, string localComputerName, CancellationToken cancellationToken = default);
    Task<SyncLog?> GetLastSuccessfulPushAsync(string sourceComputerName, string localComputerName, CancellationToken cancellationToken = default);
}

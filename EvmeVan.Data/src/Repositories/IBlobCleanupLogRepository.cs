/*
 * Declares asynchronous storage access for BlobCleanupLog records: lookups by id, by UTC date
 * range or most recent, a limited listing, and insertion; no update or delete is declared.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public interface IBlobCleanupLogRepository
{
    Task<BlobCleanupLog?> GetByIdAsync(string id, CancellationToken cancellationToken = default);
    Task<List<BlobCleanupLog>> GetAllAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task<List<BlobCleanupLog>> GetByDateRangeAsync(DateTime startDateUtc, DateTime endDateUtc, CancellationToken cancellationToken = default);
    Task<BlobCleanupLog?> GetMostRecentAsync(CancellationToken cancellationToken = default);
    Task CreateAsync(BlobCleanupLog entity, CancellationToken cancellationToken = default);
}

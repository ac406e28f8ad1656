/*
 * Declares append-and-query storage for EntityChange records: insert, lookups by entity, type,
 * server code or time window, counts, and purging old entries, all without cancellation tokens.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for tracking entity changes
    /// </summary>
    public interface IEntityChangeRepository
    {
        Task<EntityChange?> GetByIdAsync(string id);
        Task<IEnumerable<EntityChange>> GetByEntityIdAsync(string entityId);
        Task<IEnumerable<EntityChange>> GetByEntityTypeAsync(string entityType);
        Task<IEnumerable<EntityChange>> GetByServerCodeAsync(string serverCode);
        Task<IEnumerable<EntityChange>> GetSyncOriginatedAsync();
        Task<IEnumerable<EntityChange>> GetRecentAsync(int limit = 100);
        /// <summary>
        /// Takes UTC Unix timestamps, the same kind of value DeleteOldEntriesAsync uses as its
        /// cutoff.
        /// </summary>
        Task<IEnumerable<EntityChange>> GetByDateRangeAsync(long fromUnixUtc, long toUnixUtc);
        Task<string> InsertAsync(EntityChange entityChange);
        Task<int> DeleteOldEntriesAsync(long beforeUnixUtc);
        Task<int> GetCountByEntityIdAsync(string entityId);
    }
}

using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for ItemVersion operations
    /// </summary>
    public interface IItemVersionRepository
    {
        /// <summary>
        /// Create a new ItemVersion
        /// </summary>
        Task<ItemVersion> CreateAsync(ItemVersion version);

        /// <summary>
        /// Get an ItemVersion by ID
        /// </summary>
        Task<ItemVersion?> GetByIdAsync(string id);

        /// <summary>
        /// Get all versions for a specific item
        /// </summary>
        Task<IEnumerable<ItemVersion>> GetByItemIdAsync(string itemId, bool includeDeleted = false);

        /// <summary>
        /// Get a specific version by item ID and version number
        /// </summary>
        Task<ItemVersion?> GetByItemIdAndVersionNumberAsync(string itemId, int versionNumber);

        /// <summary>
        /// Get the current version for an item
        /// </summary>
        Task<ItemVersion?> GetCurrentVersionAsync(string itemId);

        /// <summary>
        /// Get all current versions for an event
        /// </summary>
        Task<IEnumerable<ItemVersion>> GetCurrentVersionsByEventCodeAsync(string eventCode);

        /// <summary>
        /// Get the latest version number for an item
        /// </summary>
        Task<int> GetLatestVersionNumberAsync(string itemId);

        /// <summary>
        /// Update an existing ItemVersion
        /// </summary>
        Task<bool> UpdateAsync(ItemVersion version);

        /// <summary>
        /// Set the current version for an item (used when reverting to old versions)
        /// </summary>
        Task<bool> SetCurrentVersionAsync(string itemId, string versionId);

        /// <summary>
        /// Soft delete an ItemVersion by setting IsDeleted = true
        /// </summary>
        Task<bool> SoftDeleteAsync(string id);

        /// <summary>
        /// Hard delete an ItemVersion (permanently remove from database)
        /// </summary>
        Task<bool> HardDeleteAsync(string id);

        /// <summary>
        /// Get the count of versions for an item, optionally including deleted versions
        /// </summary>
        Task<int> GetVersionCountAsync(string itemId, bool includeDeleted = false);

        /// <summary>
        /// Get all versions uploaded by a specific user
        /// </summary>
        Task<IEnumerable<ItemVersion>> GetByUploaderAsync(string uploadedBy, int limit = 100);

        /// <summary>
        /// Get versions uploaded within a date range
        /// </summary>
        Task<IEnumerable<ItemVersion>> GetByDateRangeAsync(long startTimestamp, long endTimestamp, bool includeDeleted = false);

        /// <summary>
        /// Permanently delete all versions for a specific item (hard delete)
        /// </summary>
        /// <param name="itemId">ID of the item whose versions should be deleted</param>
        /// <returns>The number of versions deleted</returns>
        Task<int> DeleteAllVersionsForItemAsync(string itemId);
    }
}

using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for Item entity performing CRUD operations and queries
    /// for managing content items within events.
    /// </summary>
    public interface IItemRepository
    {
        /// <summary>
        /// Get an Item by its unique ID.
        /// </summary>
        /// <param name="id">The Item ID</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="includeDeleted">If true, includes soft-deleted items (for sync queries)</param>
        Task<Item?> GetByIdAsync(string id, CancellationToken cancellationToken = default, bool includeDeleted = false);

        /// <summary>
        /// Get all Items for a specific event.
        /// </summary>
        /// <param name="eventCode">The event code to filter by</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="includeDeleted">If true, includes soft-deleted items (for sync queries)</param>
        Task<IEnumerable<Item>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default, bool includeDeleted = false);

        /// <summary>
        /// Get all Items for a specific event and entity type (ItemType).
        /// </summary>
        Task<IEnumerable<Item>> GetByEventCodeAndEntityTypeAsync(string eventCode, int entityType);

        /// <summary>
        /// Get all child Items for a specific parent item.
        /// </summary>
        Task<IEnumerable<Item>> GetByParentIdAsync(string parentId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get an Item by event code and internal code.
        /// </summary>
        Task<Item?> GetByEventCodeAndInternalCodeAsync(string eventCode, int internalCode);

        /// <summary>
        /// Get all Items in a specific room.
        /// </summary>
        /// <param name="roomId">The room ID to filter by</param>
        /// <param name="includeDeleted">If true, includes soft-deleted items (for sync queries)</param>
        Task<IEnumerable<Item>> GetByRoomIdAsync(string roomId, bool includeDeleted = false);

        /// <summary>
        /// Get all Items in a specific session.
        /// </summary>
        /// <param name="sessionId">The session ID to filter by</param>
        /// <param name="includeDeleted">If true, includes soft-deleted items (for sync queries)</param>
        Task<IEnumerable<Item>> GetBySessionIdAsync(string sessionId, bool includeDeleted = false);

        /// <summary>
        /// Get all Items for an event within a scheduled date range.
        /// </summary>
        Task<IEnumerable<Item>> GetByDateRangeAsync(string eventCode, long startDateUnix, long endDateUnix);

        /// <summary>
        /// Insert a new Item.
        /// </summary>
        Task<string> InsertAsync(Item item);

        /// <summary>
        /// Update an existing Item.
        /// </summary>
        Task<Item?> UpdateAsync(Item item, CancellationToken cancellationToken = default);

        /// <summary>
        /// Soft delete an Item by setting IsDeleted = true and DeletedAtUnixUTC to current UTC time.
        /// Returns true if the operation was successful.
        /// </summary>
        Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Permanently delete an Item record.
        /// </summary>
        Task<bool> HardDeleteAsync(string id);

        /// <summary>
        /// Check if an Item exists by ID.
        /// </summary>
        Task<bool> ExistsAsync(string id);

        /// <summary>
        /// Get count of Items for an event.
        /// </summary>
        Task<int> GetCountByEventCodeAsync(string eventCode);

        /// <summary>
        /// Search Items by title for an event.
        /// </summary>
        Task<IEnumerable<Item>> SearchByTitleAsync(string eventCode, string searchTerm);

        /// <summary>
        /// GetAll items (non-deleted) across all events.
        /// </summary>
        Task<IEnumerable<Item>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// GetByEntityType - entity type = (ItemType)
        /// Applies to all items regardless of event code.
        /// </summary>
        Task<IEnumerable<Item>> GetByEntityTypeAsync(int entityType, bool includeDeleted = false, CancellationToken cancellationToken = default);

        /// <summary>
        /// Count all items of a given entity type (all events, non-deleted).
        /// </summary>
        Task<int> GetCountByEntityTypeAsync(int entityType, CancellationToken cancellationToken = default);

        /// <summary>
        /// Active count of items of a given entity type.
        /// </summary>
        Task<int> GetActiveCountByEntityTypeAsync(int entityType, CancellationToken cancellationToken = default);

        /// <summary>
        /// Count of items of a given entity type scoped to a scheduled-date range and optional event.
        /// </summary>
        Task<int> GetCountByEntityTypeAndDateRangeAsync(int entityType, long startUnix, long endUnix, string? eventCode = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the highest InternalCode for a given event and ItemType.
        /// Returns 0 if no items are found.
        /// </summary>
        Task<int> GetMaxInternalCodeAsync(string eventCode, int entityType, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new Item.
        /// </summary>
        Task<Item?> CreateAsync(Item item, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get the maximum InternalCode across all items.
        /// </summary>
        Task<int> GetMaxInternalCodeAsync(CancellationToken cancellationToken = default);
    }
}

using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for ItemParticipant entity providing CRUD operations and queries
    /// for managing relationships between items and participants.
    /// </summary>
    public interface IItemParticipantRepository
    {
        /// <summary>
        /// Get an ItemParticipant by its unique ID.
        /// Only returns non-deleted records.
        /// </summary>
        Task<ItemParticipant?> GetByIdAsync(string id);

        /// <summary>
        /// Get an ItemParticipant by its unique ID, including deleted records.
        /// </summary>
        Task<ItemParticipant?> GetByIdIncludingDeletedAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all ItemParticipants for a specific event.
        /// Only returns non-deleted records.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByEventCodeAsync(string eventCode);

        /// <summary>
        /// Get all ItemParticipants for a specific item.
        /// Only returns non-deleted records.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByItemIdAsync(string itemId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all ItemParticipants for a specific item, including deleted records.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByItemIdIncludingDeletedAsync(string itemId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all ItemParticipants for a specific participant, including deleted records.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByParticipantIdIncludingDeletedAsync(string participantId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all ItemParticipants for a specific participant.
        /// Only returns non-deleted records.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByParticipantIdAsync(string participantId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all ItemParticipants for an item with a specific role.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByItemIdAndRoleAsync(string itemId, int itemParticipantType);

        /// <summary>
        /// Get all ItemParticipants for a participant with a specific role.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByParticipantIdAndRoleAsync(string participantId, int itemParticipantType);

        /// <summary>
        /// Get a specific ItemParticipant by ItemId, ParticipantId and role.
        /// </summary>
        Task<ItemParticipant?> GetByItemParticipantAndRoleAsync(string itemId, string participantId, int itemParticipantType);

        /// <summary>
        /// Get all ItemParticipants for an event with a specific role.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetByEventCodeAndRoleAsync(string eventCode, int itemParticipantType);

        /// <summary>
        /// Insert a new ItemParticipant.
        /// </summary>
        Task<string> InsertAsync(ItemParticipant itemParticipant);

        /// <summary>
        /// Create a new ItemParticipant.
        /// </summary>
        Task<ItemParticipant?> CreateAsync(ItemParticipant itemParticipant, CancellationToken cancellationToken = default);

        /// <summary>
        /// Update an existing ItemParticipant.
        /// </summary>
        Task<bool> UpdateAsync(ItemParticipant itemParticipant);

        /// <summary>
        /// Update an existing ItemParticipant.
        /// </summary>
        Task<ItemParticipant?> UpdateAsync(ItemParticipant itemParticipant, CancellationToken cancellationToken = default);

        /// <summary>
        /// Soft delete an ItemParticipant by setting IsDeleted = true and DeletedAtUnixUTC to current UTC time.
        /// Returns true if the operation was successful.
        /// </summary>
        Task<bool> DeleteAsync(string id);

        /// <summary>
        /// Soft delete an ItemParticipant by setting IsDeleted = true and DeletedAtUnixUTC to current UTC time.
        /// Returns true if the operation was successful.
        /// </summary>
        Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);

        /// <summary>
        /// Permanently delete an ItemParticipant record.
        /// </summary>
        Task<bool> HardDeleteAsync(string id);

        /// <summary>
        /// Soft delete all ItemParticipants for a specific item.
        /// </summary>
        Task<int> DeleteByItemIdAsync(string itemId);

        /// <summary>
        /// Permanently delete all ItemParticipants for a specific item.
        /// </summary>
        Task<int> HardDeleteByItemIdAsync(string itemId);

        /// <summary>
        /// Permanently delete all ItemParticipants for a specific participant.
        /// </summary>
        Task<int> HardDeleteByParticipantIdAsync(string participantId);

        /// <summary>
        /// Permanently delete all item-participant relations for an event.
        /// </summary>
        Task<int> HardDeleteByEventCodeAsync(string eventCode);

        /// <summary>
        /// Soft delete all ItemParticipants for a specific participant.
        /// </summary>
        Task<int> DeleteByParticipantIdAsync(string participantId);

        /// <summary>
        /// Undelete (restore) all ItemParticipants for a specific item by setting IsDeleted = false and DeletedAtUnixUTC to null.
        /// </summary>
        Task<int> UndeleteByItemIdAsync(string itemId);

        /// <summary>
        /// Undelete (restore) all ItemParticipants for a specific participant by setting IsDeleted = false and DeletedAtUnixUTC to null.
        /// </summary>
        Task<int> UndeleteByParticipantIdAsync(string participantId);

        /// <summary>
        /// Check if an ItemParticipant relation exists for a given item and participant.
        /// </summary>
        Task<bool> ExistsAsync(string itemId, string participantId);

        /// <summary>
        /// Get count of ItemParticipants for a specific item.
        /// </summary>
        Task<int> GetParticipantCountForItemAsync(string itemId);

        /// <summary>
        /// Get count of ItemParticipants for a specific participant.
        /// </summary>
        Task<int> GetItemCountForParticipantAsync(string participantId);

        /// <summary>
        /// Get all ItemParticipants (including deleted) since a specific timestamp.
        /// </summary>
        Task<IEnumerable<ItemParticipant>> GetAllIncludingDeletedSinceAsync(long? sinceTimestamp, IEnumerable<string> eventCodes, CancellationToken cancellationToken = default);

        /// <summary>
        /// Resolves multiple participant IDs to their event codes in a single query.
        /// Returns distinct event codes where ItemParticipants exist for the given participant IDs.
        /// </summary>
        Task<IDictionary<string, IEnumerable<string>>> GetEventCodesByParticipantIdsAsync(IEnumerable<string> participantIds, CancellationToken cancellationToken = default);
    }
}

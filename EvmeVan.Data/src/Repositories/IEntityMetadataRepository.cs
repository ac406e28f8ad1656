using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for EntityMetadata operations
    /// </summary>
    public interface IEntityMetadataRepository
    {
        /// <summary>
        /// Get an EntityMetadata by ID
        /// </summary>
        Task<EntityMetadata?> GetByIdAsync(string id);

        /// <summary>
        /// Get all EntityMetadata for a specific event
        /// </summary>
        Task<IEnumerable<EntityMetadata>> GetByEventCodeAsync(string eventCode);

        /// <summary>
        /// Get all EntityMetadata for a specific parent entity ID
        /// </summary>
        Task<IEnumerable<EntityMetadata>> GetByParentEntityIdAsync(string parentEntityId);

        /// <summary>
        /// Get all EntityMetadata for a parent entity ID and specific EntityMetadataType
        /// </summary>
        Task<IEnumerable<EntityMetadata>> GetByParentEntityIdAndTypeAsync(string parentEntityId, int entityMetadataType);

        /// <summary>
        /// Get all EntityMetadata for an event and specific EntityMetadataType
        /// </summary>
        Task<IEnumerable<EntityMetadata>> GetByEventCodeAndTypeAsync(string eventCode, int entityMetadataType);

        /// <summary>
        /// Insert a new EntityMetadata
        /// </summary>
        Task<string> InsertAsync(EntityMetadata entityMetadata);

        /// <summary>
        /// Update an existing EntityMetadata
        /// </summary>
        Task<bool> UpdateAsync(EntityMetadata entityMetadata);

        /// <summary>
        /// Soft delete an EntityMetadata by setting IsDeleted = true
        /// </summary>
        Task<bool> DeleteAsync(string id);

        /// <summary>
        /// Permanently delete an EntityMetadata
        /// </summary>
        Task<bool> HardDeleteAsync(string id);

        /// <summary>
        /// Soft delete all EntityMetadata for a parent entity
        /// </summary>
        Task<int> DeleteByParentEntityIdAsync(string parentEntityId);

        /// <summary>
        /// Permanently delete all EntityMetadata for a parent entity
        /// </summary>
        Task<int> HardDeleteByParentEntityIdAsync(string parentEntityId);

        /// <summary>
        /// Get count of EntityMetadata for a parent entity ID
        /// </summary>
        Task<int> GetCountByParentEntityIdAsync(string parentEntityId);

        /// <summary>
        /// Compute the next InternalCode for metadata rows sharing
        /// <paramref name="eventId"/>, <paramref name="eventCode"/>, <paramref name="serverCode"/>
        /// and <paramref name="entityPrefix"/>.
        /// </summary>
        Task<int> NextInternalCodeStrAsync(
            string eventId,
            string eventCode,
            string serverCode,
            string entityPrefix,
            CancellationToken cancellationToken = default);
    }
}

/*
 * Contract for converting entities to SyncEntityPackage objects and applying packages back, singly
 * or in batches. It also computes an entity's hash string and byte-size figure, and validates a
 * package.
 */
namespace EvmeVan.Core.Services;

public interface IEntitySerializationService
{
    Task<SyncEntityPackage> SerializeEntityAsync(
        string entityId,
        string entityType,
        CancellationToken cancellationToken = default);

    Task<bool> DeserializeAndApplyEntityAsync(
        SyncEntityPackage package,
        CancellationToken cancellationToken = default);

    Task<IEnumerable<SyncEntityPackage>> SerializeEntitiesAsync(
        IEnumerable<(string entityId, string entityType)> entities,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Batch apply reports outcomes as tuples of entity id, success flag and optional error text,
    /// instead of a single bool.
    /// </summary>
    Task<IEnumerable<(string entityId, bool success, string? error)>> DeserializeAndApplyEntitiesAsync(
        IEnumerable<SyncEntityPackage> packages,
        CancellationToken cancellationToken = default);

    Task<string> ComputeEntityHashAsync(
        string entityId,
        string entityType,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validation takes no cancellation token and returns a validity flag with an optional error
    /// message.
    /// </summary>
    Task<(bool isValid, string? errorMessage)> ValidateEntityPackageAsync(
        SyncEntityPackage package);

    Task<long> GetEntitySizeAsync(
        string entityId,
        string entityType,
        CancellationToken cancellationToken = default);
}

/*
 * Reports an entity's cloud sync status as None, Pending or Pushed, for one id or as a dictionary
 * for a batch.
 */
namespace EvmeVan.Core.Services;

public enum EntityCloudSyncStatus { None, Pending, Pushed }

public interface IEntitySyncStatusService
{
    Task<EntityCloudSyncStatus> GetStatusAsync(string entityId, CancellationToken ct = default);
    Task<Dictionary<string, EntityCloudSyncStatus>> GetStatusBatchAsync(IEnumerable<string> entityIds, CancellationToken ct = default);
}

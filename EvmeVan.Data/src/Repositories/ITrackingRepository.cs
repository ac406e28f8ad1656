using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for Tracking data access operations
/// </summary>
public interface ITrackingRepository
{
    /// <summary>
    /// Get a single tracking entry by scan code
    /// </summary>
    Task<Tracking?> GetByIdAsync(string id);
    
    /// <summary>
    /// Check if a tracking entry exists
    /// </summary>
    Task<bool> ExistsAsync(string id);
    
    /// <summary>
    /// Get all tracking entries for a specific event
    /// </summary>
    Task<IEnumerable<Tracking>> GetByEventCodeAsync(string eventCode);
    
    /// <summary>
    /// Get all tracking entries for a specific parent entity (person, room, etc.)
    /// </summary>
    Task<IEnumerable<Tracking>> GetByParentEntityIdAsync(string parentEntityId);
    
    /// <summary>
    /// Get tracking entries by event code and tracking type
    /// </summary>
    Task<IEnumerable<Tracking>> GetByEventCodeAndTrackingTypeAsync(string eventCode, int trackingType);
    
    /// <summary>
    /// Get tracking entries within a date range (Unix timestamps)
    /// </summary>
    Task<IEnumerable<Tracking>> GetByDateRangeAsync(string eventCode, long startDateUnix, long endDateUnix);
    
    /// <summary>
    /// Get tracking entries created by a specific operator/device
    /// </summary>
    Task<IEnumerable<Tracking>> GetByCreatedByAsync(string eventCode, string createdBy);
    
    /// <summary>
    /// Get latest tracking entries for an event (e.g., recent check-ins)
    /// </summary>
    Task<IEnumerable<Tracking>> GetRecentAsync(string eventCode, int limit = 100);
    
    /// <summary>
    /// Insert a new tracking entry (scan record)
    /// </summary>
    Task<string> InsertAsync(Tracking tracking);

    /// <summary>
    /// Insert multiple tracking entries in a single transaction (batch sync).
    /// Skips entries that already exist (INSERT OR IGNORE).
    /// </summary>
    /// <returns>Number of entries actually inserted (excluding skipped duplicates)</returns>
    Task<int> InsertBatchAsync(IEnumerable<Tracking> trackings);

    /// <summary>
    /// Delete tracking entries older than a specific date
    /// </summary>
    Task<int> DeleteOldEntriesAsync(long beforeDateUnix);
    
    /// <summary>
    /// Delete all tracking entries for a specific parent entity
    /// </summary>
    Task<int> DeleteByParentEntityIdAsync(string parentEntityId);
    
    /// <summary>
    /// Get count of tracking entries for an event
    /// </summary>
    Task<int> GetCountByEventCodeAsync(string eventCode);
    
    /// <summary>
    /// Get count of tracking entries for a parent entity
    /// </summary>
    Task<int> GetCountByParentEntityIdAsync(string parentEntityId);
    
    /// <summary>
    /// Get all recent tracking entries across all events (for admin dashboard)
    /// </summary>
    Task<IEnumerable<Tracking>> GetRecentAllAsync(int limit = 100);

    /// <summary>
    /// Get tracking (scan) entries changed after a given HLC timestamp,
    /// filtered by the caller's accessible event codes.
    /// </summary>
    Task<IEnumerable<Tracking>> GetChangesAfterAsync(
        long since, IEnumerable<string> eventCodes, string? excludeSource = null,
        CancellationToken ct = default);

    /// <summary>
    /// Get tracking entries changed locally for a specific entity.
    /// </summary>
    Task<IEnumerable<Tracking>> GetLocalChangesForEntityAsync(
        string entityId, string localServerCode, long since, CancellationToken ct = default);
}

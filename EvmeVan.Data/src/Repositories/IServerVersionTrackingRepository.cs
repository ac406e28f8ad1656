using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for server version tracking
/// </summary>
public interface IServerVersionTrackingRepository
{
    // ==================== Server Tracking Operations ====================
    
    /// <summary>
    /// Get server tracking info by server code
    /// </summary>
    Task<ServerVersionTracking?> GetByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all server tracking statuses
    /// </summary>
    Task<List<ServerVersionTracking>> GetAllAsync(bool includeOffline = true, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get servers by update channel
    /// </summary>
    Task<List<ServerVersionTracking>> GetByChannelAsync(string channel, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get online servers (last heartbeat within threshold)
    /// </summary>
    Task<List<ServerVersionTracking>> GetOnlineServersAsync(int offlineThresholdMinutes = 10, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get servers running a specific version
    /// </summary>
    Task<List<ServerVersionTracking>> GetByVersionAsync(string version, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Insert or update server tracking
    /// </summary>
    Task UpsertAsync(ServerVersionTracking entity, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update online status based on heartbeat threshold
    /// </summary>
    Task<int> UpdateOnlineStatusAsync(int offlineThresholdMinutes = 10, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete server tracking
    /// </summary>
    Task DeleteAsync(string serverCode, CancellationToken cancellationToken = default);
    
    // ==================== Version History Operations ====================
    
    /// <summary>
    /// Get version history for a server
    /// </summary>
    Task<List<ServerVersionHistory>> GetHistoryByServerCodeAsync(string serverCode, int limit = 20, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all version history
    /// </summary>
    Task<List<ServerVersionHistory>> GetAllHistoryAsync(int limit = 50, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Record a new deployment
    /// </summary>
    Task RecordDeploymentAsync(ServerVersionHistory entity, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get the most recent active deployment for a server
    /// </summary>
    Task<ServerVersionHistory?> GetActiveHistoryAsync(string serverCode, CancellationToken cancellationToken = default);
}

using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for server version reporting and heartbeat monitoring
/// </summary>
public interface IServerVersionReportingService
{
    /// <summary>
    /// Report current server version to the cloud
    /// </summary>
    Task<bool> ReportCurrentVersionAsync();

    /// <summary>
    /// Get all registered servers with their version information
    /// </summary>
    Task<List<ServerVersionInfo>> GetAllServerVersionsAsync(bool includeOffline = true);

    /// <summary>
    /// Get version information for a specific server
    /// </summary>
    Task<ServerVersionInfo?> GetServerVersionAsync(string serverCode);

    /// <summary>
    /// Get servers on specific update channel
    /// </summary>
    Task<List<ServerVersionInfo>> GetServersByChannelAsync(string channel);

    /// <summary>
    /// Get only servers that are currently online
    /// </summary>
    Task<List<ServerVersionInfo>> GetOnlineServersAsync(int offlineThresholdMinutes = 10);

    /// <summary>
    /// Get servers with specific version
    /// </summary>
    Task<List<ServerVersionInfo>> GetServersByVersionAsync(string version);

    /// <summary>
    /// Record a version change in the deployment history (when server is updated/downgraded)
    /// </summary>
    Task<bool> RecordVersionChangeAsync(
        string serverCode,
        string version,
        string? commitHash = null,
        string? deploymentMethod = null,
        string? deploymentNotes = null);

    /// <summary>
    /// Mark servers as offline if they haven't sent heartbeat recently
    /// </summary>
    Task<int> UpdateOnlineStatusAsync(int offlineThresholdMinutes = 10);

    /// <summary>
    /// Get deployment history for a specific server
    /// </summary>
    Task<List<VersionDeploymentHistory>> GetServerVersionHistoryAsync(string serverCode, int limit = 20);

    /// <summary>
    /// Get recent deployment history across all servers
    /// </summary>
    Task<List<VersionDeploymentHistory>> GetAllVersionHistoryAsync(int limit = 50);

    /// <summary>
    /// Get deployment statistics summary
    /// </summary>
    Task<ServerVersionDeploymentSummary> GetDeploymentStatusSummaryAsync();

    /// <summary>
    /// Remove (deactivate) a server from the fleet registry
    /// </summary>
    Task<bool> RemoveServerAsync(string serverCode);
}

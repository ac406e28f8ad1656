using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Selects whether history is read for server or client deployments.
/// </summary>
public enum VersionType
{
    /// <summary>
    /// Server builds.
    /// </summary>
    Server,
    /// <summary>
    /// Client builds, looked up per platform.
    /// </summary>
    Client
}

/// <summary>
/// Reports current and available server and client versions, checks whether a rollback can go
/// ahead, and prepares it. A server rollback is only prepared here, with a backup and instructions,
/// while a client rollback is carried out. When channel is null, the methods that accept it use
/// their own default.
/// </summary>
public interface IVersionManagementService
{
    /// <summary>
    /// Get the current server version information
    /// </summary>
    Task<ServerVersionInfo?> GetCurrentServerVersionAsync();

    /// <summary>
    /// Get the current environment channel (Dev, Staging, Production) from configuration
    /// </summary>
    string GetCurrentChannel();

    /// <summary>
    /// Get client version information for a specific platform
    /// </summary>
    Task<ClientVersionInfo?> GetCurrentClientVersionAsync(string platform, string? channel = null);

    /// <summary>
    /// Get available server versions from GitHub releases
    /// </summary>
    Task<List<ServerVersionInfo>> GetAvailableServerVersionsAsync(string? channel = null, int limit = 10);

    /// <summary>
    /// Get available client versions from GitHub releases
    /// </summary>
    Task<List<ClientVersionInfo>> GetAvailableClientVersionsAsync(string platform, string? channel = null, int limit = 10);

    /// <summary>
    /// Compare two version strings and determine if one is newer than another
    /// </summary>
    int CompareVersions(string currentVersion, string targetVersion);

    /// <summary>
    /// Check if rollback is safe (no active events, backup exists)
    /// </summary>
    Task<RollbackValidationResult> ValidateRollbackAsync(string targetVersion, bool isServerRollback);

    /// <summary>
    /// Prepare for server rollback (create backup, show instructions)
    /// </summary>
    Task<ServerRollbackInstructions> PrepareServerRollbackAsync(string targetVersion);

    /// <summary>
    /// Execute client rollback (download specific version and trigger electron-updater)
    /// </summary>
    Task<ClientRollbackResult> ExecuteClientRollbackAsync(string platform, string targetVersion, string? channel = null);

    /// <summary>
    /// Get version deployment history
    /// </summary>
    Task<List<VersionDeploymentHistory>> GetVersionHistoryAsync(VersionType versionType, int limit = 20);

    /// <summary>
    /// Get deployment summary showing current version distribution
    /// </summary>
    Task<VersionDeploymentSummary> GetDeploymentSummaryAsync();
}

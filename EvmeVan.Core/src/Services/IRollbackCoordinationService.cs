/*
 * Plain data shapes for rollback and deployment reporting, with no behaviour of their own. A
 * validation result carries error and warning lists beside a separate validity flag. Server
 * instructions bundle image references and command and step lists with a downtime estimate.
 * VersionDeploymentSummary nests per-server and per-platform entries in lists that, like every
 * list here, start empty rather than null.
 */
namespace EvmeVan.Core.Services;

/// <summary>
/// Result of rollback validation
/// </summary>
public class RollbackValidationResult
{
    /// <summary>
    /// Set independently of Errors; nothing here ties validity to an empty error list, so whoever
    /// fills the result must keep the two consistent.
    /// </summary>
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string? TargetVersion { get; set; }
    public bool IsDowngrade { get; set; }
}

/// <summary>
/// Instructions for server version rollback execution
/// </summary>
public class ServerRollbackInstructions
{
    public string TargetVersion { get; set; } = string.Empty;
    public string ImageTag { get; set; } = string.Empty;
    public string ImageReference { get; set; } = string.Empty;
    public string DockerComposeCommand { get; set; } = string.Empty;
    public List<string> DockerCommands { get; set; } = new();
    public List<string> PreRollbackSteps { get; set; } = new();
    public List<string> PostRollbackSteps { get; set; } = new();
    public int EstimatedDowntimeMinutes { get; set; }
    /// <summary>
    /// Defaults to true, so instructions built without setting it still say Watchtower must be
    /// stopped.
    /// </summary>
    public bool RequiresStoppingWatchtower { get; set; } = true;
}

/// <summary>
/// Result of client rollback operation
/// </summary>
public class ClientRollbackResult
{
    /// <summary>
    /// Defaults to false, so a result that is never marked reports failure.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string NewVersion { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string? PreviousVersion { get; set; }
    public string Channel { get; set; } = string.Empty;
    public int AffectedClients { get; set; }
    public DateTime RolledBackAtUtc { get; set; }
}

/// <summary>
/// Historical deployment record for rollback decisions
/// </summary>
public class VersionDeploymentHistory
{
    public string Version { get; set; } = string.Empty;
    public string? Platform { get; set; }
    public string Channel { get; set; } = string.Empty;
    public DateTime DeployedAtUtc { get; set; }
    /// <summary>
    /// Nullable, so an unknown count stays distinct from a counted zero; the same holds for
    /// ActiveInstallations.
    /// </summary>
    public int? DownloadCount { get; set; }
    public int? ActiveInstallations { get; set; }
    public bool IsActive { get; set; }
    public bool WasRolledBack { get; set; }
    public DateTime? RolledBackAtUtc { get; set; }
}

/// <summary>
/// Deployment status and available update information
/// </summary>
public class VersionDeploymentSummary
{
    public string CurrentServerVersion { get; set; } = string.Empty;
    public string CurrentChannel { get; set; } = string.Empty;
    public string? LatestAvailableVersion { get; set; }
    /// <summary>
    /// A stored flag, not computed from LatestAvailableVersion, so the two can disagree if only one
    /// of them is set.
    /// </summary>
    public bool UpdateAvailable { get; set; }
    public List<ServerDeploymentInfo> KnownServers { get; set; } = new();
    public List<ClientPlatformSummary> ClientVersions { get; set; } = new();
    public DateTime LastCheckedUtc { get; set; }
}

public class ServerDeploymentInfo
{
    public string ServerCode { get; set; } = string.Empty;
    public string ServerName { get; set; } = string.Empty;
    public string CurrentVersion { get; set; } = string.Empty;
    public string Channel { get; set; } = string.Empty;
    public bool IsOnline { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public bool IsUpToDate { get; set; }
}

/// <summary>
/// Holds one version string per channel for a platform; each is null when that channel has none.
/// </summary>
public class ClientPlatformSummary
{
    public string Platform { get; set; } = string.Empty;
    public string? ReleaseVersion { get; set; }
    public string? PreviewVersion { get; set; }
    public string? DevVersion { get; set; }
    public int TotalDownloads { get; set; }
}

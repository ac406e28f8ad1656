namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'ServerVersionHistory' table.
/// 
/// Maintains an audit trail of when each server's version changed.
/// Useful for tracking deployment history and rollback scenarios.
/// </summary>
public class ServerVersionHistory {
    /// <summary>Primary key - Unix UTC timestamp + version info.</summary>
    public string Id { get; set; } = null!;

    /// <summary>Server ComputerName (from ApiUser table).</summary>
    public string ServerCode { get; set; } = null!;

    /// <summary>Semantic version (e.g., "2.0.1", "2.1.0-rc1").</summary>
    public string Version { get; set; } = null!;

    /// <summary>Build/release channel used when this version was deployed.</summary>
    public string Channel { get; set; } = "release";

    /// <summary>Git commit hash of the source code.</summary>
    public string CommitHash { get; set; } = null!;

    /// <summary>Build timestamp (when the Docker image was built).</summary>
    public string BuildDate { get; set; } = null!;

    /// <summary>Docker image tag used for deployment.</summary>
    public string ImageTag { get; set; } = null!;

    /// <summary>Deployment timestamp when this version was applied.</summary>
    public DateTime DeployedAtUtc { get; set; }

    /// <summary>Deployment timestamp when this version was replaced by a newer one (null if still deployed).</summary>
    public DateTime? ReplacedAtUtc { get; set; }

    /// <summary>Indicates if this version is the currently active deployment.</summary>
    public bool IsActive { get; set; } = true;

    /// <summary>Deployment method (e.g., "Docker", "Manual", "Kubernetes").</summary>
    public string? DeploymentMethod { get; set; }

    /// <summary>Optional notes about the deployment (patch notes, issues encountered, etc.).</summary>
    public string? DeploymentNotes { get; set; }
}

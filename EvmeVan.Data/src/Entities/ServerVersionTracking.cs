namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'ServerVersionTracking' table.
/// 
/// Stores version and deployment information for each server node.
/// Used for:
/// - Determining if client/server versions are compatible
/// - Graceful rollout detection (which servers are on old versions)
/// - Monitoring deployment status across servers
/// </summary>
public class ServerVersionTracking {
    /// <summary>Unique identifier for this version tracking record.</summary>
    public string Id { get; set; } = null!;

    /// <summary>Server ComputerName (from Device) - uniquely identifies this server node.</summary>
    public string ServerCode { get; set; } = null!;

    /// <summary>Semantic version (e.g., "2.0.1", "2.1.0-rc1") - release line when this server was deployed.</summary>
    public string Version { get; set; } = null!;

    /// <summary>Build/release channel used when this version was deployed.</summary>
    public string Channel { get; set; } = "release";

    /// <summary>Git commit hash of the source code this version was built from.</summary>
    public string CommitHash { get; set; } = null!;

    /// <summary>Build timestamp (when the Docker image was built) in ISO 8601 UTC format.</summary>
    public string BuildDate { get; set; } = null!;

    /// <summary>Docker image tag currently deployed (e.g., "2.0.1" or "latest").</summary>
    public string ImageTag { get; set; } = null!;

    /// <summary>Full Docker image reference (registry/name:tag).</summary>
    public string ImageReference { get; set; } = null!;

    /// <summary>Last time this server reported its version (for health monitoring).</summary>
    public DateTime LastReportedUtc { get; set; }

    /// <summary>Is this record actively maintained (server online and reporting)?</summary>
    public bool IsOnline { get; set; } = true;

    /// <summary>Timestamp when this tracking record was created.</summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Timestamp when this tracking record was last updated.</summary>
    public DateTime UpdatedAtUtc { get; set; }
}

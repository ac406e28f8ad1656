/*
 * Describes the build one server runs: version, commit, build date, channel and container image,
 * with current, last-report and online status.
 */
namespace EvmeVan.Core.Services;

/// <summary>
/// Server version information with deployment status
/// </summary>
public class ServerVersionInfo
{
    /// <summary>
    /// ServerCode and ImageReference start null despite their non-nullable types, so both must be
    /// assigned before they are read.
    /// </summary>
    public string ServerCode { get; set; } = null!;
    public string Version { get; set; } = string.Empty;
    public string CommitHash { get; set; } = string.Empty;
    public string? CommitHashFull { get; set; }
    public string BuildDate { get; set; } = string.Empty;
    public string Channel { get; set; } = "release";
    public string ImageReference { get; set; } = null!;
    public string ImageTag { get; set; } = string.Empty;
    public bool IsCurrent { get; set; }
    public DateTime? LastReportedUtc { get; set; }
    public bool? IsOnline { get; set; }
    public string? ReleaseNotes { get; set; }
}

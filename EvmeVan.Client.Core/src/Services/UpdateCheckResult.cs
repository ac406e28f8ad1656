/*
 * Plain data carrier for an update check's answer: whether an update exists, its version, download
 * URL and expected SHA-256.
 */
namespace EvmeVan.Client.Core.Services;

public class UpdateCheckResult
{
    public string Version { get; set; } = string.Empty;
    public string Sha256Hash { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public bool IsUpdateAvailable { get; set; }
    public string? ReleaseNotes { get; set; } // Optional
}

/*
 * Describes one client build for a platform and channel: where it is stored, its size and SHA-256
 * hash, when it was released and uploaded, and its status flags.
 */
namespace EvmeVan.Core.Services;

/// <summary>
/// Client version information with deployment metadata
/// </summary>
public class ClientVersionInfo
{
    public Guid Id { get; set; }
    public string Version { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Channel { get; set; } = "release";
    /// <summary>
    /// Starts null despite the non-nullable type, so it must be assigned before it is read.
    /// </summary>
    public string BlobUrl { get; set; } = null!;
    public string? FilePath { get; set; }
    public long FileSizeBytes { get; set; }
    public string Sha256Hash { get; set; } = string.Empty;
    public DateTime ReleasedDateUtc { get; set; }
    public DateTime? UploadedAtUtc { get; set; }
    public bool IsActive { get; set; }
    public bool IsCurrent { get; set; }
    public int DownloadCount { get; set; }
}

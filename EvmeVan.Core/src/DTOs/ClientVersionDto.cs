/*
 * Holds one client build's release record (platform, version, hash, locations, size and state) as
 * settable properties with no logic.
 */
namespace EvmeVan.Core.DTOs;

public class ClientVersionDto
{
    public string? Id { get; set; }
    public string? Platform { get; set; }
    public string? Version { get; set; }
    public string? Sha256Hash { get; set; }
    public string? DownloadUrl { get; set; }
    public string? FilePath { get; set; }
    public long FileSizeBytes { get; set; }
    public DateTime ReleasedDateUtc { get; set; }
    public string? ReleaseNotes { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Defaults to "release" when no channel is assigned.
    /// </summary>
    public string Channel { get; set; } = "release";
    public string? BlobUrl { get; set; }
    public DateTime? UploadedAtUtc { get; set; }
}

/*
 * Describes one client build for a platform and channel, with its SHA-256 hash, file size, file
 * path and optional blob location.
 */
namespace EvmeVan.Data.Entities;

using System;

public class ClientVersion
{
    public string Id { get; set; } = null!;
    public string Platform { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string Channel { get; set; } = "release";
    public string Sha256Hash { get; set; } = null!;
    public string FilePath { get; set; } = null!;
    public long FileSizeBytes { get; set; }
    public string? BlobUrl { get; set; }
    public DateTime? UploadedAtUtc { get; set; }
    public DateTime ReleasedDateUtc { get; set; }
    public string? ReleaseNotes { get; set; }
    /// <summary>
    /// Channel defaults to "release" and IsActive to false, so a new build starts inactive until
    /// set otherwise.
    /// </summary>
    public bool IsActive { get; set; } = false;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
}

/*
 * Holds one client download record: platform, version and channel, plus optional request, file and
 * timing details.
 */
namespace EvmeVan.Data.Entities;

using System;

public class ClientDownloadLog
{
    public string Id { get; set; } = null!;
    public string Platform { get; set; } = null!;
    public string Version { get; set; } = null!;
    public string Channel { get; set; } = null!;
    public DateTime DownloadedAtUtc { get; set; }
    public string? ClientIpAddress { get; set; }
    public string? UserAgent { get; set; }
    public string? FileType { get; set; }
    public long? FileSizeBytes { get; set; }
    public int? DownloadDurationMs { get; set; }
    /// <summary>
    /// Success defaults to true, so a failed download must set it to false explicitly.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? ErrorMessage { get; set; }
}

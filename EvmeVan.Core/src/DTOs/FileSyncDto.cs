namespace EvmeVan.Core.DTOs;

/// <summary>
/// One presentation file in a room's sync manifest.
/// </summary>
public class FileSyncDto
{
    public Guid PresentationId { get; set; }
    public Guid SessionId { get; set; }
    public string? Title { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public string FileExtension { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Sha256Hash { get; set; } = string.Empty;
    /// <summary>
    /// Last write time of the file, UTC.
    /// </summary>
    public DateTime LastModified { get; set; }
}

/*
 * Describes one stored version of an item's file, with read-only views that format the upload
 * time, the size and whether the file is a presentation type.
 */
namespace EvmeVan.Core.DTOs;

public class ItemVersionDto
{
    public string? Id { get; set; }
    public string? ItemId { get; set; }
    public int VersionNumber { get; set; }
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public long? FileSize { get; set; }
    public string? Sha256Hash { get; set; }
    public string? ContentType { get; set; }
    public string? FormatName { get; set; }
    public string? Comment { get; set; }
    public string? UploadedBy { get; set; }
    public long UploadedAt { get; set; }
    public bool IsCurrentVersion { get; set; }

    /// <summary>
    /// Treats UploadedAt as Unix seconds.
    /// </summary>
    public DateTimeOffset UploadedAtDateTimeOffset =>
        DateTimeOffset.FromUnixTimeSeconds(UploadedAt);

    /// <summary>
    /// Scales by powers of 1024 with one decimal: null gives "—", 800 gives "800 B", 1536 gives
    /// "1.5 KB", and 3145728 gives "3.0 MB".
    /// </summary>
    public string FileSizeDisplay => FileSize switch
    {
        null => "—",
        < 1024L => $"{FileSize.Value} B",
        < 1_048_576L => $"{FileSize.Value / 1024.0:F1} KB",
        _ => $"{FileSize.Value / 1_048_576.0:F1} MB"
    };

    public bool IsPresentationType => FileName != null &&
        FileTypeCatalog.Presentations.Contains(Path.GetExtension(FileName));
}

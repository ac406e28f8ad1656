/*
 * Holds one row of the ItemVersion table: one stored file version of the item named by ItemId,
 * with its path, size, content type, hash and uploader.
 */
namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'ItemVersion' table.
/// </summary>
public class ItemVersion {
    public string? Id { get; set; }
    public string? ItemId { get; set; }
    public int VersionNumber { get; set; }
    public string? FilePath { get; set; }
    public string? FileName { get; set; }
    public string? ThumbnailPath { get; set; }
    public long? FileSize { get; set; }
    public string? ContentType { get; set; }
    public int? Format { get; set; }
    public string? FormatName { get; set; }
    public string? Comment { get; set; }
    public string? Sha256Hash { get; set; }
    public string? UploadedBy { get; set; }
    public long UploadedAt { get; set; }
    /// <summary>
    /// IsCurrentVersion and Deleted are non-nullable ints that default to 0. Nothing in this class
    /// limits how many versions of one item are marked current.
    /// </summary>
    public int IsCurrentVersion { get; set; }
    public int Deleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

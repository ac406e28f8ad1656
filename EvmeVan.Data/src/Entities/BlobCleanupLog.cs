/*
 * Holds the outcome of one blob cleanup run and the retention settings it used; Id starts as a new
 * GUID string and both timestamps as UTC now.
 */
namespace EvmeVan.Data.Entities;

using System;

public class BlobCleanupLog
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime RunAtUtc { get; set; } = DateTime.UtcNow;
    public int BlobsDeleted { get; set; }
    public long BytesFreed { get; set; }
    public int RetentionDays { get; set; }
    public int MinVersionsKept { get; set; }
    public string Status { get; set; } = "Success";
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
}

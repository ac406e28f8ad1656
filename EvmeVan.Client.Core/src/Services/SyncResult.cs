namespace EvmeVan.Client.Core.Services;

public class SyncResult
{
    public bool Success { get; set; }
    public int DownloadedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    /// <summary>
    /// Derived on read; each item must be counted in exactly one of the three buckets.
    /// </summary>
    public int TotalCount => DownloadedCount + SkippedCount + FailedCount;

    /// <summary>Works in `if (result)` — true when the sync call completed successfully.</summary>
    public static implicit operator bool(SyncResult? result) => result?.Success ?? false;
}

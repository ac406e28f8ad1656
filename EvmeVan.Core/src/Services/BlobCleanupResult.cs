namespace EvmeVan.Core.Services;

/// <summary>
/// Result of a blob cleanup operation.
/// </summary>
public class BlobCleanupResult
{
	/// <summary>
	/// Number of blob files deleted.
	/// </summary>
	public int BlobsDeleted { get; set; }

	/// <summary>
	/// Total bytes freed by deleting blobs.
	/// </summary>
	public long BytesFreed { get; set; }

	/// <summary>
	/// Number of days old blobs were deleted (retention period).
	/// </summary>
	public int RetentionDays { get; set; }

	/// <summary>
	/// Number of most recent non-active versions kept per platform/channel.
	/// </summary>
	public int MinVersionsKept { get; set; }

	/// <summary>
	/// Execution status: "Success", "PartialSuccess", "Error", or "DryRun".
	/// </summary>
	public string Status { get; set; } = "Success";

	/// <summary>
	/// Error message if status is "Error" or "PartialSuccess", otherwise null.
	/// </summary>
	public string? ErrorMessage { get; set; }

	/// <summary>
	/// UTC timestamp when the cleanup was executed.
	/// </summary>
	public DateTime RunAtUtc { get; set; } = DateTime.UtcNow;
}

namespace EvmeVan.Core.Services;

/// <summary>
/// Filter parameters for querying audit logs from the Tracking table.
/// </summary>
public class AuditLogFilterDto
{
	/// <summary>
	/// Optional event code to filter by. When null, returns logs across all events.
	/// </summary>
	public string? EventCode { get; set; }

	/// <summary>
	/// Optional EntityType to filter by.
	/// </summary>
	public int? EntityType { get; set; }

	/// <summary>
	/// Optional TrackingType to filter by.
	/// </summary>
	public int? TrackingType { get; set; }

	/// <summary>
	/// Optional CreatedBy username to filter by (e.g., user who performed the action).
	/// </summary>
	public string? CreatedBy { get; set; }

	/// <summary>
	/// Optional Unix UTC timestamp — only logs with CreatedAtUnixUTC >= this value are returned.
	/// </summary>
	public long? FromUnixUTC { get; set; }

	/// <summary>
	/// Optional Unix UTC timestamp — only logs with CreatedAtUnixUTC &lt;= this value are returned.
	/// </summary>
	public long? ToUnixUTC { get; set; }

	/// <summary>
	/// Page number (1-based). Default: 1.
	/// </summary>
	public int Page { get; set; } = 1;

	/// <summary>
	/// Number of items per page. Default: 50.
	/// </summary>
	public int PageSize { get; set; } = 50;
}

using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

/// <summary>
/// Paginated result set for audit log queries.
/// </summary>
public class AuditLogPagedResult
{
	/// <summary>
	/// The audit log entries for the current page.
	/// </summary>
	public List<Tracking> Items { get; set; } = [];

	/// <summary>
	/// Total number of audit log entries matching the filter criteria.
	/// </summary>
	public int TotalCount { get; set; }

	/// <summary>
	/// Current page number (1-based).
	/// </summary>
	public int Page { get; set; }

	/// <summary>
	/// Number of items per page.
	/// </summary>
	public int PageSize { get; set; }

	/// <summary>
	/// Total number of pages (calculated from TotalCount and PageSize).
	/// </summary>
	public int TotalPages => PageSize > 0
		? (int)Math.Ceiling((double)TotalCount / PageSize)
		: 0;
}

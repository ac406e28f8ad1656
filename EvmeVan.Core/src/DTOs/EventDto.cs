/*
 * Holds event records. EventDto mirrors a full row and keeps its times both as Unix seconds and as
 * DateTimeOffset values, while EventSummaryDto carries only id, code and title. Neither type
 * converts or validates anything, and nothing here keeps each pair of time fields in step.
 */
namespace EvmeVan.Core.DTOs;

/// <summary>
/// Full event record from the <c>events</c> table.
/// </summary>
public class EventDto
{
    public string? Id { get; set; }
    public int InternalCode { get; set; }
    public string? EventCode { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? SubTitle { get; set; }
    /// <summary>
    /// Pairs with StartDate, but the two are separate fields, so setting one does not change the
    /// other.
    /// </summary>
    public long StartDateTimeUnixUTC { get; set; }
    public long EndDateTimeUnixUTC { get; set; }
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// Defaults to "UTC", so an instance built without a zone still carries one.
    /// </summary>
    public string? TimeZone { get; set; } = "UTC";
    public string? Theme { get; set; }
    public string? Colour1 { get; set; }
    public string? Colour2 { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// Plain stored counts; nothing here recomputes them from related records.
    /// </summary>
    public int RoomCount { get; set; }
    public int SessionCount { get; set; }
    public int PresentationCount { get; set; }
    public int ParticipantCount { get; set; }
    public string? Organisation { get; set; }
    public string? Sponsor { get; set; }
    public string? WebLinkUri { get; set; }
    public bool Deleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

/// <summary>
/// Lightweight event summary — id/code/title only.
/// </summary>
public record EventSummaryDto(
    string Id,
    string EventCode,
    string Title);

/*
 * Carries a session's identifiers, room, schedule, display attributes and audit fields, together
 * with its moderators and presentations. Start and end are held both as nullable longs and as
 * nullable DateTimeOffset values, and only the DateTimeOffset pair feeds the computed duration.
 * Moderators and Presentations start as empty lists, so callers can add to them without a null
 * check.
 */
namespace EvmeVan.Core.DTOs;

public class SessionDto
{
    public string Id { get; set; }
    public int InternalCode { get; set; }
    public string InternalCodeStr { get; set; }
    public string EventCode { get; set; }
    public string ExternalId { get; set; }
    public string ExternalId2 { get; set; }
    public string ExternalId3 { get; set; }
    public string ExternalId4 { get; set; }
    public string? ParentId { get; set; }
    public string RoomId { get; set; }
    public string? RoomName { get; set; }
    public string Title { get; set; }
    public string SubTitle { get; set; }
    public string Description { get; set; }
    public long? StartDateTimeUnixUTC { get; set; }
    public long? EndDateTimeUnixUTC { get; set; }
    public DateTimeOffset? StartDateTime { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    public int? DurationMinutes
    {
        get
        {
            // Either end missing means no duration, even if the long timestamps are set.
            if (!StartDateTime.HasValue || !EndDateTime.HasValue)
                return null;
            // The cast truncates toward zero: 09:00 to 10:29:59 gives 89 minutes, and an end
            // before the start gives a negative value.
            return (int)(EndDateTime.Value - StartDateTime.Value).TotalMinutes;
        }
    }
    public string Theme { get; set; }
    public string Topic { get; set; }
    public string Type { get; set; }
    public string ModeratorLine1Title { get; set; }
    public string ModeratorLine2Title { get; set; }
    public string ModeratorLine3Title { get; set; }
    public int PresentationCount { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsActive { get; set; }
    public int? Order { get; set; }
    public string Colour1 { get; set; }
    public string Colour2 { get; set; }
    public string Speciality { get; set; }
    public string Sponsor { get; set; }
    public bool IsDeleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string ModifiedBy { get; set; }
    public List<SessionModeratorDto> Moderators { get; set; } = new();
    public List<PresentationDto> Presentations { get; set; } = new();
}

namespace EvmeVan.Core.DTOs;

/// <summary>
/// One session as shown on a room's signage display; speaker and moderator names are
/// comma-joined.
/// </summary>
public class SessionSignageDto
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? SubTitle { get; set; }
    public string? RoomName { get; set; }
    public DateTimeOffset? StartDateTime { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    public string? Speakers { get; set; }
    public string? Moderators { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsNext { get; set; }
}

/*
 * Holds a room record with identifiers, location, capacity, ordering, colours and audit fields,
 * plus the room's sessions in a list that starts empty.
 */
namespace EvmeVan.Core.DTOs;

public class RoomDto
{
    public string? Id { get; set; }
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public string? EventCode { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Location { get; set; }
    /// <summary>
    /// Nullable, so an unknown capacity stays null rather than reading as zero.
    /// </summary>
    public int? Capacity { get; set; }
    public string? ComputerName { get; set; }
    /// <summary>
    /// A stored count kept apart from Sessions; nothing here keeps it equal to Sessions.Count.
    /// </summary>
    public int SessionCount { get; set; }
    public bool IsActive { get; set; }
    public int? Order { get; set; }
    public string? Colour1 { get; set; }
    public string? Colour2 { get; set; }
    public bool IsDeleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public List<SessionDto> Sessions { get; set; } = [];
}

/*
 * Holds one participant's check-in state for an event: first and last scan times, scan count,
 * station and queue time.
 */
namespace EvmeVan.Core.DTOs;

public class ParticipantCheckInDto
{
    public string? PersonId { get; set; }
    public string? EventCode { get; set; }
    public DateTimeOffset? FirstCheckInAt { get; set; }
    public DateTimeOffset? LastCheckInAt { get; set; }
    public int ScanCount { get; set; }
    public string? Station { get; set; }
    public DateTimeOffset? QueuedAt { get; set; }
}

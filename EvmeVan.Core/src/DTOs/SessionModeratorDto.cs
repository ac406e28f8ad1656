/*
 * Links a person to a session as a moderator, recording its line, participant type, primary flag
 * and order.
 */
namespace EvmeVan.Core.DTOs;

public class SessionModeratorDto
{
    public string Id { get; set; }
    public string PersonId { get; set; }
    public string PersonInternalCode { get; set; }
    public string PersonName { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public int ItemParticipantType { get; set; }
    public bool IsPrimary { get; set; }
    public int Order { get; set; }
}

namespace EvmeVan.Core.DTOs;

/// <summary>
/// Person (speaker, author, moderator or participant) record; mirrors Data.Entities.Person.
/// </summary>
public class PersonDto
{
    public string Id { get; set; } = string.Empty;
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? Title { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// First and last name joined by a space, as shown in speaker and author lists.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();
    public string? Initials { get; set; }
    public string Email { get; set; } = string.Empty;
    public string? Email2 { get; set; }
    public string? Email3 { get; set; }
    public string? Mobile { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public string? Organisation { get; set; }
    public string? Biography { get; set; }
    public string? PhotoWebUri { get; set; }
    public int Role { get; set; }
    public string? RoleName { get; set; }
    public int? InternalBarcode { get; set; }
    public string? ExternalBarcode { get; set; }
    public string? OperatorPin { get; set; }
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Position of the person in an item's speaker or author list.
    /// </summary>
    public int Order { get; set; }
    public List<string> EventCodes { get; set; } = [];
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

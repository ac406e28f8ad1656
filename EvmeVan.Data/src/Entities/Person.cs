/*
 * Holds one row of the Person table as plain settable properties with no behaviour. The only
 * default is Role, which starts at 4.
 */
namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'Person' table.
/// </summary>
public class Person {
    public string? Id { get; set; }
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public int EntityType { get; set; }
    public string? EntityTypeName { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? ExternalId5 { get; set; }
    /// <summary>
    /// InternalBarcode is a nullable int, while ExternalBarcode is a string, so the two barcodes
    /// cannot be compared directly.
    /// </summary>
    public int? InternalBarcode { get; set; }
    public string? ExternalBarcode { get; set; }
    /// <summary>
    /// A new instance gets Role 4 unless overwritten. RoleName is a separate text field that this
    /// class never derives from Role.
    /// </summary>
    public int Role { get; set; } = 4;
    public string? Title { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// LastNameClean is stored independently; it is not computed from LastName here.
    /// </summary>
    public string? LastNameClean { get; set; }
    public string? Initials { get; set; }
    public string? FirstName { get; set; }
    public string? Biography { get; set; }
    public string? PhotoServerFilePath { get; set; }
    public string? PhotoLocalFilePath { get; set; }
    public string? PhotoWebUri { get; set; }
    public string? Email { get; set; }
    public string? Email2 { get; set; }
    public string? Email3 { get; set; }
    public string? Mobile { get; set; }
    public string? Town { get; set; }
    public string? Country { get; set; }
    public string? CountryCode { get; set; }
    public string? Organisation { get; set; }
    public string? RoleName { get; set; }
    public string? LocalLogin { get; set; }
    /// <summary>
    /// LocalPassword, WebPassword and OperatorPin are plain string properties; whatever form they
    /// hold is decided entirely by the code that sets them.
    /// </summary>
    public string? LocalPassword { get; set; }
    public string? WebPassword { get; set; }
    public string? OperatorPin { get; set; }
    public int? Deleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public string? ImportedId { get; set; }
}

/*
 * Holds one row of the ItemParticipant table, linking an item (ItemId) to a participant
 * (ParticipantId), with copies of each side's internal code and external ids stored on the row
 * itself. It has no logic; every value comes from the code that reads or writes the row.
 */
namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'ItemParticipant' table.
/// </summary>
public class ItemParticipant {
    public string? Id { get; set; }
    public string? EventCode { get; set; }
    public string? ItemId { get; set; }
    /// <summary>
    /// ItemInternalCode is a string here, whereas Item.InternalCode is an int, so any comparison
    /// between them needs a conversion.
    /// </summary>
    public string? ItemInternalCode { get; set; }
    public int ItemType { get; set; }
    public string? ItemTypeName { get; set; }
    public string? ItemExternalId { get; set; }
    public string? ItemExternalId2 { get; set; }
    public string? ItemExternalId3 { get; set; }
    public string? ItemExternalId4 { get; set; }
    public string? ItemExternalId5 { get; set; }
    public string? ParticipantId { get; set; }
    public string? ParticipantInternalCode { get; set; }
    public string? ParticipantExternalId { get; set; }
    public string? ParticipantExternalId2 { get; set; }
    public string? ParticipantExternalId3 { get; set; }
    public string? ParticipantExternalId4 { get; set; }
    public string? ParticipantExternalId5 { get; set; }
    /// <summary>
    /// ItemParticipantType and IsPrimary are non-nullable ints that default to 0, while Order stays
    /// null unless set.
    /// </summary>
    public int ItemParticipantType { get; set; }
    public string? ItemParticipantTypeName { get; set; }
    public string? ItemParticipantTypeCustomTypeName { get; set; }
    public int IsPrimary { get; set; }
    public int? Order { get; set; }
    public string? InternalBarcode { get; set; }
    public string? ExternalBarcode { get; set; }
    public int? Deleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

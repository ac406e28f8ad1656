/*
 * Holds one link between an item and a participant within an event. It flattens both sides'
 * identifiers, the relationship type, barcodes and audit state into one settable record with no
 * logic.
 */
namespace EvmeVan.Core.DTOs;

public class ItemParticipantDto
{
    public string? Id { get; set; }

    // Event
    public string? EventCode { get; set; }

    // Item (Presentation / Poster / Session / Room)
    public string? ItemId { get; set; }
    public string? ItemInternalCode { get; set; }
    /// <summary>
    /// Numeric type code; ItemTypeName carries the name separately and is not derived from it.
    /// </summary>
    public int ItemType { get; set; }
    public string? ItemTypeName { get; set; }
    public string? ItemExternalId { get; set; }
    public string? ItemExternalId2 { get; set; }
    public string? ItemExternalId3 { get; set; }
    public string? ItemExternalId4 { get; set; }
    public string? ItemExternalId5 { get; set; }

    // Participant (person / author / affiliation)
    public string? ParticipantId { get; set; }
    public string? ParticipantInternalCode { get; set; }
    public string? ParticipantExternalId { get; set; }
    public string? ParticipantExternalId2 { get; set; }
    public string? ParticipantExternalId3 { get; set; }
    public string? ParticipantExternalId4 { get; set; }
    public string? ParticipantExternalId5 { get; set; }

    // Relationship
    public int ItemParticipantType { get; set; }
    public string? ItemParticipantTypeName { get; set; }
    public string? ItemParticipantTypeCustomTypeName { get; set; }
    /// <summary>
    /// An int rather than a bool, so consumers compare it against a number instead of testing it
    /// directly.
    /// </summary>
    public int IsPrimary { get; set; }
    public int? Order { get; set; }

    // Barcodes
    public string? InternalBarcode { get; set; }
    public string? ExternalBarcode { get; set; }

    // State
    public int? Deleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    /// <summary>
    /// Kept as a string, unlike the DateTimeOffset audit fields on the other DTOs, so any parsing
    /// is left to the consumer.
    /// </summary>
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
}

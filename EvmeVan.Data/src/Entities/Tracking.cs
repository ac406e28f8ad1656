/*
 * Holds one tracking record as a plain property bag with no behaviour: numeric type codes paired
 * with display names, a parent-entity reference, a value, creation data and JSON payloads.
 */
namespace EvmeVan.Data.Entities
{
    public class Tracking
    {

        public string? Id { get; set; }
                public string? EventCode { get; set; }
                /// <summary>
                /// Each numeric type code here has a companion Name string, and the class does not
                /// keep the two in agreement, so writers must set both.
                /// </summary>
                public int EntityType { get; set; }
                public string? EntityTypeName { get; set; }
                public string? ParentEntityId { get; set; }
                public int? ParentEntityType { get; set; }
                public string? ParentEntityTypeName { get; set; }
                public int? ParentItemParticipantType { get; set; }
                public string? ParentItemParticipantTypeName { get; set; }
                public int? ParentEntityInternalCode { get; set; }
                /// <summary>
                /// Five optional external-id slots for the parent entity.
                /// </summary>
                public string? ParentEntityExternalId { get; set; }
                public string? ParentEntityExternalId2 { get; set; }
                public string? ParentEntityExternalId3 { get; set; }
                public string? ParentEntityExternalId4 { get; set; }
                public string? ParentEntityExternalId5 { get; set; }
                public int TrackingType { get; set; }
                public string? TrackingTypeName { get; set; }
                public string? Value { get; set; }
                /// <summary>
                /// CreatedAtUnixUTC is a long and CreatedAt is a separate string; neither is
                /// derived from the other.
                /// </summary>
                public long CreatedAtUnixUTC { get; set; }
                public string? CreatedAt { get; set; }
                public string? CreatedBy { get; set; }
                public string? SnapshotJson { get; set; }
                public string? ChangedFieldsJson { get; set; }
                public string? SourceServerCode { get; set; }
                public long? OriginTimestampUnixUTC { get; set; }




    }

}

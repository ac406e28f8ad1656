/*
 * Holds one metadata row attached to a parent entity within an event, carrying a title, optional
 * text fields and audit times.
 */
namespace EvmeVan.Data.Entities;

using System;

public class EntityMetadata
{
    public string Id { get; set; } = null!;
    public string EventCode { get; set; } = null!;

    /// <summary>
    /// Each type is stored twice, as a numeric code and as a name string; these are separate
    /// properties and nothing here keeps them in step.
    /// </summary>
    public int EntityType { get; set; }
    public string EntityTypeName { get; set; } = null!;

    public string ParentEntityId { get; set; } = null!;
    public int ParentEntityType { get; set; }
    public string ParentEntityTypeName { get; set; } = null!;

    /// <summary>
    /// Optional internal code and up to five external ids of the parent, kept beside
    /// ParentEntityId.
    /// </summary>
    public int? ParentEntityInternalCode { get; set; }
    public string? ParentEntityExternalId { get; set; }
    public string? ParentEntityExternalId2 { get; set; }
    public string? ParentEntityExternalId3 { get; set; }
    public string? ParentEntityExternalId4 { get; set; }
    public string? ParentEntityExternalId5 { get; set; }

    public int EntityMetadataType { get; set; }
    public string EntityMetadataTypeName { get; set; } = null!;

    public int? Order { get; set; }
    public string Title { get; set; } = null!;
    public int? Counter { get; set; }
    public string? Question { get; set; }
    public string? Response { get; set; }
    public int? Accepted { get; set; }
    public string? Authorisation { get; set; }
    public string? Summary { get; set; }
    public string? Conflict { get; set; }
    public string? Detail { get; set; }
    public string? Organisation { get; set; }
    public string? Uri { get; set; }
    /// <summary>
    /// Deleted and Accepted are nullable ints rather than bools.
    /// </summary>
    public int? Deleted { get; set; }

    /// <summary>
    /// Created and modified times are each kept both as a string and as a Unix UTC number.
    /// </summary>
    public string? CreatedAt { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public string? CreatedBy { get; set; }
    public string? ModifiedAt { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// ServerCode and EntityPrefix are non-nullable but start as null!, so whoever builds an
    /// instance must assign them.
    /// </summary>
    public string ServerCode { get; set; } = null!;
    public string EntityPrefix { get; set; } = null!;
}

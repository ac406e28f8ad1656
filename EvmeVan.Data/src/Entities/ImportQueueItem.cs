/*
 * One entity change received through a connector and queued for review and import; Status starts
 * as "Pending", and the review and import fields are null by default.
 */
namespace EvmeVan.Data.Entities;


public class ImportQueueItem
{
    public string Id { get; set; } = null!;
    public string ConnectorId { get; set; } = null!;
    public string EventCode { get; set; } = null!;
    public string EntityType { get; set; } = null!;
    public string? EntityId { get; set; }
    public string SourceId { get; set; } = null!;
    public string? FieldChanges { get; set; }
    public string Status { get; set; } = "Pending";
    public string? ReviewedBy { get; set; }
    public long? ReviewedAt { get; set; }
    public long? ImportedAt { get; set; }
    public long CreatedAt { get; set; }
}

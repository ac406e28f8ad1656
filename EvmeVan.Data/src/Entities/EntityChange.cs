/*
 * Records one change to an entity: its id and type, the operation, when and by whom, and the
 * owning server code.
 */
namespace EvmeVan.Data.Entities;


public class EntityChange
{
    public string Id { get; set; } = null!;
    public string EntityId { get; set; } = null!;
    public string EntityType { get; set; } = null!;
    public string Operation { get; set; } = null!;
    public string ChangedAt { get; set; } = null!;
    /// <summary>
    /// The change time is kept twice, as a string and as a Unix UTC number.
    /// </summary>
    public long ChangedAtUnixUTC { get; set; }
    public string? ChangedBy { get; set; }
    public string ServerCode { get; set; } = null!;
    public string? FieldChanges { get; set; }
    public string? SyncSource { get; set; }
}

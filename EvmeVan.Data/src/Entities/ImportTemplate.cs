/*
 * Named import template with optional mode, entity type and JSON mappings, plus numeric created
 * and updated times.
 */
namespace EvmeVan.Data.Entities;


public class ImportTemplate
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Mode { get; set; }
    public string? EntityType { get; set; }
    public string? MappingsJson { get; set; }
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

/*
 * Named export template whose definition is stored as JSON text, with numeric created and updated
 * times.
 */
namespace EvmeVan.Data.Entities;


public class ExportTemplate
{
    public string Id { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string DefinitionJson { get; set; } = null!;
    public long CreatedAt { get; set; }
    public long UpdatedAt { get; set; }
}

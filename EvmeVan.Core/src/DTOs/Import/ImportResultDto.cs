namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Row counts and errors of one import pass over one entity type.
/// </summary>
public class ImportResultDto
{
    public int TotalRows { get; set; }
    public int Imported { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public int Deleted { get; set; }
    public long DurationMs { get; set; }
    public List<ImportRowError> Errors { get; set; } = new();
}

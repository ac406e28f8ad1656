namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// One recorded import run of an event, newest first in the history.
/// </summary>
public class ImportRunDto
{
    public string Id { get; set; } = string.Empty;
    public string EventCode { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public long CreatedAtUnixUTC { get; set; }
    public ImportRunSummary Summary { get; set; } = new();
    public List<string> LogLines { get; set; } = new();
}

/// <summary>
/// Counts of an import run, stored as JSON in the run's metadata row.
/// </summary>
public class ImportRunSummary
{
    public string Mode { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public int TotalRows { get; set; }
    public int Imported { get; set; }
    public int Updated { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public long DurationMs { get; set; }
    public bool DryRun { get; set; }
}

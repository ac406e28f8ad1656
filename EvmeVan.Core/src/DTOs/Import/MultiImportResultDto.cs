/*
 * Aggregates per-entity-type results for a multi-sheet import; each total is recomputed from
 * Results on every read, so all totals are 0 when Results is empty.
 */
namespace EvmeVan.Core.DTOs.Import;

public class MultiImportResultDto
{
    public Dictionary<string, ImportResultDto> Results { get; set; } = new();
    public List<string> UnrecognisedSheets { get; set; } = new();

    public int TotalRows => Results.Values.Sum(r => r.TotalRows);
    public int TotalImported => Results.Values.Sum(r => r.Imported);
    public int TotalUpdated => Results.Values.Sum(r => r.Updated);
    public int TotalSkipped => Results.Values.Sum(r => r.Skipped);
    public int TotalFailed => Results.Values.Sum(r => r.Failed);
    public long DurationMs { get; set; }
}

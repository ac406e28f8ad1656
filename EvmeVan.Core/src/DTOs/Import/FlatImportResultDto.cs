namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Outcome of a flat-file import (single entity type: People, Rooms, Offerings, etc.).
/// Multi-entity results use <see cref="MultiImportResultDto"/> instead.
/// </summary>
public class FlatImportResultDto
{
    /// <summary>Per-entity-type results, keyed by entity type name.</summary>
    public Dictionary<string, ImportResultDto> Results { get; set; } = new();

    /// <summary>
    /// Counted from the parsed source and stored, not summed from Results, so it can differ from
    /// the per-type totals.
    /// </summary>
    public int TotalSourceRows { get; set; }
    /// <summary>
    /// Each total is recomputed from Results on every read, so it always matches the current
    /// dictionary contents.
    /// </summary>
    public int TotalImported => Results.Values.Sum(r => r.Imported);
    public int TotalUpdated => Results.Values.Sum(r => r.Updated);
    public int TotalSkipped => Results.Values.Sum(r => r.Skipped);
    public int TotalFailed => Results.Values.Sum(r => r.Failed);
    public int TotalDeleted => Results.Values.Sum(r => r.Deleted);
    /// <summary>
    /// Stored separately from RowErrors.Count, which includes warnings as well as errors.
    /// </summary>
    public int TotalRowErrors { get; set; }
    public long DurationMs { get; set; }

    /// <summary>
    /// Preview-only estimated record counts, keyed by entity type name.
    /// Populated from the <see cref="FlatImportRequestDto.DryRun"/> parse pass;
    /// always empty for committed imports.
    /// </summary>
    public Dictionary<string, int> EstimatedCounts { get; set; } = new();

    /// <summary>
    /// Per-row validation errors encountered during the parse pass.
    /// Each entry identifies the 1-based data row, the canonical field name
    /// (when the error is column-specific), and a human-readable message.
    /// Present in both dry-run previews and committed imports.
    /// </summary>
    public List<ImportRowError> RowErrors { get; set; } = new();
}

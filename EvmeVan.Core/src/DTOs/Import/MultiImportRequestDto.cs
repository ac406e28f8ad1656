namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Workbook-level import in which each recognised sheet becomes one entity-type result.
/// </summary>
public class MultiImportRequestDto
{
    /// <summary>Raw Excel workbook bytes. Null when <c>PasteText</c> is used.</summary>
    public byte[]? FileContent { get; set; }

    /// <summary>
    /// A single sheet's worth of text pasted from a spreadsheet (e.g. tab-separated).
    /// Null when <c>FileContent</c> is used — in which case the container format is
    /// parsed into one sub-request per recognised worksheet tab.
    /// </summary>
    public string? PasteText { get; set; }

    /// <summary>File container format: <c>"XLSX"</c> (default) or <c>"CSV"</c>. Ignored when <c>PasteText</c> is used.</summary>
    public string Format { get; set; } = "XLSX";

    public string? EventCode { get; set; }

    /// <summary>
    /// When <c>true</c> each sheet is parsed and validated but nothing is written.
    /// Pre-calculates would-be imported / updated / errored counts per entity type.
    /// </summary>
    public bool DryRun { get; set; }
}

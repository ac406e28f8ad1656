using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Request payload for all flat import operations (People, Rooms, Offerings, etc.).
/// Exactly one of <c>FileContent</c> or <c>PasteText</c> must be provided.
/// </summary>
public class FlatImportRequestDto
{
    /// <summary>Raw binary file payload. Null when <c>PasteText</c> is used.</summary>
    public byte[]? FileContent { get; set; }

    /// <summary>
    /// Raw text pasted by the user (e.g. tab-separated from Google Sheets).
    /// Null when <c>FileContent</c> is used.
    /// </summary>
    public string? PasteText { get; set; }

    /// <summary>File format hint. When <c>PasteText</c> is used this is always coerced to "CSV".</summary>
    public string Format { get; set; } = "CSV";

    /// <summary>Active event code.</summary>
    public string? EventCode { get; set; }

    /// <summary>
    /// User-confirmed column mappings for the pre-confirmation preview step.
    /// When non-empty, the server skips auto-detection and uses these mappings directly.
    /// Each entry maps a source column header to the target canonical field.
    /// </summary>
    public List<FlatImportColumnMapping> ColumnMappings { get; set; } = new();

    /// <summary>
    /// When <c>true</c> the import is performed as a dry-run: parsing and row-level
    /// validation run normally, but the database is never touched. The full
    /// <see cref="FlatImportResultDto"/> is still returned so the wizard can
    /// display a detailed preview before the user commits.
    /// </summary>
    public bool DryRun { get; set; }

    /// <summary>How to handle a conflict when the incoming value differs from the existing record.</summary>
    public ImportConflictStrategy ConflictStrategy { get; set; }

    /// <summary>
    /// The event code the user acknowledged as the import target.
    /// Required when <c>ConflictStrategy == WipeAndReplace</c>.
    /// Must match <see cref="EventCode"/> to confirm the user read the warning.
    /// </summary>
    public string? ConfirmedEventCode { get; set; }

    /// <summary>
    /// When <c>true</c>, any entity of this type that exists in the target event
    /// but is absent from the incoming file is deleted. When <c>false</c> (default),
    /// absent entities are left untouched — no data is removed.
    /// Ignored on every import type except People; used UI-side to enable/disable the
    /// Hard/Soft toggle on the People wizard's final step.
    /// </summary>
    public bool HardDeleteMissing { get; set; }
}

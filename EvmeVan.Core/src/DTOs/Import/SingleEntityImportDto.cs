using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Import request for a single entity type. It can come from a file, pasted text or a connector.
/// </summary>
public class ImportRequestDto
{
    public byte[]? FileContent { get; set; }
    public string? PasteText { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public string? EventCode { get; set; }
    /// <summary>
    /// Maps source column header to target field. The dictionary allows each source header only
    /// once.
    /// </summary>
    public Dictionary<string, string> ColumnMappings { get; set; } = new();
    public bool DryRun { get; set; }
    public string? ConnectorId { get; set; }

    /// <summary>How to handle a conflict when the incoming value differs from the existing record.</summary>
    public ImportConflictStrategy ConflictStrategy { get; set; }

    /// <summary>
    /// The event code the user acknowledged as the import target.
    /// Required when <c>ConflictStrategy == WipeAndReplace</c>.
    /// Must match <see cref="EventCode"/> to confirm the user read the warning.
    /// </summary>
    public string? ConfirmedEventCode { get; set; }

    // Offering-specific: columns that carry Person references
    public List<ParticipantColumnMapping> ParticipantMappings { get; set; } = new();

    /// <summary>
    /// The role assigned to all persons imported on this pass.
    /// </summary>
    public int DefaultPersonRole { get; set; } = (int)AppRole.Participant;
}

/// <summary>
/// One issue raised while parsing a source row. SourceRow keeps the raw values, keyed by header, so
/// the row can be shown back to the user.
/// </summary>
public class ImportRowError
{
    /// <summary>
    /// Data rows are numbered from 1, as stated in FlatImportResultDto.RowErrors.
    /// </summary>
    public int RowIndex { get; set; }
    public Dictionary<string, string> SourceRow { get; set; } = new();
    public string Message { get; set; } = string.Empty;
    /// <summary>"Error" = row skipped; "Warning" = inferred / non-blocking issue.</summary>
    public string Severity { get; set; } = "Error";
    /// <summary>The canonical field this issue relates to, if applicable.</summary>
    public string? Field { get; set; }
}

public class ImportChangeDto
{
    public string Id { get; set; } = string.Empty;
    public string EntityType { get; set; } = string.Empty;
    public string SourceId { get; set; } = string.Empty;
    public string? EntityId { get; set; }
    public List<FieldChange> FieldChanges { get; set; } = new();
    public string Status { get; set; } = "Pending";
    public string? ConnectorId { get; set; }
    public string? EventCode { get; set; }
    public long CreatedAt { get; set; }
}

public class FieldChange
{
    public string Field { get; set; } = string.Empty;
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    /// <summary>
    /// A free-text level defaulting to "Medium". Nothing here checks the value.
    /// </summary>
    public string Importance { get; set; } = "Medium";
}

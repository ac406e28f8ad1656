namespace EvmeVan.Core.DTOs.Import;

/// <summary>
/// Maps one source field to one target field, optionally through a transform expression such as
/// "lookup(...)", "split(...)" or "parsedate(...)".
/// </summary>
public class FieldMappingRule
{
    public string SourceField { get; set; } = string.Empty;
    public string TargetField { get; set; } = string.Empty;
    public string? Transform { get; set; }
    public string Importance { get; set; } = "Medium";
}

/// <summary>
/// A connector's field-mapping configuration for one entity; ConnectorDto.EntityMappings holds it
/// as JSON.
/// </summary>
public class EntityMappingConfig
{
    public List<FieldMappingRule>? FieldMappings { get; set; }
}

/// <summary>
/// A source row after the mapping rules ran: target field values plus the warnings raised.
/// </summary>
public class MappedRow
{
    public Dictionary<string, string?> Fields { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// A source column carrying a person reference of an offering row. GroupName null is the default
/// group; Role is an ItemParticipantType name (default Speaker).
/// </summary>
public class ParticipantColumnMapping
{
    public string? GroupName { get; set; }
    public string SourceColumn { get; set; } = string.Empty;
    public string TargetField { get; set; } = string.Empty;
    public string? Role { get; set; }
    public bool IsPrimary { get; set; }
}

/// <summary>
/// Maps a source column header to the target canonical field of a flat import.
/// </summary>
public class FlatImportColumnMapping
{
    public string SourceColumn { get; set; } = string.Empty;
    /// <summary>
    /// Entity type and field joined by a dot, e.g. "Session.Title" or "Person.Email".
    /// </summary>
    public string TargetField { get; set; } = string.Empty;
}

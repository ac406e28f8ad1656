namespace EvmeVan.Core.DTOs;

/// <summary>
/// Represents a single changed field within a data-change entry.
/// </summary>
public record ChangeFieldDiff(string Field, string From, string To);

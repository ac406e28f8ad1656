using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services;

/// <summary>
/// Validates a mapped row against entity-type rules.
/// Returns empty list when the row is clean. Returns one ImportRowError per violated rule.
/// </summary>
public interface IValidationEngine
{
    /// <summary>
    /// Checks one mapped row against the rules for its entity type; an empty list means the row
    /// passed.
    /// </summary>
    Task<List<ImportRowError>> ValidateRowAsync(
        string entityType,
        MappedRow row,
        string eventCode);
}

/*
 * Maps one source row through field rules for a time zone, and evaluates a transform expression
 * against a row.
 */
using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services;

public interface IMappingEngine
{
    Task<MappedRow> MapRowAsync(Dictionary<string, string?> sourceRow, List<FieldMappingRule> rules, string timezone);

    string EvaluateTransform(string expression, Dictionary<string, string?> sourceRow);
}

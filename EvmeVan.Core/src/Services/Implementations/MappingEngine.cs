/*
 * Maps one raw import row onto target field names using a list of rules. Each rule is either a
 * direct column copy or a one-level transform such as lookup, split, trim, upper, lower or
 * parsedate. Rules run in list order, and a failing transform becomes a warning while the rule
 * falls back to a direct copy. Source columns that no rule produced are then copied through
 * unchanged. Column names match case-insensitively, and the timezone is used only by parsedate.
 */
using System.Globalization;
using EvmeVan.Core.DTOs.Import;
using TimeZoneConverter;

namespace EvmeVan.Core.Services.Implementations;

/// <inheritdoc cref="EvmeVan.Core.Services.IMappingEngine" />
public class MappingEngine : EvmeVan.Core.Services.IMappingEngine
{
    /// <inheritdoc />
    public Task<MappedRow> MapRowAsync(
        Dictionary<string, string?> sourceRow,
        List<FieldMappingRule> rules,
        string timezone)
    {
        // The method runs synchronously; Fields collects output values and Warnings collects
        // transform failures.
        var result = new MappedRow();

        foreach (var rule in rules)
        {
            string? value;
            if (string.IsNullOrWhiteSpace(rule.Transform))
            {
                value = FindField(sourceRow, rule.SourceField);
            }
            else
            {
                try
                {
                    value = EvaluateTransformInternal(rule.Transform, sourceRow, timezone);
                }
                catch (Exception ex)
                {
                    result.Warnings.Add($"Transform failed for rule '{rule.SourceField}→{rule.TargetField}': {ex.Message}");
                    // The fallback reads SourceField directly, so a rule whose transform throws
                    // still yields the raw column value.
                    value = FindField(sourceRow, rule.SourceField);
                }
            }
            // Only overwrite if value is non-empty OR the field doesn't yet exist
            // in result.Fields. Stops a failed lookup() from stomping a field
            // resolved by a prior rule.
            if (!string.IsNullOrEmpty(value) || !result.Fields.ContainsKey(rule.TargetField))
                result.Fields[rule.TargetField] = value;
        }

        // Carry over unmapped source columns as-is.
        foreach (var kv in sourceRow)
        {
            // A source column is copied only when its key is not already in Fields, including a
            // key a rule set to null.
            if (!result.Fields.ContainsKey(kv.Key))
                result.Fields[kv.Key] = kv.Value;
        }

        return Task.FromResult(result);
    }

    /// <inheritdoc />
    public string EvaluateTransform(string expression, Dictionary<string, string?> sourceRow)
        => EvaluateTransformInternal(expression, sourceRow, "UTC");

    // ── Internal runtime evaluator ────────────────────────────────────────

    private string EvaluateTransformInternal(
        string expression,
        Dictionary<string, string?> sourceRow,
        string timezone)
    {
        // The function is chosen by case-insensitive prefix, and anything else is read as a column
        // name. A nested call such as trim(upper(X)) looks up a column literally named upper(X).
        expression = expression.Trim();

        if (expression.StartsWith("lookup(", StringComparison.OrdinalIgnoreCase))
            return EvalLookup(expression, sourceRow);

        if (expression.StartsWith("split(", StringComparison.OrdinalIgnoreCase))
            return EvalSplit(expression, sourceRow);

        if (expression.StartsWith("trim(", StringComparison.OrdinalIgnoreCase))
            return EvalTrim(expression, sourceRow);

        if (expression.StartsWith("upper(", StringComparison.OrdinalIgnoreCase))
            return EvalUpper(expression, sourceRow);

        if (expression.StartsWith("lower(", StringComparison.OrdinalIgnoreCase))
            return EvalLower(expression, sourceRow);

        if (expression.StartsWith("parsedate(", StringComparison.OrdinalIgnoreCase))
            return EvalParseDate(expression, sourceRow, timezone);

        // Plain column reference
        return FindField(sourceRow, expression) ?? string.Empty;
    }

    // lookup(FieldName, ValueA=Result1, ValueB=Result2, default=Fallback)
    private static string EvalLookup(string expr, Dictionary<string, string?> sourceRow)
    {
        // Example: lookup(Type, K=Keynote, default=Other) gives Keynote when Type is k and Other
        // when it is Z; without a default it gives Z. The first matching key wins wherever default
        // sits. Arguments without = are ignored, and results cannot contain commas.
        var inner = StripWrapper(expr, "lookup(");
        var args = SplitArgs(inner);
        if (args.Length < 2) return string.Empty;

        var fieldName = args[0].Trim();
        var fieldValue = FindField(sourceRow, fieldName) ?? string.Empty;
        string? defaultResult = null;

        foreach (var arg in args.Skip(1))
        {
            var eq = arg.IndexOf('=');
            if (eq < 0) continue;
            var key = arg[..eq].Trim();
            var result = arg[(eq + 1)..].Trim();
            if (string.Equals(key, "default", StringComparison.OrdinalIgnoreCase))
                defaultResult = result;
            else if (string.Equals(key, fieldValue, StringComparison.OrdinalIgnoreCase))
                return result;
        }

        return defaultResult ?? fieldValue;
    }

    // split(FieldName, Delimiter, Index)  — Delimiter may be ","
    private static string EvalSplit(string expr, Dictionary<string, string?> sourceRow)
    {
        var inner = StripWrapper(expr, "split(");
        // Splitting stops at three parts, so the third part keeps any leading comma. The delimiter
        // is not trimmed: split(Speakers,;,1) on A; B; C gives B, but a space before the semicolon
        // would become part of the delimiter.
        var parts = inner.Split(',', 3);
        if (parts.Length < 3) return string.Empty;

        var fieldName = parts[0].Trim();
        string delimiter;
        string indexStr;

        // Handle empty delimiter that looks like ",,N" → delimiter = ","
        if (parts[1].Length == 0 && parts[2].StartsWith(','))
        {
            // For split(F,,,1) the parts are F, empty and ,1, and this branch turns them into a
            // comma delimiter and index 1.
            delimiter = ",";
            indexStr = parts[2][1..].Trim();
        }
        else
        {
            delimiter = parts[1];
            indexStr = parts[2].Trim();
        }

        // A non-numeric index, or one outside the segment range including a negative one, yields
        // an empty string.
        if (!int.TryParse(indexStr, out var index)) return string.Empty;

        var fieldValue = FindField(sourceRow, fieldName) ?? string.Empty;
        var segments = fieldValue.Split(delimiter);
        return index >= 0 && index < segments.Length ? segments[index].Trim() : string.Empty;
    }

    /// <summary>
    /// trim, upper and lower each take one field name; upper and lower use invariant casing, so
    /// results do not depend on the server locale.
    /// </summary>
    private static string EvalTrim(string expr, Dictionary<string, string?> sourceRow)
    {
        var fieldName = StripWrapper(expr, "trim(").Trim();
        return (FindField(sourceRow, fieldName) ?? string.Empty).Trim();
    }

    private static string EvalUpper(string expr, Dictionary<string, string?> sourceRow)
    {
        var fieldName = StripWrapper(expr, "upper(").Trim();
        return (FindField(sourceRow, fieldName) ?? string.Empty).ToUpperInvariant();
    }

    private static string EvalLower(string expr, Dictionary<string, string?> sourceRow)
    {
        var fieldName = StripWrapper(expr, "lower(").Trim();
        return (FindField(sourceRow, fieldName) ?? string.Empty).ToLowerInvariant();
    }

    // parsedate(FieldName, FormatString)
    private static string EvalParseDate(string expr, Dictionary<string, string?> sourceRow, string timezone)
    {
        var inner = StripWrapper(expr, "parsedate(");
        // Only the first comma separates the field from the format, so the format itself may
        // contain commas.
        var comma = inner.IndexOf(',');
        if (comma < 0) return string.Empty;

        var fieldName = inner[..comma].Trim();
        var format = inner[(comma + 1)..].Trim();
        var fieldValue = FindField(sourceRow, fieldName) ?? string.Empty;

        if (string.IsNullOrWhiteSpace(fieldValue)) return string.Empty;

        TimeZoneInfo tzInfo;
        // An unknown timezone name falls back to UTC instead of failing the transform.
        try { tzInfo = TZConvert.GetTimeZoneInfo(timezone); }
        catch { tzInfo = TimeZoneInfo.Utc; }

        // The rule's own format is tried first, then this fixed list, then general invariant
        // parsing; text that none of them accept gives an empty string.
        var formats = new[] { format, "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
                              "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "MM/dd/yyyy",
                              "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ssZ" };

        if (!DateTime.TryParseExact(fieldValue, formats, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal, out var dt))
        {
            if (!DateTime.TryParse(fieldValue, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out dt))
                return string.Empty;
        }

        // A parsed time without a zone marker is treated as local wall time in the zone, then
        // shifted to UTC; for example 10:00 in a UTC+2 zone becomes 08:00Z.
        var utc = dt.Kind == DateTimeKind.Utc
            ? dt
            : TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), tzInfo);
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    // ── Helpers ───────────────────────────────────────────────────────────

    /// <summary>Strips the outer wrapper, e.g. "lookup(A, B)" → "A, B".</summary>
    private static string StripWrapper(string expr, string prefix)
    {
        // The prefix is removed by length, relying on the caller's case-insensitive StartsWith
        // match. One trailing parenthesis is dropped, and a missing one is tolerated.
        var inner = expr[prefix.Length..];
        return inner.EndsWith(')') ? inner[..^1] : inner;
    }

    /// <summary>Splits args on commas.</summary>
    private static string[] SplitArgs(string inner)
        => inner.Split(',');

    /// <summary>Case-insensitive dictionary key lookup.</summary>
    private static string? FindField(Dictionary<string, string?> row, string fieldName)
    {
        // The exact key is tried first with the dictionary's comparer, then a case-insensitive
        // ordinal scan, where the first match in enumeration order wins. A missing field returns
        // null, which the transform helpers turn into empty strings.
        if (row.TryGetValue(fieldName, out var exact)) return exact;
        foreach (var kv in row)
            if (string.Equals(kv.Key, fieldName, StringComparison.OrdinalIgnoreCase))
                return kv.Value;
        return null;
    }
}

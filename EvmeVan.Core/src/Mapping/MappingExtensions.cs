using EvmeVan.Core.Enums;

using System;
using System.Linq;

namespace EvmeVan.Core.Mapping;

/// <summary>
/// Common mapping utilities for entity <-> DTO conversion.
/// Handles enum conversion, date conversion, null-safe operations, etc.
/// </summary>
public static class MappingExtensions
{
    /// <summary>
    /// Converts nullable int to bool (1 = true, 0 or null = false).
    /// </summary>
    public static bool IntToBool(this int? value)
        => value.HasValue && value.Value == 1;

    /// <summary>
    /// Converts bool to int (1 = true, 0 = false).
    /// </summary>
    public static int BoolToInt(this bool value)
        => value ? 1 : 0;

    /// <summary>
    /// Converts Unix timestamp to DateTimeOffset.
    /// </summary>
    public static DateTimeOffset? UnixToDateTimeOffset(this long? unixTimestamp)
    {
        // Zero and negative values count as "no date", so times before 1970 can never be read
        // back.
        if (!unixTimestamp.HasValue || unixTimestamp.Value <= 0)
            return null;

        return DateTimeOffset.FromUnixTimeSeconds(unixTimestamp.Value);
    }

    /// <summary>
    /// Converts a non-nullable Unix timestamp to DateTimeOffset, for extension-style calls.
    /// </summary>
    public static DateTimeOffset? UnixToDateTimeOffset(this long unixTimestamp)
        => UnixToDateTimeOffset((long?)unixTimestamp);

    /// <summary>
    /// Converts DateTimeOffset to Unix timestamp.
    /// </summary>
    public static long DateTimeOffsetToUnix(this DateTimeOffset? dateTimeOffset)
    {
        // Null becomes 0, which UnixToDateTimeOffset reads back as null.
        if (!dateTimeOffset.HasValue)
            return 0;

        return dateTimeOffset.Value.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Converts string to DateTimeOffset (for ISO 8601 dates).
    /// </summary>
    public static DateTimeOffset? Iso8601ToDateTimeOffset(this string? iso8601String)
    {
        if (string.IsNullOrWhiteSpace(iso8601String))
            return null;

        // Parsing uses the current culture and treats a string without an offset as local time.
        if (DateTimeOffset.TryParse(iso8601String, out var result))
            return result;

        return null;
    }

    /// <summary>
    /// Safely converts nullable int to enum, returns default if not matching.
    /// </summary>
    public static TEnum IntToEnum<TEnum>(int? value, TEnum defaultValue = default)
        where TEnum : struct, Enum
    {
        if (!value.HasValue)
            return defaultValue;

        // A value with no matching enum member gives the default, so out-of-range stored numbers
        // never become unnamed enum values.
        if (!Enum.IsDefined(typeof(TEnum), value.Value))
            return defaultValue;

        // Boxing then unboxing needs the enum's underlying type to be int; an enum with any other
        // underlying type fails at runtime.
        return (TEnum)(object)value.Value;
    }

    /// <summary>
    /// Converts enum to int (null-safe).
    /// </summary>
    public static int EnumToInt<TEnum>(TEnum value)
        where TEnum : struct, Enum
        => (int)(object)value;

    /// <summary>
    /// Safely gets enum name from int, returns value as string if not defined.
    /// </summary>
    public static string GetEnumName<TEnum>(this TEnum value)
        where TEnum : struct, Enum
        => Enum.GetName(typeof(TEnum), value) ?? value.ToString();

    /// <summary>
    /// Converts platform int to Platform enum (null-safe).
    /// </summary>
    public static Platform IntToPlatform(this int? value)
        => IntToEnum(value, Platform.Unknown);

    /// <summary>
    /// Converts file format int to FileFormat enum (null-safe).
    /// </summary>
    public static FileFormat IntToFileFormat(this int? value)
        => IntToEnum(value, FileFormat.Unknown);

    /// <summary>
    /// Converts presentation status int to PresentationStatus enum (null-safe).
    /// </summary>
    public static PresentationStatus IntToPresentationStatus(this int? value)
        => IntToEnum(value, PresentationStatus.Unknown);

    /// <summary>
    /// Converts entity type int to EntityType enum (null-safe).
    /// </summary>
    public static EntityType IntToEntityType(int value)
        => IntToEnum((int?)value, EntityType.Unknown);

    /// <summary>
    /// Ensures nullable string is not null, returns empty string if null.
    /// </summary>
    public static string EnsureNotNull(string? value)
        => value ?? string.Empty;

    /// <summary>
    /// Generates a new UUID string for unique IDs.
    /// </summary>
    public static string NewGuidString()
        => Guid.NewGuid().ToString();

    /// <summary>
    /// Parses a string guid to Guid type, returns Guid.Empty if parse fails.
    /// </summary>
    public static bool TryParseGuid(string? value, out Guid result)
    {
        // Blank input returns false with Guid.Empty without trying to parse.
        if (string.IsNullOrWhiteSpace(value))
        {
            result = Guid.Empty;
            return false;
        }
        return Guid.TryParse(value, out result);
    }

    /// <summary>
    /// Gets current Unix timestamp in seconds.
    /// </summary>
    public static long GetCurrentUnixTimestamp()
        => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Creates a display name from first, last, and optional title.
    /// </summary>
    public static string CreateDisplayName(string firstName, string lastName, string? title = null)
    {
        // Trimming removes the space left when either name is empty, e.g. "" and "Smith" give
        // "Smith".
        var displayName = $"{firstName} {lastName}".Trim();
        return string.IsNullOrWhiteSpace(title) ? displayName : $"{title} {displayName}".Trim();
    }

    /// <summary>
    /// Trims string and returns null if empty after trim.
    /// </summary>
    public static string? TrimToNull(string? value)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Calculates duration in minutes from Unix timestamps.
    /// </summary>
    public static int? CalculateDurationMinutes(long? startUnix, long? endUnix)
    {
        if (!startUnix.HasValue || !endUnix.HasValue)
            return null;

        // Integer division rounds toward zero, so 119 seconds gives 1 minute and -90 gives -1; a
        // very long span overflows the int cast.
        return (int)((endUnix.Value - startUnix.Value) / 60);
    }

    /// <summary>
    /// Formats a list of strings as a comma-separated string.
    /// </summary>
    public static string? FormatList(IEnumerable<string>? values)
    {
        // Any() and Join each enumerate the input, so a one-pass sequence is read twice; if every
        // entry is blank the result is "" rather than null.
        if (values == null || !values.Any())
            return null;

        return string.Join(", ", values.Where(v => !string.IsNullOrWhiteSpace(v)));
    }

    /// <summary>
    /// Parses a comma-separated string to list of trimmed strings.
    /// </summary>
    public static List<string> ParseList(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return [];

        return value
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrEmpty(s))
            .ToList();
    }

    /// <summary>
    /// Safe parse string to int, returns null if parse fails.
    /// </summary>
    public static int? SafeParseInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Parsing uses the current culture.
        return int.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Safe parse string to double, returns null if parse fails.
    /// </summary>
    public static double? SafeParseDouble(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Parsing uses the current culture, so "1,5" and "1.5" can give different results on
        // different machines.
        return double.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Converts nullable int to nullable bool.
    /// 1 = true, 0 = false, null = null.
    /// </summary>
    public static bool? IntToNullableBool(int? value)
        => value.HasValue ? value.Value == 1 : null;

    /// <summary>
    /// Converts nullable bool to nullable int.
    /// true = 1, false = 0, null = null.
    /// </summary>
    public static int? BoolToNullableInt(bool? value)
        => value.HasValue ? (value.Value ? 1 : 0) : null;
}

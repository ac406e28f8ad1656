using System;

namespace EvmeVan.Data.Utilities;

/// <summary>
/// Utility class for converting between Unix timestamps and DateTime
/// All timestamps are stored in UTC as Unix time (seconds since January 1, 1970 UTC)
/// </summary>
public static class UnixTimeConverter
{
    /// <summary>
    /// Unix epoch (January 1, 1970 00:00:00 UTC)
    /// </summary>
    public static readonly DateTimeOffset UnixEpoch = new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Converts a DateTimeOffset to Unix time (seconds since Unix epoch)
    /// </summary>
    public static long ToUnixTimeSeconds(DateTimeOffset dateTime)
    {
        return dateTime.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Converts a DateTime to Unix time (seconds since Unix epoch)
    /// The DateTime is converted to UTC first
    /// </summary>
    public static long ToUnixTimeSeconds(DateTime dateTime)
    {
        // ToUniversalTime treats an Unspecified kind as local time, so pass UTC or Local
        // explicitly.
        var dateTimeOffset = new DateTimeOffset(dateTime.ToUniversalTime());
        return dateTimeOffset.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Converts a DateTimeOffset to Unix time milliseconds
    /// </summary>
    public static long ToUnixTimeMilliseconds(DateTimeOffset dateTime)
    {
        return dateTime.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Converts a DateTime to Unix time milliseconds
    /// The DateTime is converted to UTC first
    /// </summary>
    public static long ToUnixTimeMilliseconds(DateTime dateTime)
    {
        // Same rule as the seconds overload: an Unspecified kind is taken as local time.
        var dateTimeOffset = new DateTimeOffset(dateTime.ToUniversalTime());
        return dateTimeOffset.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Converts Unix time (seconds since Unix epoch) to DateTimeOffset in UTC
    /// </summary>
    public static DateTimeOffset FromUnixTimeSeconds(long unixTimeSeconds)
    {
        // Out-of-range input throws ArgumentOutOfRangeException; valid seconds span years 0001 to
        // 9999.
        return DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds);
    }

    /// <summary>
    /// Converts Unix time milliseconds to DateTimeOffset in UTC
    /// </summary>
    public static DateTimeOffset FromUnixTimeMilliseconds(long unixTimeMilliseconds)
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMilliseconds);
    }

    /// <summary>
    /// Gets the current time as Unix timestamp (seconds)
    /// </summary>
    public static long GetCurrentUnixTimeSeconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Gets the current time as Unix timestamp (milliseconds)
    /// </summary>
    public static long GetCurrentUnixTimeMilliseconds()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Converts a nullable Unix timestamp to DateTimeOffset in UTC
    /// </summary>
    public static DateTimeOffset? FromUnixTimeSecondsNullable(long? unixTimeSeconds)
    {
        // Null maps to null; 0 maps to the epoch, not to null.
        return unixTimeSeconds.HasValue 
            ? DateTimeOffset.FromUnixTimeSeconds(unixTimeSeconds.Value)
            : null;
    }

    /// <summary>
    /// Converts a nullable Unix timestamp (milliseconds) to DateTimeOffset in UTC
    /// </summary>
    public static DateTimeOffset? FromUnixTimeMillisecondsNullable(long? unixTimeMilliseconds)
    {
        return unixTimeMilliseconds.HasValue 
            ? DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMilliseconds.Value)
            : null;
    }

    /// <summary>
    /// Converts a nullable DateTimeOffset to Unix timestamp (seconds)
    /// </summary>
    public static long? ToUnixTimeSecondsNullable(DateTimeOffset? dateTime)
    {
        // Seconds truncate toward the epoch, so sub-second precision is lost.
        return dateTime?.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Converts a nullable DateTimeOffset to Unix timestamp (milliseconds)
    /// </summary>
    public static long? ToUnixTimeMillisecondsNullable(DateTimeOffset? dateTime)
    {
        return dateTime?.ToUnixTimeMilliseconds();
    }
}

namespace EvmeVan.Core.Services;

/// <summary>
/// Time zone service interface
/// Provides timezone operations and IANA time zone list retrieval
/// </summary>
public interface ITimeZoneService
{
    /// <summary>
    /// Get all IANA time zones with metadata
    /// </summary>
    List<TimeZoneItem> GetAllTimeZones();

    /// <summary>
    /// Convert a local time to UTC using specific timezone
    /// </summary>
    DateTimeOffset ConvertToUtc(DateTimeOffset localTime, string ianaTimeZoneId);

    /// <summary>
    /// Convert UTC time to local time in specific timezone
    /// </summary>
    DateTimeOffset ConvertFromUtc(DateTimeOffset utcTime, string ianaTimeZoneId);

    /// <summary>
    /// Get timezone display name (handles DST automatically)
    /// </summary>
    string GetTimeZoneDisplayName(string ianaTimeZoneId);

    /// <summary>
    /// Check if timezone is valid
    /// </summary>
    bool IsValidTimeZone(string ianaTimeZoneId);
}

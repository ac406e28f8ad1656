using TimeZoneConverter;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// IANA time zone conversions over the TimeZoneConverter package, so the same zone ids work on
/// Windows and Linux hosts.
/// </summary>
public class TimeZoneService : ITimeZoneService
{
    /// <inheritdoc />
    public List<TimeZoneItem> GetAllTimeZones() =>
        TZConvert.KnownIanaTimeZoneNames
            .Where(IsValidTimeZone)
            .Order(StringComparer.Ordinal)
            .Select(id => new TimeZoneItem { Id = id, DisplayName = GetTimeZoneDisplayName(id) })
            .ToList();

    /// <inheritdoc />
    public DateTimeOffset ConvertToUtc(DateTimeOffset localTime, string ianaTimeZoneId)
    {
        // The clock time of localTime is read as wall-clock time in the zone; its own offset is ignored.
        var tz = TZConvert.GetTimeZoneInfo(ianaTimeZoneId);
        var wallClock = DateTime.SpecifyKind(localTime.DateTime, DateTimeKind.Unspecified);
        return new DateTimeOffset(wallClock, tz.GetUtcOffset(wallClock)).ToUniversalTime();
    }

    /// <inheritdoc />
    public DateTimeOffset ConvertFromUtc(DateTimeOffset utcTime, string ianaTimeZoneId)
    {
        var tz = TZConvert.GetTimeZoneInfo(ianaTimeZoneId);
        return TimeZoneInfo.ConvertTime(utcTime, tz);
    }

    /// <inheritdoc />
    public string GetTimeZoneDisplayName(string ianaTimeZoneId)
    {
        var tz = TZConvert.GetTimeZoneInfo(ianaTimeZoneId);
        return tz.IsDaylightSavingTime(DateTimeOffset.UtcNow) ? tz.DaylightName : tz.StandardName;
    }

    /// <inheritdoc />
    public bool IsValidTimeZone(string ianaTimeZoneId) =>
        !string.IsNullOrWhiteSpace(ianaTimeZoneId) && TZConvert.TryGetTimeZoneInfo(ianaTimeZoneId, out _);
}

namespace EvmeVan.Core.Services;

/// <summary>
/// One entry of the IANA time zone list returned by ITimeZoneService.
/// </summary>
public class TimeZoneItem
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}

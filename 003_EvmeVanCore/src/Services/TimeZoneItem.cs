namespace EvmeVan.Core.Services;

/// <summary>
/// One entry of the IANA time zone list returned by ITimeZoneService.
/// </summary>
public class TimeZoneItem
{
}

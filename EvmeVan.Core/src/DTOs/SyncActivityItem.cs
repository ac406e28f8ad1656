namespace EvmeVan.Core.DTOs;

public class SyncActivityItem
{
    public string TrackingId { get; init; }
    public long Timestamp { get; init; }
    /// <summary>
    /// Timestamp is read as Unix seconds, not milliseconds. For example, 1700000000 is a date in
    /// 2023.
    /// </summary>
    public DateTimeOffset When => DateTimeOffset.FromUnixTimeSeconds(Timestamp);
    public string? EventCode { get; init; }
    public string EntityType { get; init; }
    public string EntityId { get; init; } = null!;
    public string Operation { get; init; }

    /// <summary>
    /// Who caused this record to arrive at this server.
    /// - null = local change (created or edited on this machine)
    /// - ServerCode string = inbound from a remote peer
    /// </summary>
    public string? SourceServerCode { get; init; }

    /// <summary>True when the record arrived from a remote server rather than being locally authored.</summary>
    public bool IsInbound => !string.IsNullOrEmpty(SourceServerCode);

    public string? SnapshotJson { get; init; }
    public string? EntityTitle { get; init; }

    /// <summary>Display label for the source: local, a ServerCode, or a parsed host name from a URL.</summary>
    public string SourceLabel => FormatSourceLabel(SourceServerCode);

    /// <summary>
    /// Null or whitespace shows as "Local". A value starting with "http" is reduced to its host
    /// when it parses as an absolute URI. Anything else, including a URL that fails to parse, is
    /// shown unchanged.
    /// </summary>
    private static string FormatSourceLabel(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "Local";
        // Any value with an "http" prefix is tried, including "https". A bare server code that
        // happens to start with "http" is also tried, and falls back to itself if parsing fails.
        if (raw.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try { return new Uri(raw).Host; }
            catch { /* fall through */ }
        }
        return raw;
    }
}

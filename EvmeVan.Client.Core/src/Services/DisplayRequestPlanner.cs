/*
 * Maps a display request's path and query to the cache key and content type under which
 * DisplayCacheService stores that resource, or returns null when nothing matches. Paths are
 * matched by case-insensitive suffix, so any prefix before "/display/" or "/api/views/" is
 * accepted. Data keys are rebuilt from query values with the same character filter the cache uses,
 * so a request and a refresh for the same room or event name the same file. Two further helpers
 * recognize the local views and local file-listing endpoints.
 */
namespace EvmeVan.Client.Core.Services;

public static class DisplayRequestPlanner
{
    public sealed record Plan(string CacheKey, string ContentType);

    public static Plan? ForRequest(string pathAndQuery)
    {
        // Only the first '?' splits path from query; an absent query leaves an empty string.
        var queryStart = pathAndQuery.IndexOf('?');
        var path = queryStart < 0 ? pathAndQuery : pathAndQuery[..queryStart];
        var query = queryStart < 0 ? "" : pathAndQuery[(queryStart + 1)..];

        if (path.EndsWith("/display/room.html", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/room.html", "text/html");
        if (path.EndsWith("/display/signage.html", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/signage.html", "text/html");
        if (path.EndsWith("/display/checklist.html", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/checklist.html", "text/html");
        if (path.EndsWith("/display/view-renderer.js", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/view-renderer.js", "text/javascript");
        if (path.EndsWith("/display/lib/signalr.min.js", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/lib/signalr.min.js", "text/javascript");
        if (path.EndsWith("/display/lib/hls.light.min.js", StringComparison.OrdinalIgnoreCase))
            return new Plan("display/lib/hls.light.min.js", "text/javascript");

        if (path.EndsWith("/api/views/roomdata", StringComparison.OrdinalIgnoreCase))
        {
            // roomId is preferred over roomCode; RefreshAsync names the file by the room code it
            // was given, so a roomId request finds it only when the two match after filtering.
            var requested = QueryValue(query, "roomId") ?? QueryValue(query, "roomCode");
            return requested == null
                ? null
                : new Plan($"data/roomdata-{Sanitize(requested)}.json", "application/json");
        }

        if (path.EndsWith("/api/views/signagedata", StringComparison.OrdinalIgnoreCase))
        {
            // roomId, then roomCode, then eventCode, mirroring the scope choice in
            // RefreshSignageAsync.
            var requested = QueryValue(query, "roomId") ?? QueryValue(query, "roomCode") ?? QueryValue(query, "eventCode");
            return requested == null
                ? null
                : new Plan($"data/signagedata-{Sanitize(requested)}.json", "application/json");
        }
        if (path.EndsWith("/api/views/resolve", StringComparison.OrdinalIgnoreCase))
        {
            // kind defaults to "room" and is lowercased, so "kind=Signage&eventCode=E1" maps to
            // "data/resolve-signage-E1.json".
            var kind = (QueryValue(query, "kind") ?? "room").ToLowerInvariant();
            var scope = QueryValue(query, "roomId") ?? QueryValue(query, "roomCode") ?? QueryValue(query, "eventCode");
            return scope == null ? null : new Plan($"data/resolve-{Sanitize(kind)}-{Sanitize(scope)}.json", "application/json");
        }

        return null;
    }

    /// <summary>
    /// Match "/api/views/local/&lt;kind&gt;" or "/api/views/local/&lt;kind&gt;/&lt;subpath&gt;"
    /// and return the lowercased kind, or null if the path doesn't match.
    /// </summary>
    public static string? ThemeKindForRequest(string pathAndQuery)
    {
        const string marker = "/api/views/local/";
        var markerIndex = pathAndQuery.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (markerIndex < 0) return null;
        // Returns everything after the marker with surrounding slashes removed, so
        // "/api/views/local/Theme/" gives "theme".
        var rest = pathAndQuery[(markerIndex + marker.Length)..].Trim('/');
        // Strip any query string so
        // "/api/views/local/stream?fileId=..." still yields just "stream".
        var queryIndex = rest.IndexOf('?');
        if (queryIndex >= 0) rest = rest[..queryIndex];
        // A bare "/api/views/local/" yields null.
        return rest.Length == 0 ? null : rest.ToLowerInvariant();
    }

    /// <summary>True when the request matches the file-listing endpoint.</summary>
    public static bool IsLocalFilesRequest(string pathAndQuery)
    {
        var queryStart = pathAndQuery.IndexOf('?');
        var path = queryStart < 0 ? pathAndQuery : pathAndQuery[..queryStart];
        return path.EndsWith("/api/views/localfiles", StringComparison.OrdinalIgnoreCase);
    }

    private static string? QueryValue(string query, string name)
    {
        // Pairs without '=' or with an empty name are skipped; the first pair whose name matches,
        // ignoring case, wins and its value is unescaped.
        foreach (var pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            if (equals > 0 && string.Equals(pair[..equals], name, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(pair[(equals + 1)..]);
        }
        return null;
    }

    /// <summary>
    /// Must stay identical to DisplayCacheService.Sanitize, or lookups would miss the files the
    /// refresh writes.
    /// </summary>
    private static string Sanitize(string value) => new(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
}

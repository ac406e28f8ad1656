namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Pure routing for the kiosk media server: given the request path, the locally selected
/// files, per-person kiosk routes, and what is cached, decide which file to serve and how.
/// Kept free of WebView2 so every branch is unit-testable.
/// </summary>
public static class StationMediaRequestPlanner
{
    public const string LocalPrefix = "/api/stationmedia/local/";

    /// <summary>
    /// Returns the file to serve and its Cache-Control, or null when nothing local exists for
    /// the request.
    /// </summary>
    public static Plan? ForRequest(
        string uriAbsolutePath,
        IReadOnlyDictionary<string, string?>? localMedia,
        Func<string, string?> cachedPathForStoredName,
        Func<string, bool> fileExists)
    {
        // Per-person kiosk: /api/stationmedia/local/{route}. The route maps to that person's
        // assigned file; an unassigned person serves nothing.
        var localIdx = uriAbsolutePath.IndexOf(LocalPrefix, StringComparison.OrdinalIgnoreCase);
        if (localIdx >= 0)
        {
            // The route is everything after the prefix, slashes trimmed, e.g.
            // "/api/stationmedia/local/jane/" gives "jane"; lookup case depends on the
            // dictionary's comparer.
            var route = uriAbsolutePath[(localIdx + LocalPrefix.Length)..].Trim('/');
            if (localMedia != null
                && localMedia.TryGetValue(route, out var personFile)
                && !string.IsNullOrWhiteSpace(personFile)
                && fileExists(personFile))
                return new Plan(personFile, "no-store");
            // A local-route miss returns null without falling back to the stored-name cache.
            return null;
        }

        var fileName = Path.GetFileName(uriAbsolutePath);
        var cached = cachedPathForStoredName(fileName);
        return cached == null
            ? null
            : new Plan(cached, "public, max-age=31536000, immutable");
    }

    public sealed record Plan(string FilePath, string CacheControl);
}

/*
 * Downloads display pages, scripts, room or signage data and the images those payloads point to
 * from a hub into a local cache folder, and looks files up there by slash-separated cache key.
 * RefreshAsync and RefreshSignageAsync each pull the script and page bundle first, then the data
 * payload, then scan that payload for image paths; the room path also reads eventCode from its
 * payload to fetch the resolved layout. Every failed fetch becomes a false result instead of an
 * exception. Keys built from room or event codes pass through Sanitize, and TryGetCachedFile
 * refuses keys that resolve outside the cache folder.
 */
using System.Net.Http;
using System.Text.Json;

namespace EvmeVan.Client.Core.Services;

public class DisplayCacheService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    private readonly string _cacheDir;

    public DisplayCacheService(HttpClient httpClient, string hubUrl, string cacheDirectory)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
        // All cache keys are relative to this "displaycache" subfolder of the given directory.
        _cacheDir = Path.Combine(cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory)), "displaycache");
        // FetchToCacheAsync never creates folders, so File.Create would fail without these;
        // creating "display/lib" also creates "display". The "images" folder is instead made per
        // image in CacheImagesFromPayloadAsync.
        Directory.CreateDirectory(Path.Combine(_cacheDir, "display", "lib"));
        Directory.CreateDirectory(Path.Combine(_cacheDir, "data"));
    }

    private static readonly string[] BundleKeys =
    {
        "display/room.html", "display/signage.html", "display/checklist.html",
        "display/view-renderer.js", "display/lib/signalr.min.js", "display/lib/hls.light.min.js",
    };

    /// <summary>
    /// Pull the live HTML/JS bundle plus the RoomData and its resolved layout for the
    /// assigned room. Returns false when any fetch fails — the next refresh retries.
    /// </summary>
    public async Task<bool> RefreshAsync(string roomCode, CancellationToken ct = default)
    {
        // Using &= runs every fetch even after one fails, so one bad download does not stop the
        // rest; the result is true only if all of them succeeded.
        var allOk = true;
        allOk &= await FetchToCacheAsync("/" + "display/room.html", "display/room.html", ct);
        allOk &= await FetchToCacheAsync("/" + "display/signage.html", "display/signage.html", ct);
        allOk &= await FetchToCacheAsync("/" + "display/checklist.html", "display/checklist.html", ct);
        allOk &= await FetchToCacheAsync("/" + "display/view-renderer.js", "display/view-renderer.js", ct);
        allOk &= await FetchToCacheAsync("/" + "display/lib/signalr.min.js", "display/lib/signalr.min.js", ct);
        allOk &= await FetchToCacheAsync("/" + "display/lib/hls.light.min.js", "display/lib/hls.light.min.js", ct);

        // With no room code only the shared bundle is refreshed.
        if (string.IsNullOrWhiteSpace(roomCode))
            return allOk;

        // The filtered code names the file while the raw code, escaped, goes in the URL: "A 1"
        // gives key "data/roomdata-A1.json" and query "roomCode=A%201".
        var room = Sanitize(roomCode);
        var roomDataKey = $"data/roomdata-{room}.json";
        allOk &= await FetchToCacheAsync($"/api/views/roomdata?roomCode={Uri.EscapeDataString(roomCode)}", roomDataKey, ct);
        // Image download results do not affect allOk.
        await CacheImagesFromPayloadAsync(roomDataKey, ct);

        // Reads whatever room data is on disk, which may be an older copy if the fetch above
        // failed; when no eventCode can be read the layout fetch is skipped without lowering
        // allOk.
        var eventCode = TryReadEventCode(roomDataKey);
        if (eventCode != null)
            allOk &= await FetchToCacheAsync($"/api/views/resolve?kind=Room&eventCode={Uri.EscapeDataString(eventCode)}&roomId={Uri.EscapeDataString(roomCode)}", $"data/resolve-room-{room}.json", ct);

        return allOk;
    }

    public async Task<bool> RefreshSignageAsync(string eventCode, string? roomCode = null, CancellationToken ct = default)
    {
        var allOk = true;
        foreach (var key in BundleKeys)
            allOk &= await FetchToCacheAsync("/" + key, key, ct);
        // The room code, when given, takes precedence over the event code and names both the
        // signage data and the resolve files.
        var scope = Sanitize(string.IsNullOrWhiteSpace(roomCode) ? eventCode : roomCode);
        // If filtering leaves nothing, for example a code made only of slashes, no data is
        // fetched.
        if (scope.Length == 0) return allOk;
        // The hub is asked by roomId when a room is given and by eventCode otherwise, the same
        // order DisplayRequestPlanner uses to rebuild this key.
        allOk &= await FetchToCacheAsync($"/api/views/signagedata?{(string.IsNullOrWhiteSpace(roomCode) ? "eventCode=" + Uri.EscapeDataString(eventCode) : "roomId=" + Uri.EscapeDataString(roomCode))}", $"data/signagedata-{scope}.json", ct);
        await CacheImagesFromPayloadAsync($"data/signagedata-{scope}.json", ct);
        // The event code is always sent; roomId is added only when a room code is given.
        allOk &= await FetchToCacheAsync($"/api/views/resolve?kind=Signage&eventCode={Uri.EscapeDataString(eventCode)}{(string.IsNullOrWhiteSpace(roomCode) ? "" : "&roomId=" + Uri.EscapeDataString(roomCode))}", $"data/resolve-signage-{scope}.json", ct);
        return allOk;
    }

    private async Task CacheImagesFromPayloadAsync(string payloadKey, CancellationToken ct)
    {
        // A missing or unparsable payload simply means no images are fetched.
        var payload = TryGetCachedFile(payloadKey);
        if (payload == null)
            return;
        List<string> uris;
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(payload));
            uris = new List<string>();
            CollectImageUris(document.RootElement, uris);
        }
        catch
        {
            return;
        }
        // Distinct stops the same path being downloaded twice in one pass.
        foreach (var uri in uris.Distinct())
        {
            var key = ImageCacheKey(uri);
            // An image already on disk is never downloaded again by this method.
            if (TryGetCachedFile(key) != null)
                continue;
            try
            {
                using var response = await _httpClient.GetAsync(_hubUrl + uri, ct);
                if (!response.IsSuccessStatusCode)
                    continue;
                // Written straight to the target without a temp file; the sidecar ".ct" file holds
                // the media type, defaulting to image/jpeg when the response has none.
                var target = Path.Combine(_cacheDir, key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var file = File.Create(target);
                await response.Content.CopyToAsync(file, ct);
                File.WriteAllText(target + ".ct", response.Content.Headers.ContentType?.MediaType ?? "image/jpeg");
            }
            catch
            {
                // A later pull retries.
            }
        }
    }

    /// <summary>
    /// Walks objects and arrays recursively; a photoUri or thumbnailUri string starting with '/' is
    /// collected and not descended into, while every other property value is searched further.
    /// </summary>
    private static void CollectImageUris(JsonElement element, List<string> uris)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    if ((property.Name == "photoUri" || property.Name == "thumbnailUri")
                        && property.Value.ValueKind == JsonValueKind.String)
                    {
                        var uri = property.Value.GetString();
                        if (uri is { Length: > 0 } && uri.StartsWith('/'))
                        {
                            uris.Add(uri);
                            continue;
                        }
                    }
                    CollectImageUris(property.Value, uris);
                }
                break;
            case JsonValueKind.Array:
                foreach (var child in element.EnumerateArray())
                    CollectImageUris(child, uris);
                break;
        }
    }

    /// <summary>
    /// Drops the query, then keeps only letters, digits, '-', '.' and '_', so slashes vanish:
    /// "/files/a/b.png?v=2" becomes "images/filesab.png". Because the query is dropped, lookups
    /// with any query find the same file.
    /// </summary>
    public static string ImageCacheKey(string uriPath)
    {
        var query = uriPath.IndexOf('?');
        var path = query < 0 ? uriPath : uriPath[..query];
        return "images/" + new string(path.Where(c =>
            char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
    }

    /// <summary>Disk path and content type for a cached board image, or null if absent.</summary>
    public (string FilePath, string ContentType)? TryGetCachedImage(string uriPathAndQuery)
    {
        var file = TryGetCachedFile(ImageCacheKey(uriPathAndQuery));
        if (file == null)
            return null;
        var contentTypeFile = file + ".ct";
        var contentType = File.Exists(contentTypeFile)
            ? File.ReadAllText(contentTypeFile)
            : "image/jpeg";
        return (file, contentType);
    }

    public string? TryGetCachedFile(string cacheKey)
    {
        var full = Path.GetFullPath(Path.Combine(_cacheDir, cacheKey.Replace('/', Path.DirectorySeparatorChar)));
        // Keys that resolve outside the cache folder, e.g. with "..", return null instead of a
        // file path; the separator keeps a sibling folder such as "displaycache2" out.
        if (!full.StartsWith(Path.GetFullPath(_cacheDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            return null;
        return File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Returns false on a non-success status, a network error, cancellation or a disk error.
    /// </summary>
    private async Task<bool> FetchToCacheAsync(string relativeUrl, string cacheKey, CancellationToken ct)
    {
        try
        {
            using var response = await _httpClient.GetAsync(_hubUrl + relativeUrl, ct);
            if (!response.IsSuccessStatusCode)
                return false;

            var target = Path.Combine(_cacheDir, cacheKey.Replace('/', Path.DirectorySeparatorChar));
            // Downloading into a ".tmp" file and moving it over the target means readers never see
            // a half-written file, and the previous copy survives a failed download.
            var temp = target + ".tmp";
            using (var file = File.Create(temp))
                await response.Content.CopyToAsync(file, ct);
            File.Move(temp, target, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null when the file is missing, is not valid JSON, or has no string eventCode, since
    /// GetString throws on other kinds and the catch turns that into null.
    /// </summary>
    private string? TryReadEventCode(string roomDataKey)
    {
        try
        {
            var file = TryGetCachedFile(roomDataKey);
            if (file == null)
                return null;
            using var document = JsonDocument.Parse(File.ReadAllText(file));
            return document.RootElement.TryGetProperty("eventCode", out var value)
                ? value.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_', so dots and slashes cannot reach file names;
    /// DisplayRequestPlanner.Sanitize uses the same filter so request lookups land on the same
    /// keys.
    /// </summary>
    private static string Sanitize(string value) => new(value.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
}

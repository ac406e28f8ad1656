using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Caches the event's station-media assets locally, like <see cref="RoomFileCacheService"/> does
/// for presentation files, so media is served from the local cache rather than streamed from the
/// hub. The cache is keyed by the hub's stored file name. Refresh is opportunistic — failures
/// keep serving whatever is already cached.
/// </summary>
public class StationMediaCacheService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    private readonly string _mediaDir;
    private readonly string _manifestPath;
    private List<ManifestEntry> _manifest = new();
    private readonly object _lock = new();

    public StationMediaCacheService(HttpClient httpClient, string hubUrl, string cacheDirectory)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Asset URIs are appended directly to this, so the trailing slash must go.
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
        _mediaDir = Path.Combine(cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory)), "media");
        _manifestPath = Path.Combine(_mediaDir, "manifest.json");
        // Created up front so temp files and the manifest can be written without further checks.
        Directory.CreateDirectory(_mediaDir);
        LoadPersistedManifest();
    }

    public class ManifestEntry
    {
        [JsonPropertyName("slotName")] public string SlotName { get; set; } = "";
        [JsonPropertyName("fileName")] public string? FileName { get; set; }
        [JsonPropertyName("uri")] public string Uri { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    }

    /// <summary>The manifest as last resolved (persisted locally so it survives a restart offline).</summary>
    public IReadOnlyList<ManifestEntry> Manifest
    {
        // Returns a copy so callers never see the list swapped or enumerate it under the lock.
        get { lock (_lock) return _manifest.ToList(); }
    }

    /// <summary>
    /// Resolves the event's station-media manifest from the hub and downloads any asset not yet in
    /// the local cache. Returns true if the manifest was refreshed this round.
    /// </summary>
    public async Task<bool> RefreshAsync(string eventCode, string? roomId = null, string? sessionId = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(eventCode)) return false;

        try
        {
            var url = $"{_hubUrl}/api/stationmedia/resolve?eventCode={Uri.EscapeDataString(eventCode)}"
                      + (roomId == null ? "" : $"&roomId={Uri.EscapeDataString(roomId)}")
                      + (sessionId == null ? "" : $"&sessionId={Uri.EscapeDataString(sessionId)}");

            // Null means a non-success status; the previous manifest stays in force.
            var entries = await _httpClient.GetFromJsonSafeAsync(url, ct);
            if (entries == null) return false;

            // Any download exception aborts the whole round before the manifest is replaced, so
            // the persisted manifest never names assets from a half-finished round; a hub error
            // status or checksum mismatch only skips that asset.
            foreach (var entry in entries)
                await EnsureCachedAsync(entry, ct);

            // Swapped as a whole reference under the lock; readers copy it, so no partial state is
            // visible.
            lock (_lock) _manifest = entries;
            await File.WriteAllTextAsync(_manifestPath, JsonSerializer.Serialize(entries), ct);
            Console.WriteLine($"StationMediaCache: manifest refreshed — {entries.Count} slot(s)");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"StationMediaCache: refresh failed ({ex.Message}) — serving cached set");
            return false;
        }
    }

    /// <summary>Local path of a cached asset by its stored file name, or null if not cached.</summary>
    public string? TryGetCachedPath(string storedName)
    {
        // GetFileName strips any directory part so a request cannot reach outside the media
        // folder.
        var path = Path.Combine(_mediaDir, Path.GetFileName(storedName));
        return File.Exists(path) ? path : null;
    }

    private async Task EnsureCachedAsync(ManifestEntry entry, CancellationToken ct)
    {
        // The cache key is the last segment of the hub URI, e.g. "/media/ab12.mp4" gives
        // "ab12.mp4"; two URIs ending alike share one file.
        var storedName = Path.GetFileName(entry.Uri);
        var finalPath = Path.Combine(_mediaDir, storedName);
        // An existing file is never re-downloaded or re-checked, so the stored name must change
        // when content changes.
        if (File.Exists(finalPath)) return;

        var tempPath = finalPath + ".tmp";
        try
        {
            // ResponseHeadersRead streams the body to disk instead of buffering whole media files
            // in memory.
            using var response = await _httpClient.GetAsync(_hubUrl + entry.Uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"StationMediaCache: hub returned {(int)response.StatusCode} for {entry.SlotName}");
                return;
            }

            string sha256;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var file = File.Create(tempPath))
            using (var hashing = new CryptoStream(file, sha, CryptoStreamMode.Write))
            {
                await response.Content.CopyToAsync(hashing, ct);
                // The final block must be flushed before Hash is read, otherwise it is null or
                // incomplete.
                await hashing.FlushFinalBlockAsync(ct);
                sha256 = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            }

            // An empty expected hash skips verification and accepts whatever was downloaded.
            if (!string.IsNullOrEmpty(entry.Sha256) &&
                !sha256.Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"StationMediaCache: checksum mismatch for {entry.SlotName} — discarded");
                File.Delete(tempPath);
                return;
            }

            // Writing to .tmp and moving last means a crash never leaves a partial file under the
            // final name that the File.Exists check above would accept.
            File.Move(tempPath, finalPath, overwrite: true);
            Console.WriteLine($"StationMediaCache: cached {entry.SlotName} ({storedName})");
        }
        catch
        {
            // The temp file is removed on any failure, then the error goes up to RefreshAsync.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    private void LoadPersistedManifest()
    {
        try
        {
            // A missing or corrupt manifest starts empty rather than failing construction.
            if (File.Exists(_manifestPath))
                _manifest = JsonSerializer.Deserialize<List<ManifestEntry>>(File.ReadAllText(_manifestPath)) ?? new();
        }
        catch { _manifest = new(); }
    }
}

internal static class StationMediaHttpExtensions
{
    public static async Task<List<StationMediaCacheService.ManifestEntry>?> GetFromJsonSafeAsync(
        this HttpClient client, string url, CancellationToken ct)
    {
        using var response = await client.GetAsync(url, ct);
        if (!response.IsSuccessStatusCode) return null;
        var json = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<List<StationMediaCacheService.ManifestEntry>>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
    }
}

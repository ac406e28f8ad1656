namespace EvmeVan.Client.Core.Services;

using System.Text.Json;

/// <summary>
/// Keeps the presenter computer's local cache filled with the current file of every presentation
/// scheduled for its rooms, fed by the hub's /api/views/roomdata. Cache files are addressed by
/// presentation id (cache\preview\{id}\*).
/// </summary>
public class RoomFileCacheService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    private readonly string _cacheDirectory;
    private readonly Func<string, CancellationToken, Task<string?>> _downloadCurrentFile;

    public RoomFileCacheService(
        HttpClient httpClient,
        string hubUrl,
        string cacheDirectory,
        Func<string, CancellationToken, Task<string?>> downloadCurrentFile)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Trailing slashes are trimmed so the "/api/..." paths appended below never produce a
        // double slash.
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
        _cacheDirectory = cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory));
        _downloadCurrentFile = downloadCurrentFile ?? throw new ArgumentNullException(nameof(downloadCurrentFile));
    }

    /// <summary>
    /// Fetches each room's schedule and downloads the current file of every uploaded presentation.
    /// A presentation already in the cache directory is only re-downloaded when force is set.
    /// Returns how many presentations were downloaded.
    /// </summary>
    public async Task<int> RefreshAsync(IEnumerable<string> roomCodes, bool force = false, CancellationToken ct = default)
    {
        var downloaded = 0;

        // Blank room codes are skipped rather than sent as an empty roomCode query.
        foreach (var roomCode in roomCodes.Where(r => !string.IsNullOrWhiteSpace(r)))
        {
            List<string> presentationIds;
            // A failed or malformed schedule for one room only skips that room; cancellation is
            // let through so the whole refresh stops.
            try
            {
                using var response = await _httpClient.GetAsync($"{_hubUrl}/api/views/roomdata?roomCode={Uri.EscapeDataString(roomCode)}", ct);
                // A non-success status skips the room silently, without the log line the catch
                // block writes.
                if (!response.IsSuccessStatusCode)
                    continue;

                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                // GetProperty throws KeyNotFoundException when "sessions", "presentations" or "id"
                // is missing, which lands in the catch and skips the whole room.
                presentationIds = doc.RootElement.GetProperty("sessions").EnumerateArray()
                    .SelectMany(s => s.GetProperty("presentations").EnumerateArray())
                    // Only files the hub actually holds.
                    .Where(p => p.TryGetProperty("fileLoaded", out var fl) && fl.GetBoolean())
                    .Select(p => p.GetProperty("id").GetString())
                    .Where(id => !string.IsNullOrEmpty(id))
                    .Select(id => id!)
                    .ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Console.WriteLine($"RoomFileCache: schedule fetch failed for {roomCode}: {ex.Message}");
                continue;
            }

            // A presentation scheduled in two rooms appears twice; after the first download
            // IsCached is true, so without force it is fetched once.
            foreach (var presentationId in presentationIds)
            {
                // Presence of any file counts as cached; a stale or partial file is only replaced
                // when force is set.
                if (!force && IsCached(presentationId))
                    continue;

                // The delegate owns the download and file placement; null means it failed, and the
                // loop goes on with the next id.
                var current = await _downloadCurrentFile(presentationId, ct);
                if (current != null)
                {
                    downloaded++;
                    Console.WriteLine($"RoomFileCache: cached {presentationId} → {Path.GetFileName(current)}");
                }
                else
                {
                    Console.WriteLine($"RoomFileCache: download failed for {presentationId}");
                }
            }
        }

        // The total counts every non-empty preview folder, including ones for presentations no
        // longer scheduled.
        Console.WriteLine($"RoomFileCache: refresh complete — {downloaded} downloaded, {CachedPresentationIds().Count} cached total");
        return downloaded;
    }

    /// <summary>True if any cached file exists for this presentation id.</summary>
    public bool IsCached(string presentationId)
    {
        var dir = Path.Combine(_cacheDirectory, "preview", presentationId);
        // An empty folder counts as not cached, so an interrupted download that left only the
        // directory is retried.
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir).Any();
    }

    /// <summary>Every presentation id currently cached.</summary>
    public IReadOnlyList<string> CachedPresentationIds()
    {
        var previewRoot = Path.Combine(_cacheDirectory, "preview");
        if (!Directory.Exists(previewRoot))
            return Array.Empty<string>();

        // Sorted ordinally by the default comparer so the list order is stable between calls.
        return Directory.EnumerateDirectories(previewRoot)
            .Where(d => Directory.EnumerateFiles(d).Any())
            .Select(Path.GetFileName)
            .Where(n => n != null)
            .Select(n => n!)
            .OrderBy(n => n)
            .ToList();
    }
}

/*
 * Fetches presentation data from the hub on demand. GetServerLocalPathAsync reads a "path" string
 * from the hub's JSON reply and returns it as given. GetCurrentFileAsync streams the current file
 * into "<cache>/preview/<presentationId>/", first clearing that folder, and names the file from
 * the response's Content-Disposition after SanitizeFileName keeps only a plain file name. Both
 * methods throw on a blank id, return null on HTTP, parse or I/O failures and let cancellation
 * propagate.
 */
using System.Net.Http;
using System.Text.Json;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Pull-only fetch of a presentation's current file from the hub:
/// GET /api/preview/file/{id}/current, written to a client-local cache path.
/// </summary>
public class PreviewFileService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    private readonly string _cacheDirectory;

    public PreviewFileService(HttpClient httpClient, string hubUrl, string cacheDirectory)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
        _cacheDirectory = cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory));
    }

    /// <summary>
    /// The absolute path the hub reports for this presentation's file, or null
    /// if it can't say (unsuccessful response, no path in the answer, or a
    /// transport failure).
    /// </summary>
    public async Task<string?> GetServerLocalPathAsync(
        string presentationId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(presentationId))
            throw new ArgumentException("Presentation id is required.", nameof(presentationId));

        // The catch filter lets OperationCanceledException, and its subclass
        // TaskCanceledException, escape instead of being turned into null.
        try
        {
            var url = $"{_hubUrl}/api/preview/file/{presentationId}/localpath";
            using var response = await _httpClient.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return null;

            // A non-JSON body, or a root that is not an object, throws here; the catch turns that
            // into null.
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var path = doc.RootElement.TryGetProperty("path", out var pathProp)
                ? pathProp.GetString()
                : null;

            // An empty or whitespace path is treated the same as a missing one.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"PreviewFileService: localpath probe failed for {presentationId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Returns the local cache path of the presentation's current file, or
    /// null if the hub has nothing to return or the fetch fails. Cancellation
    /// is not swallowed.
    /// </summary>
    public async Task<string?> GetCurrentFileAsync(string presentationId, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(presentationId))
            throw new ArgumentException("Presentation id is required.", nameof(presentationId));

        try
        {
            var url = $"{_hubUrl}/api/preview/file/{presentationId}/current";
            // Reading only the headers first lets the body be copied straight to disk instead of
            // being buffered in memory.
            using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"PreviewFileService: hub returned {(int)response.StatusCode} for {presentationId}");
                return null;
            }

            // The encoded FileNameStar form is preferred, with the plain FileName as fallback;
            // both may be absent.
            var rawFileName = response.Content.Headers.ContentDisposition?.FileNameStar
                              ?? response.Content.Headers.ContentDisposition?.FileName;
            var fileName = SanitizeFileName(rawFileName, presentationId);

            // Both paths are normalized, so an id like ".." resolves to the cache folder itself,
            // fails the prefix test below and returns null, while "abc" maps to ".../preview/abc"
            // and passes.
            var previewRoot = Path.GetFullPath(Path.Combine(_cacheDirectory, "preview"));
            var folder = Path.GetFullPath(Path.Combine(previewRoot, presentationId));
            if (!folder.StartsWith(previewRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                Console.WriteLine($"PreviewFileService: presentation id {presentationId} does not map inside the cache folder");
                return null;
            }
            // Clears earlier downloads so the folder holds only the latest file, whose name may
            // differ between versions.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
            Directory.CreateDirectory(folder);

            var localPath = Path.Combine(folder, fileName);
            // File.Create truncates any file of the same name; the stream is closed before the
            // path is returned, so the file is complete when the caller sees it.
            using (var fileStream = File.Create(localPath))
            {
                await response.Content.CopyToAsync(fileStream, ct);
            }

            return localPath;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Console.WriteLine($"PreviewFileService: failed to fetch current file for {presentationId}: {ex.Message}");
            return null;
        }
    }

    private static string SanitizeFileName(string? rawFileName, string presentationId)
    {
        // Header values can arrive quoted, so "\"deck.pptx\"" becomes deck.pptx; a missing or
        // blank name falls back to "<id>.bin".
        var trimmed = rawFileName?.Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(trimmed))
            return $"{presentationId}.bin";

        // Both separator kinds are unified so only the last segment is kept, e.g. "a\\b/deck.pptx"
        // becomes "deck.pptx".
        trimmed = trimmed.Replace('\\', '/');
        trimmed = trimmed[(trimmed.LastIndexOf('/') + 1)..];

        // Characters the current platform forbids in file names become underscores.
        foreach (var invalid in Path.GetInvalidFileNameChars())
            trimmed = trimmed.Replace(invalid, '_');

        // A name with no base part, e.g. ".pptx", becomes "<id>.pptx".
        return string.IsNullOrWhiteSpace(Path.GetFileNameWithoutExtension(trimmed))
            ? presentationId + Path.GetExtension(trimmed)
            : trimmed;
    }
}

/*
 * Keeps a per-event folder of presentation files, each named by its presentation id plus the
 * extension of its original file name. SyncManifestAsync fetches a room's manifest from the hub
 * and, for each entry, hashes any cached copy; it skips entries whose SHA-256 matches and
 * otherwise calls DownloadFileAsync, which checks the downloaded bytes against the manifest hash
 * before writing them. GetCachedFilePath and DownloadFileAsync both build paths through
 * GetCacheFilePath, so lookups and writes land on the same file. CleanupOldFilesAsync deletes
 * files under the event folder by last-write time. The download, sync and cleanup methods catch
 * exceptions, log them to the console and return false, an unsuccessful result or the count so
 * far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Handles local file caching for presentations.
/// Downloads files from /api/filesync/download/{id}.
/// </summary>
public class FileCacheService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;
    /// <summary>
    /// Root folder only; every file this class reads or writes sits in the subfolder named by the
    /// event code.
    /// </summary>
    private readonly string _cacheDirectory;
    private readonly string _eventCode;

    public FileCacheService(HttpClient httpClient, string hubUrl, string cacheDirectory, string eventCode)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _hubUrl = hubUrl?.TrimEnd('/') ?? throw new ArgumentNullException(nameof(hubUrl));
        _cacheDirectory = cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory));
        _eventCode = eventCode ?? throw new ArgumentNullException(nameof(eventCode));
        
        // Ensure cache directory exists
        var eventCacheDir = Path.Combine(_cacheDirectory, _eventCode);
        // Creates the event folder up front, together with any missing parent folders.
        if (!Directory.Exists(eventCacheDir))
        {
            Directory.CreateDirectory(eventCacheDir);
        }
    }

    /// <summary>
    /// Download a presentation file to local cache.
    /// </summary>
    public async Task<bool> DownloadFileAsync(Guid presentationId, string fileName, string sha256Hash)
    {
        try
        {
            var url = $"{_hubUrl}/api/filesync/download/{presentationId}";
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Download failed for {presentationId}: HTTP {response.StatusCode}");
                return false;
            }

            // The whole file is held in memory so it can be hashed before anything reaches disk;
            // on a mismatch nothing is written and any earlier cached copy stays in place.
            var fileContent = await response.Content.ReadAsByteArrayAsync();
            
            // Verify SHA-256 hash
            if (!string.IsNullOrWhiteSpace(sha256Hash))
            {
                var computedHash = ComputeHash(fileContent);
                // ComputeHash yields uppercase hex, so a case-insensitive compare lets a lowercase
                // hash from the server still match.
                if (!string.Equals(computedHash, sha256Hash, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"Hash mismatch for {presentationId}. Expected: {sha256Hash}, Got: {computedHash}");
                    return false;
                }
            }

            // Only the extension of the original name is used, e.g. "Deck.Final.pptx" is cached as
            // "<cache>/<event>/<id>.pptx"; a name without an extension gives a file named by the
            // id alone.
            var fileExtension = Path.GetExtension(fileName);
            var cacheFilePath = GetCacheFilePath(presentationId, fileExtension);

            // Ensure directory exists before writing
            var directory = Path.GetDirectoryName(cacheFilePath);
            // Recreates the event folder in case it was removed after the constructor ran.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Overwrites any existing cached copy at the same path.
            await File.WriteAllBytesAsync(cacheFilePath, fileContent);
            Console.WriteLine($"Cached file: {Path.GetFileName(fileName)} ({fileContent.Length} bytes)");
            
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error downloading {presentationId}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Get local cached file path if it exists.
    /// </summary>
    public string? GetCachedFilePath(Guid presentationId, string fileName)
    {
        var extension = Path.GetExtension(fileName);
        var cacheFilePath = GetCacheFilePath(presentationId, extension);
        // Checks existence only, not content; SyncManifestAsync does its own hash check on the
        // returned path.
        return File.Exists(cacheFilePath) ? cacheFilePath : null;
    }

    /// <summary>
    /// Sync manifest - download missing files, skip cached files with matching hash.
    /// </summary>
    public async Task<SyncResult> SyncManifestAsync(string roomCode)
    {
        // Success becomes true only once the manifest has been read; failures of single files are
        // counted and do not clear it.
        var result = new SyncResult { Success = false };

        try
        {
            // The event code is added as a query value so the manifest is scoped to the same event
            // as the cache folder.
            var url = $"{_hubUrl}/api/filesync/room/{roomCode}?eventCode={_eventCode}";
            var response = await _httpClient.GetAsync(url);

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Failed to fetch manifest: HTTP {response.StatusCode}");
                return result;
            }

            var json = await response.Content.ReadAsStringAsync();
            // A JSON body of null deserializes to null and is handled like an empty manifest
            // below.
            var manifest = JsonSerializer.Deserialize<List<FileSyncManifestItemDto>>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (manifest == null || manifest.Count == 0)
            {
                Console.WriteLine("Manifest is empty");
                result.Success = true;
                return result;
            }

            Console.WriteLine($"Manifest contains {manifest.Count} files");

            foreach (var item in manifest)
            {
                // The lookup uses the extension of the current manifest name, so if that extension
                // changes, the old file is not found and the new one is stored beside it under
                // another name.
                var cachedFilePath = GetCachedFilePath(item.PresentationId, item.FileName);

                // If file is cached, verify hash
                if (cachedFilePath != null)
                {
                    // Reads and hashes the entire cached file on every sync.
                    var cachedHash = ComputeFileHash(cachedFilePath);
                    // A 64-character hex hash never equals an empty manifest hash, so such entries
                    // are downloaded again on every sync.
                    if (string.Equals(cachedHash, item.Sha256Hash, StringComparison.OrdinalIgnoreCase))
                    {
                        result.SkippedCount++;
                        Console.WriteLine($"Skipped {item.FileName} (already cached)");
                        continue;
                    }
                    else
                    {
                        Console.WriteLine($"Hash changed for {item.FileName}, re-downloading");
                    }
                }

                // Download file
                var downloaded = await DownloadFileAsync(item.PresentationId, item.FileName, item.Sha256Hash);
                if (downloaded)
                {
                    result.DownloadedCount++;
                }
                else
                {
                    result.FailedCount++;
                }
            }

            // Set even when FailedCount is above zero; callers must check the counts to see
            // per-file failures.
            result.Success = true;
            Console.WriteLine($"Sync complete: {result.DownloadedCount} downloaded, {result.SkippedCount} skipped, {result.FailedCount} failed");

            return result;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Sync failed: {ex.Message}");
            return result;
        }
    }

    /// <summary>
    /// Cleanup cached files older than specified days.
    /// </summary>
    public async Task<int> CleanupOldFilesAsync(int retentionDays)
    {
        int deletedCount = 0;
        try
        {
            var eventCacheDir = Path.Combine(_cacheDirectory, _eventCode);
            if (!Directory.Exists(eventCacheDir))
            {
                return 0;
            }

            // retentionDays 7 sets the cutoff seven days before now, so a file last written eight
            // days ago is deleted; 0 or a negative value moves the cutoff to now or later and
            // removes nearly everything.
            var cutoffDate = DateTime.UtcNow.AddDays(-retentionDays);
            var files = Directory.GetFiles(eventCacheDir, "*.*", SearchOption.AllDirectories);

            foreach (var file in files)
            {
                // Each file has its own try, so one file that cannot be deleted does not stop the
                // rest.
                try
                {
                    var lastWriteTime = File.GetLastWriteTimeUtc(file);
                    if (lastWriteTime < cutoffDate)
                    {
                        File.Delete(file);
                        deletedCount++;
                        Console.WriteLine($"Deleted old cached file: {Path.GetFileName(file)}");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Error deleting {file}: {ex.Message}");
                }
            }

            if (deletedCount > 0)
            {
                Console.WriteLine($"Cleanup complete: {deletedCount} old files deleted");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Cleanup failed: {ex.Message}");
        }

        // All the work above runs synchronously before the already completed task is returned.
        return await Task.FromResult(deletedCount);
    }

    private string GetCacheFilePath(Guid presentationId, string extension)
    {
        var eventCacheDir = Path.Combine(_cacheDirectory, _eventCode);
        // The only path rule: "<cacheDirectory>/<eventCode>/<presentationId><extension>".
        return Path.Combine(eventCacheDir, $"{presentationId}{extension}");
    }

    private string ComputeFileHash(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        using (var sha256 = SHA256.Create())
        {
            var hash = sha256.ComputeHash(stream);
            // Uppercase hex of the 32-byte digest, 64 characters, the same format ComputeHash
            // produces, so disk and memory hashes compare directly.
            return Convert.ToHexString(hash);
        }
    }

    private string ComputeHash(byte[] data)
    {
        using (var sha256 = SHA256.Create())
        {
            var hash = sha256.ComputeHash(data);
            return Convert.ToHexString(hash);
        }
    }
}

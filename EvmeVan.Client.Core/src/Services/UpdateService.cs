using System.Security.Cryptography;
using System.Text.Json;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Manages checking for and applying client DLL updates.
/// </summary>
public class UpdateService
{
    private readonly HttpClient _httpClient;
    private readonly string _hubUrl;

    /// <summary>
    /// Creates an update service.
    /// </summary>
    /// <param name="httpClient">HTTP client for API calls.</param>
    /// <param name="hubUrl">Hub base URL (e.g., https://hub.example:8443).</param>
    public UpdateService(HttpClient httpClient, string hubUrl)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        // Trailing slashes are trimmed once here so every URL built below can append "/api/..."
        // without producing a double slash.
        _hubUrl = (hubUrl ?? throw new ArgumentNullException(nameof(hubUrl))).TrimEnd('/');
    }

    /// <summary>
    /// Checks for client updates by calling the hub API.
    /// </summary>
    /// <param name="platform">Platform identifier (win, osx, linux).</param>
    /// <param name="currentHash">Current client DLL SHA256 hash.</param>
    /// <returns>Update check result with version and download URL.</returns>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(string platform, string currentHash)
    {
        var url = $"{_hubUrl}/api/client/version/{platform}";
        var response = await _httpClient.GetAsync(url);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Update check failed: HTTP {response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(json);

        if (!data.TryGetProperty("version", out var versionProp) ||
            !data.TryGetProperty("sha256Hash", out var hashProp))
        {
            throw new InvalidOperationException("Invalid version response from server");
        }

        var latestVersion = versionProp.GetString() ?? string.Empty;
        var latestHash = hashProp.GetString() ?? string.Empty;
        // A present but null downloadUrl falls back to the same conventional download path as an
        // absent one.
        var downloadUrl = data.TryGetProperty("downloadUrl", out var urlProp)
            ? urlProp.GetString() ?? $"{_hubUrl}/api/client/download/{platform}/{latestVersion}"
            : $"{_hubUrl}/api/client/download/{platform}/{latestVersion}";

        // Update availability is decided only by hash, not by version string: any hash difference,
        // including an empty server hash, counts as an update, and hex case is ignored since
        // ComputeFileHash returns uppercase.
        var isUpdateAvailable = !string.Equals(currentHash, latestHash, StringComparison.OrdinalIgnoreCase);

        string? releaseNotes = null;
        if (data.TryGetProperty("releaseNotes", out var notesProp) && notesProp.ValueKind == JsonValueKind.String)
        {
            releaseNotes = notesProp.GetString();
        }

        return new UpdateCheckResult
        {
            IsUpdateAvailable = isUpdateAvailable,
            Version = latestVersion,
            Sha256Hash = latestHash,
            DownloadUrl = downloadUrl,
            ReleaseNotes = releaseNotes
        };
    }

    /// <summary>
    /// Lists the active client versions from the hub (newest first), skipping entries without a version or hash.
    /// </summary>
    /// <param name="platform">Platform identifier (win, osx, linux).</param>
    public async Task<List<ClientVersionListEntry>> ListVersionsAsync(string platform)
    {
        var url = $"{_hubUrl}/api/client/versions?platform={platform}";
        var response = await _httpClient.GetAsync(url);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Version list failed: HTTP {response.StatusCode}");
        }

        var json = await response.Content.ReadAsStringAsync();
        var data = JsonSerializer.Deserialize<JsonElement>(json);

        var entries = new List<ClientVersionListEntry>();
        // A non-array response yields an empty list rather than an error, so callers cannot tell
        // "no versions" from an unexpected shape.
        if (data.ValueKind != JsonValueKind.Array)
        {
            return entries;
        }

        foreach (var item in data.EnumerateArray())
        {
            if (!item.TryGetProperty("version", out var versionProp))
            {
                continue;
            }

            var version = versionProp.GetString();
            // Rejects both null and empty strings; GetString throws if the property is not a JSON
            // string, which escapes this method.
            if (version is not { Length: > 0 })
            {
                continue;
            }

            if (!item.TryGetProperty("sha256Hash", out var hashProp))
            {
                continue;
            }

            var hash = hashProp.GetString();
            if (hash is not { Length: > 0 })
            {
                continue;
            }

            // Only an explicit false excludes an entry; a missing or non-boolean isActive keeps
            // it.
            if (item.TryGetProperty("isActive", out var activeProp) &&
                activeProp.ValueKind == JsonValueKind.False)
            {
                continue;
            }

            DateTime? released = null;
            if (item.TryGetProperty("releasedDateUtc", out var relProp) &&
                relProp.ValueKind == JsonValueKind.String &&
                relProp.TryGetDateTime(out var parsedRel))
            {
                released = parsedRel;
            }

            var releaseNotes = item.TryGetProperty("releaseNotes", out var notesProp) &&
                               notesProp.ValueKind == JsonValueKind.String
                ? notesProp.GetString()
                : null;

            entries.Add(new ClientVersionListEntry(version, hash, released, releaseNotes));
        }

        // Ordinal string ordering, not numeric version ordering: "10.0" sorts before "9.0", so
        // "newest first" holds only while version strings compare correctly as plain text.
        return entries.OrderByDescending(e => e.Version, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Downloads the client DLL for the given platform and version.
    /// </summary>
    /// <param name="platform">Platform identifier (win, osx, linux).</param>
    /// <param name="version">Version to download.</param>
    /// <returns>Downloaded bytes.</returns>
    public async Task<byte[]> DownloadUpdateAsync(string platform, string version)
    {
        var url = $"{_hubUrl}/api/client/download/{platform}/{version}";
        var response = await _httpClient.GetAsync(url);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Download failed: HTTP {response.StatusCode}");
        }

        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Verifies a downloaded file's SHA256 hash.
    /// </summary>
    /// <param name="filePath">Path to the file to verify.</param>
    /// <param name="expectedHash">Expected SHA256 hash (case-insensitive).</param>
    /// <returns>True if the hash matches.</returns>
    public bool VerifyUpdate(string filePath, string expectedHash)
    {
        if (!File.Exists(filePath))
            return false;

        var actualHash = ComputeFileHash(filePath);
        return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Applies an update by backing up the old DLL and renaming the new one.
    /// </summary>
    /// <param name="targetDllPath">Path to the currently-loaded client DLL.</param>
    /// <param name="newDllPath">Path to the new DLL to install under targetDllPath.</param>
    public void ApplyUpdate(string targetDllPath, string newDllPath)
    {
        if (!File.Exists(newDllPath))
            throw new FileNotFoundException($"New DLL not found: {newDllPath}");

        // Backup old version
        var backupPath = targetDllPath + ".backup";
        // Only one backup generation is kept: the previous backup is deleted before the current
        // DLL is moved over it.
        if (File.Exists(backupPath))
            File.Delete(backupPath);

        if (File.Exists(targetDllPath))
            File.Move(targetDllPath, backupPath);

        // Move new version to active position
        File.Move(newDllPath, targetDllPath);

        Console.WriteLine($"Update applied successfully");
        Console.WriteLine($"Previous version backed up to {Path.GetFileName(backupPath)}");
    }

    /// <summary>
    /// Computes SHA256 hash of a file.
    /// </summary>
    /// <param name="filePath">Path to the file.</param>
    /// <returns>Uppercase hex SHA256 hash.</returns>
    public string ComputeFileHash(string filePath)
    {
        using (var stream = File.OpenRead(filePath))
        {
            var hash = SHA256.HashData(stream);
            return Convert.ToHexString(hash);
        }
    }

    /// <summary>
    /// Computes the SHA256 of the file at <paramref name="filePath"/>, reusing a cached
    /// result stored at <paramref name="cacheFilePath"/> if its recorded modification stamp
    /// (last-write time + length) is unchanged. Any mismatch or error falls
    /// through to a fresh hash and rewrites the cache.
    /// </summary>
    /// <param name="filePath">Path to the file to hash.</param>
    /// <param name="cacheFilePath">Path to the JSON sidecar cache file (created if absent).</param>
    /// <returns>Uppercase hex SHA256 hash.</returns>
    public string ComputeFileHashCached(string filePath, string cacheFilePath)
    {
        // FileInfo captures the stamp before hashing, so the same stamp is written to the cache
        // even if the file changes while being hashed.
        var fileInfo = new FileInfo(filePath);

        try
        {
            if (File.Exists(cacheFilePath))
            {
                var cached = JsonSerializer.Deserialize<HashCacheEntry>(File.ReadAllText(cacheFilePath));
                // The cache is keyed on last-write ticks plus length only; a rewrite that keeps
                // both unchanged returns the stale hash.
                if (cached != null
                    && cached.WriteTimeUtcTicks == fileInfo.LastWriteTimeUtc.Ticks
                    && cached.Length == fileInfo.Length
                    && !string.IsNullOrWhiteSpace(cached.Sha256))
                {
                    return cached.Sha256;
                }
            }
        }
        catch
        {
            // Treat any cache read problem as a miss and recompute below.
        }

        var hash = ComputeFileHash(filePath);
        try
        {
            // The cache holds one entry for one file; hashing a different file with the same cache
            // path overwrites it.
            File.WriteAllText(cacheFilePath, JsonSerializer.Serialize(
                new HashCacheEntry(fileInfo.LastWriteTimeUtc.Ticks, fileInfo.Length, hash)));
        }
        catch
        {
            // Cache write is best effort; the hash is still correct.
        }

        return hash;
    }

    /// <summary>
    /// Downloads the new client binary and stages it at <c>&lt;selfPath&gt;.new</c> for a later swap.
    /// </summary>
    /// <param name="platform">Platform identifier (win, osx, linux).</param>
    /// <param name="version">Version the hub says is current.</param>
    /// <param name="expectedHash">SHA256 the downloaded bytes are verified against.</param>
    /// <param name="selfPath">Path to the currently-running program binary being replaced.</param>
    /// <returns>True if the staged file now exists and verifies; false (and never deletes anything
    /// but its own staging file) if verification fails.</returns>
    public async Task<bool> StageUpdateAsync(string platform, string version, string expectedHash, string selfPath)
    {
        var stagePath = selfPath + ".new";
        var bytes = await DownloadUpdateAsync(platform, version);
        // Any earlier staging file is overwritten; the bytes are verified only after they reach
        // disk, via a file re-read.
        await File.WriteAllBytesAsync(stagePath, bytes);

        if (!VerifyUpdate(stagePath, expectedHash))
        {
            // Deleting the failed file keeps HasValidStagedUpdate and ApplyStagedUpdate from later
            // picking up unverified bytes.
            File.Delete(stagePath);
            return false;
        }

        return true;
    }

    /// <summary>
    /// True if a previously-staged client binary exists at <c>&lt;selfPath&gt;.new</c> and matches
    /// <paramref name="expectedHash"/>.
    /// </summary>
    /// <param name="selfPath">Path to the currently-running program binary.</param>
    /// <param name="expectedHash">SHA256 the staged file is verified against.</param>
    public bool HasValidStagedUpdate(string selfPath, string expectedHash)
    {
        var stagePath = selfPath + ".new";
        if (!File.Exists(stagePath))
        {
            return false;
        }

        // Never trust a staged file without verifying it: if it doesn't match the
        // hub-advertised hash, remove it rather than re-attempting the same bad swap.
        if (VerifyUpdate(stagePath, expectedHash))
        {
            return true;
        }

        File.Delete(stagePath);
        return false;
    }

    /// <summary>
    /// Swaps the staged client binary from <c>&lt;selfPath&gt;.new</c> into place at
    /// <paramref name="selfPath"/>, keeping the previous binary as <c>&lt;selfPath&gt;.old</c>.
    /// </summary>
    /// <param name="selfPath">Path to the currently-running program binary being replaced.</param>
    /// <returns>True if the swap happened; false if there was nothing staged.</returns>
    public bool ApplyStagedUpdate(string selfPath)
    {
        var stagePath = selfPath + ".new";
        // Does not re-verify the hash; callers are expected to check HasValidStagedUpdate first.
        if (!File.Exists(stagePath))
        {
            return false;
        }

        // Uses ".old", separate from ApplyUpdate's ".backup", so the two paths never clobber each
        // other's backup.
        var backupPath = selfPath + ".old";
        if (File.Exists(backupPath))
        {
            File.Delete(backupPath);
        }

        if (File.Exists(selfPath))
        {
            File.Move(selfPath, backupPath);
        }

        // The running binary is renamed rather than overwritten, so the new file can take its path
        // while the old image stays on disk as the backup.
        File.Move(stagePath, selfPath);
        return true;
    }

    /// <summary>
    /// Computes the SHA256 of in-memory bytes, uppercase hex.
    /// </summary>
    /// <param name="data">Bytes to hash.</param>
    public string ComputeHash(byte[] data)
    {
        // Same uppercase hex format as ComputeFileHash, so results compare directly with file
        // hashes.
        var hash = SHA256.HashData(data);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Sidecar-cached file-hash record: lets ComputeFileHashCached skip re-hashing a
    /// file when its last-write time and length are unchanged.
    /// </summary>
    private sealed record HashCacheEntry(long WriteTimeUtcTicks, long Length, string Sha256);
}

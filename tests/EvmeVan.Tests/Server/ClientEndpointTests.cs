/*
 * Tests the client update endpoints over HTTP against the in-process server of ServerFactory. The
 * constructor seeds three win-x64 releases and writes only 1.1.0's file into storage, together
 * with its real SHA-256. The latest-version, version-list and download tests can then compare what
 * the server reports with what it serves. xUnit builds a new instance for each test while the
 * fixture is shared by the whole class, so seeding first checks for an existing 1.1.0 row and does
 * its work only once per server.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EvmeVan.Core.Configuration;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Server;

/// <summary>The client's update calls: latest version, version list, download.</summary>
public class ClientEndpointTests : IClassFixture<ServerFactory>
{
    /// <summary>
    /// The content of the one stored client file; the 1.1.0 row stores the hash of these bytes.
    /// </summary>
    private static readonly byte[] Build = "client build 1.1.0"u8.ToArray();
    private readonly ServerFactory _server;
    private readonly HttpClient _http;

    public ClientEndpointTests(ServerFactory server)
    {
        _server = server;
        _http = server.CreateClient();
        // Blocks on the seeding because a constructor cannot await.
        SeedAsync().GetAwaiter().GetResult();
    }

    // 1.0.0 and 1.1.0 are active, the newer 1.2.0 is not; only 1.1.0 has its file.
    private async Task SeedAsync()
    {
        var versions = _server.Get<IClientVersionRepository>();
        // Later test instances find the row already created and skip seeding.
        if (await versions.GetByPlatformAndVersionAsync("win-x64", "1.1.0") != null)
            return;

        // The file goes under the storage base path at the same relative path that the 1.1.0 row's
        // FilePath names.
        var file = Path.Combine(_server.Get<FileStorageSettings>().GetFilesBasePath(), "clients", "EvmeVan.Client-1.1.0.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        await File.WriteAllBytesAsync(file, Build);
        // 1.2.0 is the newest release (one day old) but inactive, so it is listed yet never
        // offered as the update.
        foreach (var (version, daysAgo, active) in new[] { ("1.0.0", 30, true), ("1.1.0", 10, true), ("1.2.0", 1, false) })
        {
            await versions.CreateAsync(new ClientVersion
            {
                Id = Guid.NewGuid().ToString(), Platform = "win-x64", Version = version, IsActive = active,
                Sha256Hash = version == "1.1.0" ? ServerFactory.Sha256(Build) : "00", FilePath = $"clients/EvmeVan.Client-{version}.exe",
                ReleasedDateUtc = DateTime.UtcNow.AddDays(-daysAgo), ReleaseNotes = $"Notes {version}"
            });
        }
    }

    [Fact]
    public async Task Update_check_answers_the_latest_active_release()
    {
        // Expects 1.1.0 because the newer 1.2.0 is inactive.
        var latest = await _http.GetFromJsonAsync<JsonElement>("/api/client/version/win-x64");

        Assert.Equal("1.1.0", latest.GetProperty("version").GetString());
        Assert.Equal(ServerFactory.Sha256(Build), latest.GetProperty("sha256Hash").GetString());
        // Only the end of the URL is checked, since the host part comes from the server.
        Assert.EndsWith("/api/client/download/win-x64/1.1.0", latest.GetProperty("downloadUrl").GetString());
        Assert.Equal("Notes 1.1.0", latest.GetProperty("releaseNotes").GetString());
    }

    [Fact]
    public async Task Version_list_carries_every_release_with_its_active_flag()
    {
        var list = (await _http.GetFromJsonAsync<JsonElement>("/api/client/versions?platform=win-x64")).EnumerateArray().ToList();

        // Every release is listed, inactive ones included, newest first.
        Assert.Equal(["1.2.0", "1.1.0", "1.0.0"], list.Select(v => v.GetProperty("version").GetString()));
        Assert.Equal([false, true, true], list.Select(v => v.GetProperty("isActive").GetBoolean()));
        Assert.All(list, v => Assert.True(v.GetProperty("releasedDateUtc").TryGetDateTime(out _)));
    }

    [Fact]
    public async Task Download_serves_bytes_matching_the_listed_hash_and_logs_it()
    {
        var bytes = await _http.GetByteArrayAsync("/api/client/download/win-x64/1.1.0");

        Assert.Equal(ServerFactory.Sha256(Build), ServerFactory.Sha256(bytes));
        var stats = await _server.Get<IClientVersionRepository>().GetDownloadStatisticsAsync("win-x64");
        // At least one rather than exactly one, since the count lives in the database that all
        // tests of the class share.
        Assert.True(stats.Single(s => s.Version == "1.1.0").DownloadCount >= 1);
    }
}

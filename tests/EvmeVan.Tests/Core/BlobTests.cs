/*
 * Runs BlobStorageService and BlobCleanupService against a real blob emulator process and a
 * TestDatabase. AzuriteFixture is shared by every test in BlobTests through IClassFixture, so the
 * emulator starts only once. Each test still isolates itself with a freshly named container and
 * its own database, which is created in the constructor and disposed after the test. Version rows
 * are written straight to ClientVersionRepository. Each row has an age in days, a blob URL taken
 * from the storage service and a fixed size of 100 bytes, which is what the cleanup byte counts
 * add up.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Azure.Storage.Blobs;
using EvmeVan.Core.Services;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvmeVan.Tests.Core;

/// <summary>
/// Azurite's blob service (npm package azurite, command azurite-blob on PATH) on 127.0.0.1 on a free
/// port, in its own temp folder; stopped and removed at the end. Without azurite-blob the tests fail.
/// </summary>
public sealed class AzuriteFixture : IDisposable
{
    /// <summary>
    /// Used as the AccountKey in the connection string for the emulator's devstoreaccount1 account.
    /// </summary>
    private const string DevAccountKey =
        "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    /// <summary>
    /// Created with the fixture and passed to the emulator as its data location, so each run starts
    /// from empty storage.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("evmevan-azurite-").FullName;
    private readonly Process _process;

    public string ConnectionString { get; }

    public AzuriteFixture()
    {
        // The same bind-to-port-0 probe as TestHub.FreePort: the OS picks a free port, which is
        // released before the emulator binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        try
        {
            // With UseShellExecute false, Process.Start runs the command straight from PATH. A
            // missing command raises Win32Exception, which is rethrown with a message explaining
            // how to install it.
            _process = Process.Start(new ProcessStartInfo("azurite-blob",
                $"--blobHost 127.0.0.1 --blobPort {port} --location \"{_folder}\" --silent --skipApiVersionCheck")
            { UseShellExecute = false })!;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new InvalidOperationException("azurite-blob not found on PATH: install it with `npm install -g azurite`.", ex);
        }

        // Retries a TCP connect every 200 ms for up to 30 seconds until the emulator accepts
        // connections. The exception filter stops retrying once the deadline passes or the process
        // has exited; the SocketException then escapes and fails the fixture.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try { using var probe = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) when (DateTime.UtcNow < deadline && !_process.HasExited) { Thread.Sleep(200); }
        }

        ConnectionString = "DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;" +
            $"AccountKey={DevAccountKey};BlobEndpoint=http://127.0.0.1:{port}/devstoreaccount1;";
    }

    public void Dispose()
    {
        // Kills the whole process tree, not just the started process, and waits up to five
        // seconds. InvalidOperationException, raised when there is no process left to kill, is
        // ignored, and the data folder is removed afterwards.
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }
}

public class BlobTests : IClassFixture<AzuriteFixture>, IDisposable
{
    /// <summary>
    /// Each test gets a fresh database, disposed along with the test.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly AzuriteFixture _azurite;
    private readonly ClientVersionRepository _versions;
    private readonly BlobCleanupLogRepository _log;

    public BlobTests(AzuriteFixture azurite)
    {
        _azurite = azurite;
        _versions = new ClientVersionRepository(_db.Factory);
        _log = new BlobCleanupLogRepository(_db.Factory);
    }

    public void Dispose() => _db.Dispose();

    private static BlobStorageService Storage(string? connectionString) =>
        new(NullLogger<BlobStorageService>.Instance, new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["CloudStorageConnectionString"] = connectionString })
            .Build());

    private async Task<BlobContainerClient> ContainerAsync()
    {
        // A random container name per test keeps tests from seeing each other's blobs in the
        // shared emulator.
        var container = new BlobServiceClient(_azurite.ConnectionString).GetBlobContainerClient("c" + Guid.NewGuid().ToString("N"));
        await container.CreateAsync();
        return container;
    }

    /// <summary>
    /// Inserts a version row whose id, version and file path all equal the version string. daysAgo
    /// moves both the upload and release times back by that many days.
    /// </summary>
    private Task Version(string version, int daysAgo, string? blobUrl, bool active = false) =>
        _versions.CreateAsync(new ClientVersion
        {
            Id = version, Platform = "win", Channel = "release", Version = version, Sha256Hash = "h", FilePath = version,
            FileSizeBytes = 100, BlobUrl = blobUrl, IsActive = active, UploadedAtUtc = DateTime.UtcNow.AddDays(-daysAgo),
            ReleasedDateUtc = DateTime.UtcNow.AddDays(-daysAgo), CreatedAtUtc = DateTime.UtcNow, UpdatedAtUtc = DateTime.UtcNow
        });

    [Fact]
    public async Task BlobStorage_downloads_streams_describes_and_deletes_by_url()
    {
        var container = await ContainerAsync();
        // A name with a folder and a space checks that the path round-trips through download,
        // streaming, properties and the URL.
        await container.UploadBlobAsync("builds/a b.txt", BinaryData.FromString("hello"));
        var storage = Storage(_azurite.ConnectionString);
        var output = new MemoryStream();

        var bytes = await storage.DownloadBlobAsync(container.Name, "builds/a b.txt");
        var streamed = await storage.StreamBlobAsync(container.Name, "builds/a b.txt", output);
        var properties = await storage.GetBlobPropertiesAsync(container.Name, "builds/a b.txt");
        var url = storage.GetBlobUrl(container.Name, "builds/a b.txt")!;

        Assert.True(storage.IsAvailable());
        Assert.Equal("hello", Encoding.UTF8.GetString(bytes!));
        Assert.True(streamed);
        Assert.Equal("hello", Encoding.UTF8.GetString(output.ToArray()));
        Assert.Equal(5, properties!.ContentLength);
        Assert.StartsWith("http://127.0.0.1:", url);
        // Deleting by URL succeeds once and returns false for the now-missing blob. Downloading a
        // missing blob returns null instead of throwing.
        Assert.True(await storage.DeleteBlobAsync(url));
        Assert.False(await storage.BlobExistsAsync(container.Name, "builds/a b.txt"));
        Assert.False(await storage.DeleteBlobAsync(url));
        Assert.Null(await storage.DownloadBlobAsync(container.Name, "builds/a b.txt"));
    }

    [Fact]
    public async Task BlobCleanup_keeps_active_and_newest_versions_and_deletes_older_blobs_past_retention()
    {
        var container = await ContainerAsync();
        var storage = Storage(_azurite.ConnectionString);
        // Worked case with 30 days of retention and at least one version kept. v1, v2 and v3 are
        // older than 30 days and are deleted: 3 blobs of 100 bytes, 300 bytes freed. v0 is older
        // but active, v4 and v5 are inside retention, and v-nourl has no blob, so it is not
        // counted.
        var ages = new Dictionary<string, int> { ["v0"] = 100, ["v1"] = 60, ["v2"] = 50, ["v3"] = 40, ["v4"] = 2, ["v5"] = 1 };
        foreach (var (version, days) in ages)
        {
            await container.UploadBlobAsync($"win/{version}.zip", BinaryData.FromString(version));
            await Version(version, days, storage.GetBlobUrl(container.Name, $"win/{version}.zip"), active: version == "v0");
        }
        await Version("v-nourl", 90, null);
        var service = new BlobCleanupService(storage, _versions, _log, NullLogger<BlobCleanupService>.Instance);

        // The dry run goes first and reports the same counts without deleting anything, which is
        // why the real run still finds all three blobs.
        var dry = await service.CleanupOldVersionsAsync(retentionDays: 30, minVersionsKept: 1, dryRun: true);
        var real = await service.CleanupOldVersionsAsync(retentionDays: 30, minVersionsKept: 1);

        Assert.Equal(("DryRun", 3, 300L), (dry.Status, dry.BlobsDeleted, dry.BytesFreed));
        Assert.Equal(("Success", 3, 300L), (real.Status, real.BlobsDeleted, real.BytesFreed));
        var left = new List<string>();
        await foreach (var blob in container.GetBlobsAsync())
            left.Add(blob.Name);
        // The names are sorted before comparison, so listing order does not matter.
        Assert.Equal(new[] { "win/v0.zip", "win/v4.zip", "win/v5.zip" }, left.OrderBy(n => n));
        var logged = await _log.GetAllAsync();
        // Both runs are logged, each with its own status and with the parameters it was given.
        Assert.Equal(new[] { "DryRun", "Success" }, logged.Select(l => l.Status).OrderBy(s => s));
        Assert.All(logged, l => Assert.Equal((3, 300L, 30, 1), (l.BlobsDeleted, l.BytesFreed, l.RetentionDays, l.MinVersionsKept)));
    }

    [Fact]
    public async Task BlobCleanup_without_blob_storage_counts_every_deletion_as_failed()
    {
        // A null connection string leaves the service unavailable, so every deletion fails.
        var storage = Storage(null);
        await Version("v1", 60, "http://127.0.0.1:1/devstoreaccount1/c/win/v1.zip");
        await Version("v2", 50, "http://127.0.0.1:1/devstoreaccount1/c/win/v2.zip");
        var service = new BlobCleanupService(storage, _versions, _log, NullLogger<BlobCleanupService>.Instance);

        // The error message names only v1, so v2, the newest row, is left as the one version kept.
        // The failed delete adds nothing to the counts, which gives PartialSuccess with 0 and 0.
        var result = await service.CleanupOldVersionsAsync(retentionDays: 30, minVersionsKept: 1);

        Assert.False(storage.IsAvailable());
        Assert.Equal(("PartialSuccess", 0, 0L), (result.Status, result.BlobsDeleted, result.BytesFreed));
        Assert.Contains("Failed to delete 1 blob(s): v1", result.ErrorMessage);
        Assert.Equal("PartialSuccess", (await _log.GetMostRecentAsync())!.Status);
    }
}

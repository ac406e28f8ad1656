/*
 * Tests the client's offline caches against a local TestHub that serves mapped paths and records
 * the requests it gets, with each test writing into its own TempDir. Each cache or download
 * service is built from an HttpClient, the hub URL and the folder. A second instance pointed at
 * TestHub.Unreachable over the same folder shows what stays usable offline. Manifests carry hashes
 * computed with Sha, so the caches can check each download against them.
 */
using System.Security.Cryptography;
using System.Text;
using EvmeVan.Client.Core.Abstractions;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Tests;

public class CacheServiceTests
{
    /// <summary>
    /// The display bundle's pages and scripts; BundleHub maps each to the text "content of " plus
    /// its path, so a cached copy can be matched to its source.
    /// </summary>
    private static readonly string[] Bundle =
    {
        "/display/room.html", "/display/signage.html", "/display/checklist.html",
        "/display/view-renderer.js", "/display/lib/signalr.min.js", "/display/lib/hls.light.min.js",
    };

    private static TestHub BundleHub()
    {
        var hub = new TestHub();
        foreach (var path in Bundle) hub.Map(path, "content of " + path, type: "text/plain");
        return hub;
    }

    /// <summary>
    /// Gives the lower-case hex SHA-256: BitConverter output with its dashes removed, 64
    /// characters.
    /// </summary>
    private static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    [Fact]
    public async Task Display_cache_keeps_the_bundle_room_data_images_and_layout()
    {
        using var dir = new TempDir();
        // The room data names an event and a speaker photo whose URI has a query string, the image
        // is mapped at its bare path, and the resolve route is mapped with the query for room A1
        // of EV1.
        using var hub = BundleHub()
            .Map("/api/views/roomdata?roomCode=A1", "{\"eventCode\":\"EV1\",\"sessions\":[{\"speaker\":{\"photoUri\":\"/img/p.png?v=2\"}}]}")
            .Map("/img/p.png", new byte[] { 0x89, 1 }, type: "image/png")
            .Map("/api/views/resolve?kind=Room&eventCode=EV1&roomId=A1", "{\"layout\":1}");
        var cache = new DisplayCacheService(new HttpClient(), hub.Url, dir.Path);

        Assert.True(await cache.RefreshAsync("A1"));

        // Cached files are looked up by relative path, without the leading slash.
        Assert.Equal("content of /display/lib/signalr.min.js", File.ReadAllText(cache.TryGetCachedFile("display/lib/signalr.min.js")!));
        // The resolve response is found under the cache key DisplayRequestPlanner gives for the
        // display's own request, which carries only roomId.
        Assert.Equal("{\"layout\":1}", File.ReadAllText(cache.TryGetCachedFile(DisplayRequestPlanner.ForRequest("/api/views/resolve?roomId=A1")!.CacheKey)!));
        // The image is found by its URI with ?v=2 and keeps the served content type.
        Assert.Equal("image/png", cache.TryGetCachedImage("/img/p.png?v=2")!.Value.ContentType);
        // A path that climbs out of the cache folder gives null.
        Assert.Null(cache.TryGetCachedFile("../../etc/passwd"));
    }

    [Fact]
    public async Task Display_cache_serves_the_last_copy_when_the_hub_is_unreachable()
    {
        using var dir = new TempDir();
        // The first instance fills the folder while the hub is reachable.
        using (var hub = BundleHub().Map("/api/views/signagedata?eventCode=EV1", "[1]").Map("/api/views/resolve", "{}"))
            Assert.True(await new DisplayCacheService(new HttpClient(), hub.Url, dir.Path).RefreshSignageAsync("EV1"));

        var offline = new DisplayCacheService(new HttpClient(), TestHub.Unreachable, dir.Path);

        // An offline refresh reports false but leaves the earlier signage copy readable.
        Assert.False(await offline.RefreshSignageAsync("EV1"));
        Assert.Equal("[1]", File.ReadAllText(offline.TryGetCachedFile(DisplayRequestPlanner.ForRequest("/api/views/signagedata?eventCode=EV1")!.CacheKey)!));
    }

    [Fact]
    public async Task Room_file_cache_downloads_each_loaded_presentation_once()
    {
        using var dir = new TempDir();
        // Only p1 is both loaded and mapped for download, p3 is loaded but has no file route, p2
        // is not loaded, and B2's data has no sessions.
        using var hub = new TestHub()
            .Map("/api/views/roomdata?roomCode=A1", "{\"sessions\":[{\"presentations\":[{\"id\":\"p1\",\"fileLoaded\":true},{\"id\":\"p2\",\"fileLoaded\":false},{\"id\":\"p3\",\"fileLoaded\":true}]}]}")
            .Map("/api/views/roomdata?roomCode=B2", "{\"rooms\":[]}")
            .Map("/api/preview/file/p1/current", new byte[] { 5 }, fileName: "Deck.pptx");
        var preview = new PreviewFileService(new HttpClient(), hub.Url, dir.Path);
        // The room cache downloads through the preview service's GetCurrentFileAsync.
        var cache = new RoomFileCacheService(new HttpClient(), hub.Url, dir.Path, preview.GetCurrentFileAsync);

        // The return value counts new downloads, here only p1; the second call downloads nothing
        // because p1 is already cached.
        Assert.Equal(1, await cache.RefreshAsync(new[] { "A1", "B2", " " }));
        Assert.Equal(0, await cache.RefreshAsync(new[] { "A1" }));

        Assert.Equal(new[] { "p1" }, cache.CachedPresentationIds());
        // The file lands under preview, then the presentation id, with the name the hub sent.
        Assert.True(File.Exists(Path.Combine(dir.Path, "preview", "p1", "Deck.pptx")));
        // p3, which has no mapped file, is not cached.
        Assert.False(cache.IsCached("p3"));
    }

    [Fact]
    public async Task Preview_download_keeps_only_the_current_file_under_a_safe_name()
    {
        using var dir = new TempDir();
        using var hub = new TestHub()
            .Map("/api/preview/file/p1/localpath", "{\"path\":\"/srv/files/Deck.pptx\"}")
            .Map("/api/preview/file/p1/current", new byte[] { 1, 2 }, fileName: "../../Deck v2.pptx");
        var preview = new PreviewFileService(new HttpClient(), hub.Url, dir.Path);
        Directory.CreateDirectory(Path.Combine(dir.Path, "preview", "p1"));
        // An older file in the presentation folder, which the download is expected to remove.
        File.WriteAllText(Path.Combine(dir.Path, "preview", "p1", "old.pptx"), "old");

        Assert.Equal("/srv/files/Deck.pptx", await preview.GetServerLocalPathAsync("p1"));
        var path = await preview.GetCurrentFileAsync("p1");

        // Only the last name segment, "Deck v2.pptx", is kept, inside preview/p1.
        Assert.Equal(Path.Combine(dir.Path, "preview", "p1", "Deck v2.pptx"), path);
        // The folder ends up holding only the new file.
        Assert.Equal(new[] { path }, Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public async Task Preview_download_gives_null_when_the_hub_has_nothing_or_is_unreachable()
    {
        using var dir = new TempDir();
        // An empty path from the hub counts as nothing.
        using var hub = new TestHub().Map("/api/preview/file/p1/localpath", "{\"path\":\"\"}");

        Assert.Null(await new PreviewFileService(new HttpClient(), hub.Url, dir.Path).GetServerLocalPathAsync("p1"));
        // No current-file route is mapped, so the download gives null.
        Assert.Null(await new PreviewFileService(new HttpClient(), hub.Url, dir.Path).GetCurrentFileAsync("p1"));
        Assert.Null(await new PreviewFileService(new HttpClient(), TestHub.Unreachable, dir.Path).GetServerLocalPathAsync("p1"));
        // A blank presentation id throws ArgumentException instead of giving null.
        await Assert.ThrowsAsync<ArgumentException>(() => new PreviewFileService(new HttpClient(), hub.Url, dir.Path).GetCurrentFileAsync(" "));
    }

    private sealed class FileBridge : IFileAccessBridge
    {
        /// <summary>
        /// Opens the local file directly, so a missing file makes OpenRead throw.
        /// </summary>
        public Task<Stream> OpenReadAsync(string path) => Task.FromResult<Stream>(File.OpenRead(path));
    }

    [Fact]
    public async Task Upload_posts_the_file_as_one_multipart_part_with_progress()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("Talk.pdf"), "PDFDATA");
        using var hub = new TestHub().Map("/api/preview/upload/p1", "{}");
        var reports = new List<int>();

        // The hub URL has a trailing slash here and none in the refusal test; both reach the
        // upload route.
        var result = await new LocalFileUploadService(new HttpClient(), hub.Url + "/", new FileBridge())
            .UploadAsync("p1", dir.File("Talk.pdf"), "EV 1", new SyncProgress(reports));

        Assert.Equal((true, "Talk.pdf", (string?)null), result);
        // A single request is made, with the event code URL-encoded as a query parameter: "EV 1"
        // becomes EV%201.
        Assert.Equal("/api/preview/upload/p1?eventCode=EV%201", Assert.Single(hub.Requests));
        var body = Encoding.UTF8.GetString(hub.Bodies[0]);
        // Quotes are stripped before matching, so quoted and unquoted name and filename parameters
        // both pass; the part type follows the .pdf extension.
        Assert.Contains("name=file; filename=Talk.pdf", body.Replace("\"", ""));
        Assert.Contains("Content-Type: application/pdf", body);
        Assert.Contains("PDFDATA", body);
        Assert.StartsWith("multipart/form-data", hub.BodyTypes[0]);
        // Progress runs from 0 to 100.
        Assert.Equal(new[] { 0, 100 }, new[] { reports.First(), reports.Last() });
    }

    [Fact]
    public async Task Upload_reports_the_hubs_refusal_and_a_missing_file()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("Talk.pdf"), "x");
        // The hub refuses with 500 and a 300-character body.
        using var hub = new TestHub().Map("/api/preview/upload/p1", new string('e', 300), status: 500, type: "text/plain");
        var service = new LocalFileUploadService(new HttpClient(), hub.Url, new FileBridge());

        var refused = await service.UploadAsync("p1", dir.File("Talk.pdf"), "EV1");
        var missing = await service.UploadAsync("p1", dir.File("none.pdf"), "EV1");

        // The error keeps the status code and only the first 200 characters of the body.
        Assert.Equal("Upload failed (500): " + new string('e', 200), refused.Error);
        // A missing local file yields a failed result with an error instead of an exception.
        Assert.False(missing.Success);
        Assert.NotNull(missing.Error);
    }

    private sealed class SyncProgress(List<int> reports) : IProgress<int>
    {
        public void Report(int value) => reports.Add(value);
    }

    [Fact]
    public async Task Station_media_is_cached_by_stored_name_and_checked_against_its_hash()
    {
        using var dir = new TempDir();
        var logo = new byte[] { 1, 2, 3 };
        // The logo is mapped under its content hash plus .png. The manifest sends that hash
        // upper-case, so the check ignores case, and the background's "00" hash cannot match its
        // byte.
        var name = Sha(logo) + ".png";
        using var hub = new TestHub()
            .Map("/api/stationmedia/resolve?eventCode=EV1&roomId=A1",
                $"[{{\"slotName\":\"RoomLogo\",\"uri\":\"/api/stationmedia/EV1/{name}\",\"sha256\":\"{Sha(logo).ToUpperInvariant()}\"}}," +
                "{\"slotName\":\"RoomBackground\",\"uri\":\"/api/stationmedia/EV1/bad.png\",\"sha256\":\"00\"}]")
            .Map("/api/stationmedia/EV1/" + name, logo)
            .Map("/api/stationmedia/EV1/bad.png", new byte[] { 9 });

        // The refresh returns true even though the background fails its hash check.
        Assert.True(await new StationMediaCacheService(new HttpClient(), hub.Url, dir.Path).RefreshAsync("EV1", "A1"));

        var offline = new StationMediaCacheService(new HttpClient(), TestHub.Unreachable, dir.Path);
        // An offline refresh and a blank event code both return false, yet the manifest saved
        // earlier still lists both slots in order.
        Assert.False(await offline.RefreshAsync("EV1"));
        Assert.False(await offline.RefreshAsync(" "));
        Assert.Equal(new[] { "RoomLogo", "RoomBackground" }, offline.Manifest.Select(m => m.SlotName));
        // A "../" prefix still resolves to the logo's cached file.
        Assert.Equal(logo, File.ReadAllBytes(offline.TryGetCachedPath("../" + name)!));
        // The background that failed its hash was not kept.
        Assert.Null(offline.TryGetCachedPath("bad.png"));
    }

    [Fact]
    public async Task File_sync_downloads_verified_files_and_skips_cached_ones()
    {
        using var dir = new TempDir();
        var good = Guid.NewGuid();
        var bad = Guid.NewGuid();
        using var hub = new TestHub()
            .Map("/api/filesync/room/A1", $"[{{\"presentationId\":\"{good}\",\"fileName\":\"Deck.pptx\",\"sha256Hash\":\"{Sha(new byte[] { 4 })}\"}}," +
                $"{{\"presentationId\":\"{bad}\",\"fileName\":\"Bad.pdf\",\"sha256Hash\":\"00\"}}]")
            .Map($"/api/filesync/download/{good}", new byte[] { 4 })
            .Map($"/api/filesync/download/{bad}", new byte[] { 5 });
        var cache = new FileCacheService(new HttpClient(), hub.Url, dir.Path, "EV1");

        var first = await cache.SyncManifestAsync("A1");
        var second = await cache.SyncManifestAsync("A1");

        // The first pass gives 1 downloaded, 0 skipped and 1 failed while Success stays true; the
        // second pass skips the verified file and downloads nothing.
        Assert.Equal((true, 1, 0, 1), (first.Success, first.DownloadedCount, first.SkippedCount, first.FailedCount));
        Assert.Equal((1, 0), (second.SkippedCount, second.DownloadedCount));
        // The cached lookup goes by presentation id; the file name passed need not match.
        Assert.NotNull(cache.GetCachedFilePath(good, "Other.pptx"));
        Assert.Null(cache.GetCachedFilePath(bad, "Bad.pdf"));
        // A room with no mapped manifest fails the sync.
        Assert.False(await new FileCacheService(new HttpClient(), hub.Url, dir.Path, "EV1").SyncManifestAsync("B2"));
    }
}

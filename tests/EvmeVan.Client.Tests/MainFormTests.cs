/*
 * Drives a room- or preview-mode MainForm against a local TestHub and checks what reaches disk and
 * what the launched program receives. Each test builds a fresh TempDir that holds the config file,
 * the cache folder and a shell script registered as the PowerPoint launcher. The script writes its
 * first argument to opened.txt, and Opened polls for that file, so a launch can be observed
 * without a real presentation program. The sync and offline tests share RoomHub's routes.
 * SyncAsync must run first to fill the cache; after that the hub can be disposed and ServeAsync
 * and HandleMessageAsync still answer from disk.
 */
using System.Diagnostics;
using System.Text;
using EvmeVan.Client.Core;
using EvmeVan.Client.Core.Configuration;

namespace EvmeVan.Client.Tests;

/// <summary>The main window's jobs through its own message handler, request handler and sync work.</summary>
public class MainFormTests
{
    /// <summary>
    /// Bytes served by RoomHub's logo route; the sync test compares them byte for byte with what
    /// ServeAsync returns from the cache.
    /// </summary>
    private static readonly byte[] Logo = { 1, 2, 3 };

    // A window would put its own synchronization context on the test's thread, where no message
    // loop runs the awaits' continuations.
    static MainFormTests() => System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>A room-mode window whose PowerPoint program is a script noting the path it was given.</summary>
    private static MainForm Window(TempDir dir, string hubUrl, string mode = "room") => new(new ClientConfig
    {
        HubUrl = hubUrl,
        Mode = mode,
        RoomCode = "A1",
        EventCode = "EV1",
        LaunchApps = new() { ["powerpoint"] = Script(dir) },
    }, dir.File("client-config.json"), dir.File("cache"));

    /// <summary>
    /// Writes a two-line shell script that echoes its first argument into opened.txt, then marks it
    /// executable. It waits for chmod to finish so the file can run before the window launches it.
    /// Because it relies on /bin/sh and chmod, these tests need a Unix-like host.
    /// </summary>
    private static string Script(TempDir dir)
    {
        File.WriteAllText(dir.File("open.sh"), $"#!/bin/sh\necho \"$1\" > \"{dir.File("opened.txt")}\"\n");
        Process.Start("chmod", $"+x \"{dir.File("open.sh")}\"")!.WaitForExit();
        return dir.File("open.sh");
    }

    private static string? Opened(TempDir dir)
    {
        // Polls up to 50 times at 100 ms, about five seconds, because the launched script runs on
        // its own. If the file is still missing after that, the result is null, which fails the
        // path assertions.
        for (var i = 0; i < 50 && !File.Exists(dir.File("opened.txt")); i++) Thread.Sleep(100);
        return File.Exists(dir.File("opened.txt")) ? File.ReadAllText(dir.File("opened.txt")).Trim() : null;
    }

    /// <summary>
    /// Routes for one room, A1 in event EV1: the display page, room data that names presentation p1
    /// as loaded, p1's current file named Deck.pptx through its Content-Disposition header, and a
    /// station media listing whose RoomLogo entry points at the logo route.
    /// </summary>
    private static TestHub RoomHub() => new TestHub()
        .Map("/display/room.html", "<html>room</html>", type: "text/html")
        .Map("/api/views/roomdata?roomCode=A1", "{\"eventCode\":\"EV1\",\"sessions\":[{\"presentations\":[{\"id\":\"p1\",\"fileLoaded\":true}]}]}")
        .Map("/api/preview/file/p1/current", new byte[] { 7 }, fileName: "Deck.pptx")
        .Map("/api/stationmedia/resolve?eventCode=EV1", $"[{{\"slotName\":\"RoomLogo\",\"uri\":\"/api/stationmedia/EV1/logo.png\",\"sha256\":\"\"}}]")
        .Map("/api/stationmedia/EV1/logo.png", Logo);

    /// <summary>
    /// Reads a served reply's body as text. Because of the null-forgiving operator, a null reply
    /// throws here instead of failing an assertion.
    /// </summary>
    private static string Read(MainForm.Reply? reply) => new StreamReader(reply!.Body).ReadToEnd();

    [Fact]
    public async Task Open_fetches_the_current_file_and_hands_it_down_the_controller_chain()
    {
        using var dir = new TempDir();
        using var hub = new TestHub()
            .Map("/api/preview/file/p1/localpath", "{\"path\":\"/nowhere/Deck.pptx\"}")
            .Map("/api/preview/file/p1/current", new byte[] { 7 }, fileName: "Deck.pptx");
        using var window = Window(dir, hub.Url);

        Assert.Equal("Opened Deck.pptx", await window.HandleMessageAsync("{\"type\":\"open\",\"presentationId\":\"p1\"}"));

        // The localpath route names a file that does not exist, and the expected launch path is
        // the cached download under cache/preview/p1. So the file is fetched from the current
        // route, not opened in place.
        Assert.Equal(Path.Combine(dir.File("cache"), "preview", "p1", "Deck.pptx"), Opened(dir));
    }

    [Fact]
    public async Task Upload_posts_the_local_file_to_the_presentation()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("Talk.pdf"), "PDFDATA");
        using var hub = new TestHub().Map("/api/preview/upload/p1", "{}");
        using var window = Window(dir, hub.Url, "preview");

        // The path is serialized with JsonSerializer so that backslashes and quotes in the temp
        // path stay valid JSON inside the message.
        var result = await window.HandleMessageAsync($"{{\"type\":\"upload\",\"presentationId\":\"p1\",\"path\":{System.Text.Json.JsonSerializer.Serialize(dir.File("Talk.pdf"))}}}");

        Assert.Equal("Uploaded Talk.pdf", result);
        // Exactly one request reaches the hub, and the window appends the configured event code
        // EV1 as a query string to the upload route.
        Assert.Equal("/api/preview/upload/p1?eventCode=EV1", Assert.Single(hub.Requests));
        Assert.StartsWith("multipart/form-data", hub.BodyTypes[0]);
        Assert.Contains("PDFDATA", Encoding.UTF8.GetString(hub.Bodies[0]));
    }

    [Fact]
    public async Task Theme_install_writes_the_file_saves_the_config_and_serves_the_theme()
    {
        using var dir = new TempDir();
        // No hub is needed, because the theme is written locally; an address nothing listens on is
        // enough.
        using var window = Window(dir, TestHub.Unreachable);

        Assert.Equal("Installed the Room theme", await window.HandleMessageAsync("{\"type\":\"theme\",\"kind\":\"Room\",\"theme\":{\"accent\":\"#fff\"}}"));

        // The kind Room is stored lowercased as room in StationThemes. Reloading the config from
        // disk shows that it was saved, not just held in memory.
        var path = ClientConfig.Load(dir.File("client-config.json")).StationThemes!["room"];
        Assert.Equal("{\"accent\":\"#fff\"}", File.ReadAllText(path));
        // The local view route is answered from the installed theme file without contacting the
        // host in the URL.
        Assert.Equal("{\"accent\":\"#fff\"}", Read(await window.ServeAsync("http://127.0.0.1:1/api/views/local/room")));
    }

    [Fact]
    public async Task Sync_fills_the_display_room_file_and_station_media_caches()
    {
        using var dir = new TempDir();
        using var hub = RoomHub();
        using var window = Window(dir, hub.Url);

        await window.SyncAsync();

        var cache = dir.File("cache");
        Assert.Equal("<html>room</html>", File.ReadAllText(Path.Combine(cache, "displaycache", "display", "room.html")));
        // Room data is cached under a key built from the room code, the same way
        // DisplayRequestPlanner maps it.
        Assert.True(File.Exists(Path.Combine(cache, "displaycache", "data", "roomdata-A1.json")));
        Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(Path.Combine(cache, "preview", "p1", "Deck.pptx")));
        var media = await window.ServeAsync(hub.Url + "/api/stationmedia/EV1/logo.png");
        // Cached station media comes back as image/png with a one-year immutable cache header
        // (31536000 seconds).
        Assert.Equal(("image/png", "public, max-age=31536000, immutable"), (media!.ContentType, media.CacheControl));
        // ReadBytes(10) asks for more than three bytes, so equality also proves the body holds
        // nothing beyond the logo.
        Assert.Equal(Logo, new BinaryReader(media.Body).ReadBytes(10));
    }

    [Fact]
    public async Task With_the_hub_gone_the_page_and_the_presentation_come_from_the_cache()
    {
        using var dir = new TempDir();
        // No using here, because the hub is disposed by hand after the sync to take it offline.
        var hub = RoomHub();
        using var window = Window(dir, hub.Url);
        await window.SyncAsync();
        var url = hub.Url;
        hub.Dispose();

        // The query string is ignored when the cached page is matched, and a page that was never
        // synced gives null instead of an error.
        Assert.Equal("<html>room</html>", Read(await window.ServeAsync(url + "/display/room.html?roomCode=A1")));
        Assert.Null(await window.ServeAsync(url + "/display/other.html"));
        Assert.Equal("Opened Deck.pptx", await window.HandleMessageAsync("{\"type\":\"open\",\"presentationId\":\"p1\"}"));
        Assert.EndsWith("Deck.pptx", Opened(dir));
    }

    [Fact]
    public async Task An_unknown_presentation_opens_nothing()
    {
        using var dir = new TempDir();
        using var hub = new TestHub();
        using var window = Window(dir, hub.Url);

        // An empty hub answers 404 on every route and nothing is cached, so the window reports the
        // missing file as a message instead of throwing.
        Assert.Equal("Presentation p9 has no file to open.", await window.HandleMessageAsync("{\"type\":\"open\",\"presentationId\":\"p9\"}"));
    }
}

/*
 * Checks the request-mapping and path helpers the client uses before it touches disk or network,
 * along with theme installation, icon loading and the PowerPoint controller's fallback. The
 * planner theories pair a request path with the expected cache key and content type; null means
 * the request is not cached. StationMediaRequestPlanner is given a table of local names and two
 * callbacks, one for the cache lookup and one for the file-exists check.
 */
using EvmeVan.Client.Core;
using EvmeVan.Client.Core.Configuration;
using EvmeVan.Client.Core.Platform.Windows;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Tests;

public class PlannerTests
{
    /// <summary>
    /// The rows show the expected normalizations. A leading hub segment is dropped and the file
    /// name lowercased. The encoded space and the slash are removed from a room code (A%201/b
    /// becomes A1b). roomId wins over roomCode. Resolve is keyed by room when roomId is given and
    /// by signage when kind is Signage. Roomdata with no identifier is not cached.
    /// </summary>
    [Theory]
    [InlineData("/hub/display/ROOM.html?x=1", "display/room.html", "text/html")]
    [InlineData("/display/lib/hls.light.min.js", "display/lib/hls.light.min.js", "text/javascript")]
    [InlineData("/api/views/roomdata?roomCode=A%201/b", "data/roomdata-A1b.json", "application/json")]
    [InlineData("/api/views/roomdata?roomId=R1&roomCode=R2", "data/roomdata-R1.json", "application/json")]
    [InlineData("/api/views/signagedata?eventCode=EV1", "data/signagedata-EV1.json", "application/json")]
    [InlineData("/api/views/resolve?eventCode=EV1&roomId=A1", "data/resolve-room-A1.json", "application/json")]
    [InlineData("/api/views/resolve?kind=Signage&eventCode=EV1", "data/resolve-signage-EV1.json", "application/json")]
    [InlineData("/api/views/roomdata", null, null)]
    [InlineData("/api/other", null, null)]
    public void Display_requests_map_to_cache_keys(string request, string? key, string? type)
    {
        var plan = DisplayRequestPlanner.ForRequest(request);

        Assert.Equal(key, plan?.CacheKey);
        Assert.Equal(type, plan?.ContentType);
    }

    /// <summary>
    /// The kind is the lowercased remainder after /api/views/local/, with the query and any
    /// trailing slash removed. An empty remainder or a different route gives null.
    /// </summary>
    [Theory]
    [InlineData("/api/views/local/Room", "room")]
    [InlineData("/api/views/local/stream?fileId=1", "stream")]
    [InlineData("/api/views/local/Foo/Bar/", "foo/bar")]
    [InlineData("/api/views/local/", null)]
    [InlineData("/api/views/room", null)]
    public void Theme_kind_is_taken_from_local_view_requests(string request, string? kind)
    {
        Assert.Equal(kind, DisplayRequestPlanner.ThemeKindForRequest(request));
    }

    /// <summary>
    /// Only the localfiles route itself matches; a longer path under it does not.
    /// </summary>
    [Theory]
    [InlineData("/api/views/localfiles?path=/x", true)]
    [InlineData("/api/views/localfiles/more", false)]
    public void Local_files_listing_is_recognised(string request, bool expected)
    {
        Assert.Equal(expected, DisplayRequestPlanner.IsLocalFilesRequest(request));
    }

    /// <summary>
    /// Local names are looked up in the table. An entry with a null path, or one whose file check
    /// fails, is passed on as null; a local file that is found is served with no-store. Other names
    /// go to the cache callback and get the immutable year-long header when it returns a path. A
    /// trailing slash on the name is tolerated.
    /// </summary>
    [Theory]
    [InlineData("/api/stationmedia/local/jane/", "/media/jane.mp4", "no-store")]
    [InlineData("/api/stationmedia/local/bob", null, null)]
    [InlineData("/api/stationmedia/local/gone", null, null)]
    [InlineData("/api/stationmedia/EV1/abc.png", "/cache/abc.png", "public, max-age=31536000, immutable")]
    [InlineData("/api/stationmedia/EV1/missing.png", null, null)]
    public void Station_media_requests_are_served_locally_or_passed_on(string request, string? file, string? cacheControl)
    {
        var local = new Dictionary<string, string?> { ["jane"] = "/media/jane.mp4", ["bob"] = null, ["gone"] = "/media/gone.mp4" };

        var plan = StationMediaRequestPlanner.ForRequest(request, local,
            name => name == "abc.png" ? "/cache/abc.png" : null,
            path => path != "/media/gone.mp4");

        Assert.Equal(file, plan?.FilePath);
        Assert.Equal(cacheControl, plan?.CacheControl);
    }

    [Fact]
    public void File_path_guard_admits_paths_under_an_allowed_root()
    {
        using var dir = new TempDir();

        // The .. segment is resolved before the check, so a/../talks becomes talks under the root,
        // and that normalized path is what Validate returns.
        Assert.Equal(Path.Combine(dir.Path, "talks"), FilePathGuard.Validate(Path.Combine(dir.Path, "a", "..", "talks"), new[] { dir.Path }));
    }

    [Theory]
    [InlineData("", typeof(ArgumentException))]
    [InlineData("//server/share", typeof(UnauthorizedAccessException))]
    [InlineData("relative/dir", typeof(UnauthorizedAccessException))]
    [InlineData("..", typeof(UnauthorizedAccessException))]
    [InlineData("-sibling", typeof(UnauthorizedAccessException))]
    public void File_path_guard_refuses_other_paths(string relative, Type expected)
    {
        using var dir = new TempDir();
        // Builds the refused cases: an empty string, a UNC-style path, a relative path, a path
        // that climbs out of the root, and a sibling folder whose name only starts with the root's
        // name.
        var candidate = relative == ".." ? Path.Combine(dir.Path, "..", "etc") : relative == "-sibling" ? dir.Path + relative : relative;

        // An empty path throws ArgumentException; every other refused path throws
        // UnauthorizedAccessException.
        Assert.IsType(expected, Record.Exception(() => FilePathGuard.Validate(candidate, new[] { dir.Path })));
    }

    [Fact]
    public void Station_theme_is_installed_per_kind_and_recorded_in_the_config()
    {
        using var dir = new TempDir();
        var config = new ClientConfig { EventCode = "EV1", Mode = "room", RoomCode = "A1" };

        // Kinds are lowercased, so Room and room both write themes/room.json. The second install
        // overwrites the first, and the config keeps a single entry.
        var path = StationThemeInstaller.Install("Room", "{\"accent\":\"#fff\"}", dir.Path, config);
        StationThemeInstaller.Install("room", "{\"accent\":\"#000\"}", dir.Path, config);

        Assert.Equal(Path.Combine(dir.Path, "themes", "room.json"), path);
        Assert.Equal("{\"accent\":\"#000\"}", File.ReadAllText(path));
        Assert.Equal(path, Assert.Single(config.StationThemes!).Value);
        // The station id joins event code, mode, room code and machine name with pipes, all
        // lowercased: EV1, room, A1 and PC7 give ev1|room|a1|pc7.
        Assert.Equal("ev1|room|a1|pc7", StationThemeInstaller.ComputeStationId(config, "PC7"));
    }

    [Theory]
    [InlineData("main")]
    [InlineData("")]
    public void App_icons_are_embedded_for_both_branches(string branch)
    {
        // An empty branch name must still yield an embedded icon, just as a named branch does.
        using var icon = AppIcon.Load(branch);
        Assert.NotNull(icon);
    }

    [Fact]
    public async Task PowerPoint_controller_passes_on_when_PowerPoint_is_absent()
    {
        // Without the program installed, the controller still claims .pptx files, ignoring case.
        // LaunchAsync returns null instead, which passes the file on to the next controller.
        using var controller = new PowerPointComController();

        Assert.True(controller.CanHandle("talk.PPTX"));
        Assert.False(controller.CanHandle("talk.pdf") || controller.CanHandle("talk"));
        Assert.Null(await controller.LaunchAsync("talk.pptx", LaunchMode.FullScreen));
    }
}

/*
 * Tests the launcher's pieces: the relaunch handoff arguments, the writer that tees console output
 * into a capped log file, the client config file and its validation, and the choice of update hub.
 * Each test that needs files gets its own TempDir. The argument strings RelaunchHandoff produces
 * are fed back to its own parser, so producer and parser are checked against each other.
 */
using System.Diagnostics;
using EvmeVan.Client.Core.Configuration;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Tests;

public class LauncherTests
{
    [Fact]
    public void Handoff_round_trips_through_the_relaunch_arguments()
    {
        // ForRollback's arguments are split on spaces and appended after an unrelated flag; the
        // parser takes out its own flags and leaves --kiosk.
        var parsed = RelaunchHandoff.Parse(new[] { "--kiosk" }.Concat(RelaunchHandoff.ForRollback().Split(' ')).ToArray());

        // The handoff names the current process as the one to wait for.
        Assert.Equal(Process.GetCurrentProcess().Id, parsed.WaitPid);
        Assert.True(parsed.SkipUpdateCheck);
        Assert.Equal(new[] { "--kiosk" }, parsed.RemainingArgs);
        // Unlike rollback, the update handoff does not skip the next update check.
        Assert.False(RelaunchHandoff.Parse(RelaunchHandoff.ForUpdate().Split(' ')).SkipUpdateCheck);
    }

    [Theory]
    [InlineData("--wait-pid=abc", null, false)]
    [InlineData("--WAIT-PID=42", 42, false)]
    [InlineData("--Skip-Update-Check", null, true)]
    public void Handoff_flags_are_consumed_even_when_malformed(string arg, int? pid, bool skip)
    {
        // Flag names match without regard to case and are removed from the remaining arguments
        // even when the pid does not parse: --wait-pid=abc gives no pid but still disappears.
        var parsed = RelaunchHandoff.Parse(new[] { arg, "x" });

        Assert.Equal(pid, parsed.WaitPid);
        Assert.Equal(skip, parsed.SkipUpdateCheck);
        Assert.Equal(new[] { "x" }, parsed.RemainingArgs);
    }

    [Fact]
    public void Waiting_for_an_exited_predecessor_returns_at_once()
    {
        var sw = Stopwatch.StartNew();
        // int.MaxValue is used as the pid of a process that is not running, so the wait returns
        // well before the 30-second limit.
        RelaunchHandoff.WaitForPredecessor(int.MaxValue, TimeSpan.FromSeconds(30));
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Tee_mirrors_lines_to_the_log_and_partial_writes_to_the_console_only()
    {
        using var dir = new TempDir();
        var console = new StringWriter();
        var tee = new TeeTextWriter(console, dir.File("client.log"));

        // A partial write reaches the console at once, but the log gets only whole lines, each
        // prefixed with a timestamp to the millisecond.
        tee.Write("partial ");
        tee.WriteLine("line one");

        Assert.Equal("partial line one" + Environment.NewLine, console.ToString());
        var log = File.ReadAllLines(dir.File("client.log"));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} line one$", Assert.Single(log));
    }

    [Theory]
    [InlineData(11, false)]
    [InlineData(10, true)]
    public void Tee_discards_a_log_over_the_cap_when_opened(int existingBytes, bool kept)
    {
        using var dir = new TempDir();
        // With a 10-byte cap, an existing 11-byte log is discarded when the writer opens, while a
        // 10-byte log is kept and the new line is added after it.
        File.WriteAllText(dir.File("client.log"), new string('x', existingBytes));

        new TeeTextWriter(new StringWriter(), dir.File("client.log"), maxBytes: 10).WriteLine("new");

        Assert.Equal(kept, File.ReadAllText(dir.File("client.log")).StartsWith(new string('x', existingBytes)));
    }

    [Fact]
    public void Config_saves_camelCase_keys_the_launcher_reads_and_loads_them_back()
    {
        using var dir = new TempDir();
        var path = dir.File("client-config.json");
        // Keys are written in camelCase, such as onlineHubUrl, and the derived Resolved properties
        // are not serialized.
        new ClientConfig
        {
            HubUrl = "http://127.0.0.1:5080", OnlineHubUrl = "http://127.0.0.1:5081", EventCode = "EV1",
            RoomCodes = new List<string> { "A1", "B2" }, AutoUpdate = false,
            StationMedia = new Dictionary<string, string> { ["RoomWait1"] = "wait.mp4" },
        }.Save(path);

        var json = File.ReadAllText(path);
        Assert.Contains("\"onlineHubUrl\": \"http://127.0.0.1:5081\"", json);
        Assert.Contains("\"autoUpdate\": false", json);
        Assert.DoesNotContain("resolved", json, StringComparison.OrdinalIgnoreCase);

        var loaded = ClientConfig.Load(path);
        Assert.True(loaded.Validate(out var errors), string.Join("; ", errors));
        // ResolvedRoomCodes gives the RoomCodes list when it is set.
        Assert.Equal(new[] { "A1", "B2" }, loaded.ResolvedRoomCodes);
        Assert.False(loaded.ResolvedAutoUpdate);
        Assert.Equal("wait.mp4", loaded.StationMedia!["RoomWait1"]);
    }

    [Fact]
    public void Missing_config_gives_defaults_that_fail_validation_and_broken_json_throws()
    {
        using var dir = new TempDir();
        // A missing file loads defaults instead of throwing. The defaults lack a hub URL, so
        // validation fails, and auto-update falls back to ClientVersionInfo.DefaultAutoUpdate.
        var config = ClientConfig.Load(dir.File("client-config.json"));

        Assert.False(config.Validate(out var errors));
        Assert.Contains(errors, e => e.Contains("hub URL"));
        Assert.Equal(ClientVersionInfo.DefaultAutoUpdate, config.ResolvedAutoUpdate);

        File.WriteAllText(dir.File("broken.json"), "{ not json");
        // Malformed JSON makes Load throw.
        Assert.ThrowsAny<Exception>(() => ClientConfig.Load(dir.File("broken.json")));
    }

    [Theory]
    [InlineData("room", "http://127.0.0.1:1", null, "EV", "A1", null, null)]
    [InlineData("signage", "https://hub.test", "http://127.0.0.1:2", "EV", "", null, null)]
    [InlineData("preview", "http://127.0.0.1:1", null, "EV", "", "PREPRO-01", null)]
    [InlineData("room", "127.0.0.1:1", null, "EV", "A1", null, "Local hub")]
    [InlineData("room", "ftp://127.0.0.1", null, "EV", "A1", null, "Local hub")]
    [InlineData("room", "http://127.0.0.1:1", "not a url", "EV", "A1", null, "Online update hub")]
    [InlineData("kiosk", "http://127.0.0.1:1", null, "EV", "A1", null, "Mode")]
    [InlineData("room", "http://127.0.0.1:1", null, " ", "A1", null, "Event code")]
    [InlineData("room", "http://127.0.0.1:1", null, "EV", "", null, "Room code")]
    [InlineData("preview", "http://127.0.0.1:1", null, "EV", "A1", "", "Station name")]
    public void Config_validation_rules(string mode, string hub, string? online, string ev, string room, string? station, string? error)
    {
        // Each failing row yields exactly one error whose text starts with the expected prefix.
        // The hub URL needs an http or https scheme, a given online hub URL must parse as a URL,
        // and kiosk is not an accepted mode. The event code must not be blank, room mode needs a
        // room code, and preview mode rejects an empty station name.
        var config = new ClientConfig { Mode = mode, HubUrl = hub, OnlineHubUrl = online, EventCode = ev, RoomCode = room, StationName = station };

        Assert.Equal(error == null, config.Validate(out var errors));
        if (error != null) Assert.StartsWith(error, Assert.Single(errors));
    }

    [Fact]
    public void PersistAutoUpdate_rewrites_only_its_key()
    {
        using var dir = new TempDir();
        var path = dir.File("client-config.json");
        File.WriteAllText(path, "{\"hubUrl\":\"http://127.0.0.1:5080\",\"custom\":{\"a\":1},\"autoUpdate\":true}");

        // Only autoUpdate changes; the unknown custom key and the hub URL survive the rewrite.
        ClientConfig.PersistAutoUpdate(path, false);

        var json = File.ReadAllText(path);
        Assert.Contains("\"custom\"", json);
        Assert.False(ClientConfig.Load(path).AutoUpdate);
        Assert.Equal("http://127.0.0.1:5080", ClientConfig.Load(path).HubUrl);
    }

    [Theory]
    [InlineData(" http://127.0.0.1:5080/ ", "dev", "http://127.0.0.1:5080")]
    [InlineData(null, "main", UpdateHub.ProductionHubUrl)]
    [InlineData("", "feature-x", UpdateHub.DevHubUrl)]
    public void Update_hub_is_the_configured_one_else_the_build_branchs(string? configured, string branch, string expected)
    {
        // A configured URL is trimmed and loses its trailing slash. With none configured, main
        // builds get the production hub and the feature-x branch gets the dev hub.
        Assert.Equal(expected, UpdateHub.Resolve(configured, branch));
    }
}

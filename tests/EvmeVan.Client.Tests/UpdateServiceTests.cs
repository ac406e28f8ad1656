/*
 * Exercises UpdateService's check, list, stage, verify and apply steps, plus the release-note
 * formatting helpers, against a TestHub. NewBuild is the body the hub serves for a download, and
 * NewHash is its SHA-256 as uppercase hex without dashes. The stage test calls StageUpdateAsync,
 * HasValidStagedUpdate and ApplyStagedUpdate in that order. The staged file sits at the target
 * path plus .new, and the replaced binary is kept at .old.
 */
using System.Security.Cryptography;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Tests;

public class UpdateServiceTests
{
    private static readonly byte[] NewBuild = { 1, 2, 3, 4 };
    private static readonly string NewHash = Hex(NewBuild);

    private static string Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // BitConverter gives uppercase byte pairs joined by dashes; removing the dashes gives 64
        // uppercase hex characters.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    [Theory]
    [InlineData("OLDHASH", true)]
    [InlineData("lower", false)]
    public async Task Check_reports_an_update_when_the_hash_differs(string current, bool available)
    {
        using var hub = new TestHub().Map("/api/client/version/win-x64",
            $"{{\"version\":\"2.0\",\"sha256Hash\":\"{NewHash}\",\"releaseNotes\":\"branch=main\\nFix\"}}");
        var service = new UpdateService(new HttpClient(), hub.Url + "/");

        // The lower row passes the hub's own hash in lowercase and expects no update, so the
        // comparison ignores case. OLDHASH differs and reports an update.
        var check = await service.CheckForUpdateAsync("win-x64", current == "lower" ? NewHash.ToLowerInvariant() : current);

        Assert.Equal(available, check.IsUpdateAvailable);
        Assert.Equal("2.0", check.Version);
        // The download URL is built from the base, platform and version. The base here ends in a
        // slash, yet only one slash appears before api.
        Assert.Equal($"{hub.Url}/api/client/download/win-x64/2.0", check.DownloadUrl);
        Assert.Equal("branch=main\nFix", check.ReleaseNotes);
    }

    [Theory]
    [InlineData(500, "{}", typeof(HttpRequestException))]
    [InlineData(200, "{\"version\":\"2.0\"}", typeof(InvalidOperationException))]
    public async Task Check_fails_on_an_error_status_or_a_response_without_hash(int status, string body, Type expected)
    {
        using var hub = new TestHub().Map("/api/client/version/win-x64", body, status);

        // A 500 status surfaces as HttpRequestException, and a 200 response lacking sha256Hash
        // surfaces as InvalidOperationException.
        var ex = await Record.ExceptionAsync(() => new UpdateService(new HttpClient(), hub.Url).CheckForUpdateAsync("win-x64", "X"));

        Assert.IsType(expected, ex);
    }

    [Fact]
    public async Task Version_list_drops_inactive_and_incomplete_entries_newest_first()
    {
        using var hub = new TestHub().Map("/api/client/versions?platform=win-x64", "[" +
            "{\"version\":\"1.0\",\"sha256Hash\":\"A\",\"releasedDateUtc\":\"2026-01-02T03:04:05Z\"}," +
            "{\"version\":\"1.2\",\"sha256Hash\":\"B\",\"isActive\":false}," +
            "{\"version\":\"1.1\",\"sha256Hash\":\"\"}," +
            "{\"sha256Hash\":\"C\"}," +
            "{\"version\":\"1.3\",\"sha256Hash\":\"D\",\"isActive\":true,\"releaseNotes\":\"n\"}]");

        // Entries with isActive false are dropped, as are entries with a missing version or a
        // missing or empty hash. An absent isActive counts as active. What remains comes newest
        // first, so 1.3 precedes 1.0.
        var list = await new UpdateService(new HttpClient(), hub.Url).ListVersionsAsync("win-x64");

        Assert.Equal(new[] { "1.3", "1.0" }, list.Select(v => v.Version));
        Assert.Equal("n", list[0].ReleaseNotes);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), list[1].ReleasedDateUtc);
    }

    [Fact]
    public async Task Stage_verify_and_apply_swap_the_binary_and_keep_the_old_one()
    {
        using var dir = new TempDir();
        using var hub = new TestHub().Map("/api/client/download/win-x64/2.0", NewBuild);
        var self = dir.File("EvmeVan.Client.Launcher.exe");
        File.WriteAllBytes(self, new byte[] { 9 });
        var service = new UpdateService(new HttpClient(), hub.Url);

        // Staging is given the expected hash in lowercase and verification in uppercase, so both
        // compare without regard to case.
        Assert.True(await service.StageUpdateAsync("win-x64", "2.0", NewHash.ToLowerInvariant(), self));
        Assert.True(service.HasValidStagedUpdate(self, NewHash));
        Assert.True(service.ApplyStagedUpdate(self));

        Assert.Equal(NewBuild, File.ReadAllBytes(self));
        // Apply moves the previous binary to .old instead of deleting it.
        Assert.Equal(new byte[] { 9 }, File.ReadAllBytes(self + ".old"));
        // The first call computes the hash and writes the .hash sidecar; the repeated call must
        // give the same value once the sidecar exists.
        Assert.Equal(NewHash, service.ComputeFileHashCached(self, self + ".hash"));
        Assert.Equal(NewHash, service.ComputeFileHashCached(self, self + ".hash"));
        // The first apply consumed the .new file, so a second apply has nothing to swap and
        // returns false.
        Assert.False(service.ApplyStagedUpdate(self));
    }

    [Fact]
    public async Task A_staged_file_that_fails_verification_is_deleted()
    {
        using var dir = new TempDir();
        using var hub = new TestHub().Map("/api/client/download/win-x64/2.0", NewBuild);
        var self = dir.File("client.exe");
        var service = new UpdateService(new HttpClient(), hub.Url);

        // A hash mismatch makes staging return false and removes the downloaded .new file.
        Assert.False(await service.StageUpdateAsync("win-x64", "2.0", "WRONG", self));
        Assert.False(File.Exists(self + ".new"));

        // A hand-written .new with the wrong content fails verification, and the check itself
        // deletes the file.
        File.WriteAllBytes(self + ".new", new byte[] { 7 });
        Assert.False(service.HasValidStagedUpdate(self, NewHash));
        Assert.False(File.Exists(self + ".new"));
        // The hub does not map version 9.9 and answers 404, which staging raises as
        // HttpRequestException instead of returning false.
        await Assert.ThrowsAsync<HttpRequestException>(() => service.StageUpdateAsync("win-x64", "9.9", NewHash, self));
    }

    [Fact]
    public void Cached_hash_is_recomputed_when_the_file_changes()
    {
        using var dir = new TempDir();
        var file = dir.File("client.exe");
        File.WriteAllBytes(file, new byte[] { 9 });
        var service = new UpdateService(new HttpClient(), "http://127.0.0.1");
        service.ComputeFileHashCached(file, file + ".hash");

        File.WriteAllBytes(file, NewBuild);
        // The write time is moved a minute ahead so the change is seen even if both writes fall
        // within the file system's timestamp resolution. The cached hash is then stale and must be
        // recomputed.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));

        Assert.Equal(NewHash, service.ComputeFileHashCached(file, file + ".hash"));
    }

    /// <summary>
    /// For the summary, key=value tokens on the first line give the branch and config values joined
    /// by a middle dot, and sha is left out. Plain text is cut to forty characters plus an
    /// ellipsis. An empty config value or blank notes give an empty summary. The excerpt is the
    /// lines after the first, with CRLF turned into LF, limited to maxLines and followed by an
    /// ellipsis line when more lines remain.
    /// </summary>
    [Theory]
    [InlineData("branch=main config=Release sha=1\nFix the thing", "main · Release", "Fix the thing")]
    [InlineData("A first line that is much longer than forty characters", "A first line that is much longer than fo…", "")]
    [InlineData("config=\r\nl1\r\nl2\r\nl3", "", "l1\nl2\n…")]
    [InlineData(" ", "", "")]
    public void Release_notes_are_summarised_and_excerpted(string notes, string summary, string excerpt)
    {
        Assert.Equal(summary, ReleaseNoteFormat.BuildSummary(notes));
        Assert.Equal(excerpt, ReleaseNoteFormat.CommitMessageExcerpt(notes, maxLines: 2));
    }

    [Fact]
    public void Release_note_excerpt_is_capped_in_characters()
    {
        // maxChars caps the excerpt: the nine x's after the first line are cut to five, followed
        // by the ellipsis.
        Assert.Equal(new string('x', 5) + "…", ReleaseNoteFormat.CommitMessageExcerpt("s\n" + new string('x', 9), maxChars: 5));
    }
}

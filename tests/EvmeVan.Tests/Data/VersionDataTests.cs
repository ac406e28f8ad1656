/*
 * Runs the client-version and server-version repositories against a fresh migrated SQLite database
 * that each test builds for itself, so the two tests share no state. The first test seeds three
 * releases and checks which one is the latest active, how downloads are counted and in what order
 * versions are listed. The second checks three things: repeated reports from one server update a
 * single row, a backdated report turns that server offline, and deployment history keeps only the
 * newest entry active.
 */
using Dapper;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Data;

/// <summary>Client versions with their downloads, and the servers' reported and deployed versions.</summary>
public class VersionDataTests
{
    [Fact]
    public async Task ClientVersions_GiveLatestActive_AndCountDownloads()
    {
        using var db = new TestDatabase();
        var repo = new ClientVersionRepository(db.Factory);
        // The month argument sets the release date, so releases made in months 1, 2 and 3 sort
        // oldest to newest.
        ClientVersion Release(string id, string version, int month, string channel = "release") => new()
        {
            Id = id, Platform = "windows", Version = version, Channel = channel, Sha256Hash = "h", FilePath = "f",
            ReleasedDateUtc = new DateTime(2026, month, 1, 0, 0, 0, DateTimeKind.Utc), IsActive = true,
        };
        // Kept in a variable so the same entity can later be deactivated and written back with
        // UpdateAsync.
        var current = Release("v2", "1.1.0", 2);
        await repo.CreateAsync(Release("v1", "1.0.0", 1));
        await repo.CreateAsync(current);
        await repo.CreateAsync(Release("v3", "1.2.0", 3, "beta"));
        // 1.2.0 is the newest release, but it is in the beta channel, so the newest active release
        // in the release channel is 1.1.0.
        Assert.Equal("1.1.0", (await repo.GetLatestActiveVersionAsync("windows", "release"))!.Version);

        // Two downloads of v1, one with IP and agent and one without, plus one of an unknown id;
        // the later assertion shows the unknown id adds nothing to the statistics and does not
        // throw.
        await repo.RecordDownloadAsync("v1", "127.0.0.1", "agent");
        await repo.RecordDownloadAsync("v1");
        await repo.RecordDownloadAsync("missing");
        var stats = await repo.GetDownloadStatisticsAsync("windows", "release");
        // Only release-channel versions appear (beta v3 is excluded), oldest first, and v2 is
        // listed with zero downloads.
        Assert.Equal(new[] { ("v1", 2), ("v2", 0) }, stats.Select(s => (s.VersionId, s.DownloadCount)));
        Assert.NotNull(stats[0].LastDownloadedAtUtc);

        // With 1.1.0 deactivated, the newest active release in the release channel falls back to
        // 1.0.0.
        current.IsActive = false;
        await repo.UpdateAsync(current);
        Assert.Equal("1.0.0", (await repo.GetLatestActiveVersionAsync("windows", "release"))!.Version);
        // Listing by platform alone includes inactive and beta versions, newest first.
        Assert.Equal(new[] { "1.2.0", "1.1.0", "1.0.0" }, (await repo.GetAllAsync("windows")).Select(v => v.Version));
    }

    [Fact]
    public async Task ServerVersions_UpsertOneRowPerServer_MarkStaleOffline_AndKeepDeploymentHistory()
    {
        using var db = new TestDatabase();
        var repo = new ServerVersionTrackingRepository(db.Factory);
        ServerVersionTracking Report(string version) =>
            new() { ServerCode = "SRV1", Version = version, CommitHash = "c", BuildDate = "b", ImageTag = "t", ImageReference = "r" };
        await repo.UpsertAsync(Report("1.0"));
        // The first row's Id is kept so the second upsert can be shown to change that row rather
        // than add another.
        var first = await repo.GetByServerCodeAsync("SRV1");
        await repo.UpsertAsync(Report("1.1"));

        var all = await repo.GetAllAsync();
        Assert.Equal((first!.Id, "1.1"), (Assert.Single(all).Id, all[0].Version));
        Assert.Single(await repo.GetOnlineServersAsync());
        // Backdates the last report by plain SQL, so the row looks stale without waiting for it to
        // age.
        using (var connection = db.Factory.CreateConnection())
            connection.Execute("UPDATE ServerVersionTracking SET LastReportedUtc = '2020-01-01 00:00:00'");
        // The return value is the number of servers whose status changed, here the single SRV1.
        Assert.Equal(1, await repo.UpdateOnlineStatusAsync());
        Assert.Empty(await repo.GetAllAsync(includeOffline: false));

        foreach (var version in new[] { "1.0", "1.1" })
            await repo.RecordDeploymentAsync(new ServerVersionHistory { ServerCode = "SRV1", Version = version, CommitHash = "c", BuildDate = "b", ImageTag = "t" });
        var history = await repo.GetHistoryByServerCodeAsync("SRV1");
        Assert.Equal(2, history.Count);
        Assert.Equal("1.1", (await repo.GetActiveHistoryAsync("SRV1"))!.Version);
        // The older deployment is no longer active and has a replacement time set.
        Assert.Equal("1.0", Assert.Single(history, h => !h.IsActive && h.ReplacedAtUtc != null).Version);
    }
}

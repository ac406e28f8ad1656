/*
 * Tests for the activity repositories: trackings, entity changes, purge audits and blob clean-up
 * runs. Each test builds a fresh TestDatabase, makes a repository on db.Factory and inserts rows
 * with chosen timestamps. It then checks the ordering, filtering and delete counts that follow
 * from those numbers. No state is shared between tests, and each database is disposed by its using
 * declaration.
 */
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Data;

/// <summary>Trackings, entity changes, purge audits and the blob clean-up log.</summary>
public class ActivityDataTests
{
    /// <summary>
    /// Builds a Tracking with a fresh GUID id and a fixed creator. The tests vary the timestamp to
    /// put a row before or after a cutoff or cursor, and the optional source to mark a row as
    /// coming from another server.
    /// </summary>
    private static Tracking Track(string eventCode, string parentId, int type, long at, string? source = null) => new()
    {
        Id = Guid.NewGuid().ToString(), EventCode = eventCode, ParentEntityId = parentId, TrackingType = type,
        CreatedAtUnixUTC = at, CreatedBy = "op", SourceServerCode = source,
    };

    [Fact]
    public async Task Trackings_PersistAndQueryByEventAndParent()
    {
        using var db = new TestDatabase();
        var repo = new TrackingRepository(db.Factory);
        await repo.InsertAsync(Track("EV", "p1", 10, 100));
        // InsertBatchAsync returns the number of rows written, here the two in the array.
        Assert.Equal(2, await repo.InsertBatchAsync(new[] { Track("EV", "p1", 11, 200), Track("EV2", "p2", 10, 300) }));

        // Rows come back newest first: the EV rows at 100 and 200 return as 200 then 100, and the
        // EV2 row is left out.
        Assert.Equal(new long[] { 200, 100 }, (await repo.GetByEventCodeAsync("EV")).Select(t => t.CreatedAtUnixUTC));
        Assert.Equal(2, await repo.GetCountByParentEntityIdAsync("p1"));
        Assert.Single(await repo.GetByEventCodeAndTrackingTypeAsync("EV", 11));
        // With a cutoff of 150 only the row at 100 is older, so one row is deleted and the rows at
        // 200 and 300 remain.
        Assert.Equal(1, await repo.DeleteOldEntriesAsync(150));
        Assert.Equal(2, (await repo.GetRecentAllAsync()).Count());
    }

    [Fact]
    public async Task Trackings_ChangesAfter_FollowEventAndGlobalParticipantRows_InInsertOrder()
    {
        using var db = new TestDatabase();
        var repo = new TrackingRepository(db.Factory);
        // This link puts person p1 into event EV, which is what makes the GLOBAL tracking for p1
        // count as an EV change below.
        await new ItemParticipantRepository(db.Factory).InsertAsync(
            new ItemParticipant { Id = "l1", EventCode = "EV", ItemId = "i1", ParticipantId = "p1" });
        // Both rows share timestamp 500, so the expected order of first then second can only come
        // from insert order; first is inserted ahead of second for that reason.
        var second = Track("EV", "i1", 10, 500);
        var first = Track("GLOBAL", "p1", 20, 500);
        await repo.InsertBatchAsync(new[]
        {
            first, second,
            Track("GLOBAL", "p9", 20, 500),            // a person outside the event
            Track("EV", "i1", 99, 500),                // a type that is not synced
            Track("EV", "i1", 10, 500, source: "SRV2"), // came from the asking server
            Track("EV", "i1", 10, 400),                // before the cursor
        });

        // With cursor 450, event EV and SRV2 excluded, only first and second remain: p9 has no
        // link into EV, type 99 is dropped, the SRV2 row is excluded and the row at 400 is before
        // the cursor.
        var changes = await repo.GetChangesAfterAsync(450, new[] { "EV" }, excludeSource: "SRV2");
        Assert.Equal(new[] { first.Id, second.Id }, changes.Select(t => t.Id));
        // Five rows lie after 450, and four come back when there is no event list and no excluded
        // source.
        Assert.Equal(4, (await repo.GetChangesAfterAsync(450, null)).Count());
        // Of the three rows for i1 after 450, two are expected back as local changes for SRV1.
        Assert.Equal(2, (await repo.GetLocalChangesForEntityAsync("i1", "SRV1", 450)).Count());
    }

    [Fact]
    public async Task EntityChanges_RecordHistoryPerEntity()
    {
        using var db = new TestDatabase();
        var repo = new EntityChangeRepository(db.Factory);
        // Two changes for e1 at 100 and 200, the later one with SyncSource SRV2, and one for e2 at
        // 50.
        foreach (var (entity, at, source) in new[] { ("e1", 100L, (string?)null), ("e1", 200L, "SRV2"), ("e2", 50L, null) })
            await repo.InsertAsync(new EntityChange
            {
                Id = Guid.NewGuid().ToString(), EntityId = entity, EntityType = "Item", Operation = "Update",
                ChangedAt = "x", ChangedAtUnixUTC = at, ServerCode = "SRV", SyncSource = source,
            });

        Assert.Equal(new long[] { 200, 100 }, (await repo.GetByEntityIdAsync("e1")).Select(c => c.ChangedAtUnixUTC));
        // Only the change that has a SyncSource counts as sync-originated, so the single result is
        // the e1 change from SRV2.
        Assert.Equal("e1", Assert.Single(await repo.GetSyncOriginatedAsync()).EntityId);
        // Cutoff 60 removes only the e2 change at 50; both e1 changes stay inside the 0 to 300
        // range.
        Assert.Equal(1, await repo.DeleteOldEntriesAsync(60));
        Assert.Equal(2, (await repo.GetByDateRangeAsync(0, 300)).Count());
    }

    [Fact]
    public async Task PurgeAudits_KeepTheNewestFirst()
    {
        using var db = new TestDatabase();
        var repo = new PurgeAuditRepository(db.Factory);
        await repo.InsertAsync(new PurgeAudit { EntityType = "Event", EventCodes = "[\"A\"]", BlastRadiusJson = "{}", ConfirmationText = "A", PurgedAtUnixUTC = 100 });
        await repo.InsertAsync(new PurgeAudit { EntityType = "Event", EventCodes = "[\"B\"]", BlastRadiusJson = "{}", ConfirmationText = "B", PurgedAtUnixUTC = 200, TotalRowsDestroyed = 9 });

        // GetRecentAsync(1) caps the result at one row, and that row is the audit with the later
        // PurgedAtUnixUTC of 200.
        var recent = Assert.Single(await repo.GetRecentAsync(1));
        // EntityIds was never set but reads back as an empty JSON array, while TotalRowsDestroyed
        // keeps the 9 given.
        Assert.Equal(("[\"B\"]", 9, "[]"), (recent.EventCodes, recent.TotalRowsDestroyed, recent.EntityIds));
    }

    [Fact]
    public async Task BlobCleanupLog_RecordsRunsAndFindsThemByDate()
    {
        using var db = new TestDatabase();
        var repo = new BlobCleanupLogRepository(db.Factory);
        // BytesFreed of five billion is larger than int.MaxValue, so reading it back checks that
        // the value is not truncated.
        var older = new BlobCleanupLog { RunAtUtc = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), BytesFreed = 5_000_000_000 };
        var newer = new BlobCleanupLog { RunAtUtc = new DateTime(2026, 2, 1, 0, 0, 0, DateTimeKind.Utc), BlobsDeleted = 3, Status = "Failed", ErrorMessage = "io" };
        await repo.CreateAsync(older);
        await repo.CreateAsync(newer);

        // The newer run is a month after the older one, so it is returned as the most recent.
        Assert.Equal(newer.Id, (await repo.GetMostRecentAsync())!.Id);
        Assert.Equal(5_000_000_000, (await repo.GetByIdAsync(older.Id))!.BytesFreed);
        // This two-day window surrounds the older run's time and ends well before the newer run,
        // so only the older run falls inside it.
        var january = await repo.GetByDateRangeAsync(new DateTime(2025, 12, 31), new DateTime(2026, 1, 2));
        Assert.Equal(older.RunAtUtc, Assert.Single(january).RunAtUtc);
    }
}

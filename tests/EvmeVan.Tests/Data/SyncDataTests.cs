/*
 * Tests for the sync repositories: conflicts between two computers, sync log entries and batches,
 * and per-entity sync state including the per-event cursor. Each test writes through one
 * repository on a fresh TestDatabase. It checks both single rows and the aggregate counts that the
 * repositories compute.
 */
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Data;

/// <summary>Sync conflicts, sync logs and per-entity sync states.</summary>
public class SyncDataTests
{
    [Fact]
    public async Task SyncConflicts_RecordResolveAndKeepSeverity()
    {
        using var db = new TestDatabase();
        var repo = new SyncConflictRepository(db.Factory);
        var conflict = new SyncConflict
        {
            EntityId = "e1", EntityType = "Item", SourceComputerName = "A", LocalComputerName = "B",
            SourceValue = "x", LocalValue = "y", Severity = "Warning",
        };
        await repo.CreateAsync(conflict);
        // The second conflict has no values and no severity, and it stays unresolved.
        await repo.CreateAsync(new SyncConflict { EntityId = "e2", EntityType = "Item", SourceComputerName = "A", LocalComputerName = "B" });
        Assert.True(await repo.HasConflictAsync("e1", "Item"));

        conflict.Severity = "Critical";
        await repo.UpdateAsync(conflict);
        // Resolving in favour of local copies LocalValue y into ResolvedValue, records Local as
        // the winner and marks the conflict resolved. The severity raised by UpdateAsync is kept.
        await repo.ResolveLocalWinsAsync(conflict.Id);

        var read = await repo.GetByIdAsync(conflict.Id);
        Assert.Equal(("Critical", true, "y", "Local", "Resolved"), (read!.Severity, read.IsResolved, read.ResolvedValue, read.WinnerSide, read.Status));
        Assert.Equal("e2", Assert.Single(await repo.GetUnresolvedAsync()).EntityId);
        // Both conflicts are found although the computer names are given in the reverse of their
        // stored order, so the lookup works in either direction.
        Assert.Equal(2, (await repo.GetBetweenComputersAsync("B", "A")).Count());
        var stats = await repo.GetStatisticsAsync();
        Assert.Equal((2, 1, 1), (stats["Total"], stats["Resolved"], stats["Unresolved"]));
    }

    [Fact]
    public async Task SyncLogs_RecordBatches_AndFindTheLastSuccessfulPush()
    {
        using var db = new TestDatabase();
        var repo = new SyncLogRepository(db.Factory);
        // Starting a batch writes one active log row, which can be found by the returned batch id.
        var batch = await repo.CreateBatchAsync("Pull", "A", "Received");
        var started = Assert.Single(await repo.GetByBatchIdAsync(batch));
        Assert.Single(await repo.GetActiveAsync());

        var push = new SyncLog { Operation = "Push", SourceComputerName = "A", LocalComputerName = "B", StartedAtUnixUTC = 100 };
        await repo.CreateAsync(push);
        // Completing the push records 3 processed and 1 failed, as the read below confirms.
        await repo.MarkCompletedAsync(push.Id, 3, 2, 1);
        await repo.MarkFailedAsync(started.Id, "boom");

        var last = await repo.GetLastSuccessfulPushAsync("A", "B");
        // IsAutomatic reads back true even though it was never set on the push object.
        Assert.Equal((push.Id, 3, 1, true), (last!.Id, last.EntitiesProcessed, last.EntitiesFailed, last.IsAutomatic));
        Assert.Equal("boom", Assert.Single(await repo.GetFailedSyncsAsync()).ErrorMessage);
        var stats = await repo.GetStatisticsAsync();
        // The statistics values come back as objects holding longs, hence the casts. The failed
        // batch counts as a sync, and only the push contributes processed entities.
        Assert.Equal((2L, 1L, 1L, 3L), ((long)stats["TotalSyncs"], (long)stats["CompletedSyncs"], (long)stats["FailedSyncs"], (long)stats["TotalEntitiesProcessed"]));
    }

    [Fact]
    public async Task SyncStates_QueueEntitiesUntilSynced_AndGiveUpAfterRetries()
    {
        using var db = new TestDatabase();
        var repo = new SyncStateRepository(db.Factory);
        await repo.MarkForSyncAsync("e1", "Item", 100, "A");
        // A second mark for e1 with no source keeps source A and raises LastKnownModifiedAt to
        // 200, so two entities are still pending.
        await repo.MarkForSyncAsync("e1", "Item", 200);
        await repo.MarkForSyncAsync("e2", "Item", 100, "A");
        Assert.Equal(2, (await repo.GetPendingSyncsAsync()).Count());

        await repo.MarkSyncingAsync("e1", "Item");
        await repo.MarkSyncedAsync("e1", "Item", "hash1");
        // Three failures turn e2 into Failed_Permanent, which drops it from the pending count
        // until ResetSyncStateAsync queues it again.
        for (var i = 0; i < 3; i++)
            await repo.MarkFailedAsync("e2", "Item", "down");

        var e1 = await repo.GetByEntityAsync("e1", "Item");
        Assert.Equal(("Synced", false, "hash1", 200L, "A"), (e1!.SyncStatus, e1.NeedsSync, e1.LastSyncedHash, e1.LastKnownModifiedAt, e1.SourceComputerName));
        Assert.Equal("Failed_Permanent", Assert.Single(await repo.GetFailedSyncsAsync()).SyncStatus);
        Assert.Equal(0, await repo.GetPendingSyncCountAsync());
        await repo.ResetSyncStateAsync("e2", "Item");
        Assert.Equal(1, await repo.GetPendingSyncCountAsync());
    }

    [Fact]
    public async Task SyncCursor_IsKeptPerEventAndSourceServer()
    {
        using var db = new TestDatabase();
        var repo = new SyncStateRepository(db.Factory);
        // A cursor that was never set reads as 0.
        Assert.Equal(0, await repo.GetSyncCursorAsync("EV", "SRV"));
        await repo.SetSyncCursorAsync("EV", "SRV", 500);
        // Setting the cursor again overwrites the value, and cursors are kept per source server,
        // so OTHER still reads 0.
        await repo.SetSyncCursorAsync("EV", "SRV", 700);

        Assert.Equal(700, await repo.GetSyncCursorAsync("EV", "SRV"));
        Assert.Equal(0, await repo.GetSyncCursorAsync("EV", "OTHER"));
        // The stored cursor is the only sync state row, and its status is Synced.
        Assert.Single(await repo.GetByStatusAsync("Synced"));
    }
}

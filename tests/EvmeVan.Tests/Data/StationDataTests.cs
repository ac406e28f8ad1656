/*
 * Tests for the station repositories: room state per room, themes queued for stations, station
 * heartbeats and server-to-event assignments. Each test drives a repository through a short
 * sequence of writes on a fresh TestDatabase and then reads back the merged row. The assertions
 * therefore depend on the order of the calls within each test.
 */
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Data;

/// <summary>Room state, room stations and their themes, and which server serves which event.</summary>
public class StationDataTests
{
    [Fact]
    public async Task RoomState_UpsertsOneRowPerRoom_AndTracksPresentationAndTimer()
    {
        using var db = new TestDatabase();
        var repo = new RoomStateRepository(db.Factory);
        // The first call creates the R1 row. The upsert then sets EventCode and replaces the
        // presentation, and StartTimerAsync adds the timer duration and records SRV as the last
        // updater.
        await repo.UpdateCurrentPresentationAsync("R1", "pres-1", "spk-1", "SRV");
        await repo.UpsertAsync(new RoomState { RoomCode = "R1", EventCode = "EV", CurrentPresentationId = "pres-2" });
        await repo.StartTimerAsync("R1", 600, "SRV");

        var state = await repo.GetByRoomCodeAsync("R1");
        Assert.Equal(("EV", "pres-2", (int?)600, "SRV"), (state!.EventCode, state.CurrentPresentationId, state.TimerDurationSeconds, state.UpdatedByServerCode));
        // The timer start comes from the current clock, so the test only checks a window of one
        // minute either side of now.
        Assert.InRange(state.TimerStartUtc!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

        // Clearing empties the presentation and the timer start but keeps the row and its event
        // code, so the row is still found by event.
        await repo.ClearCurrentAsync("R1", "SRV");
        state = Assert.Single(await repo.GetByEventCodeAsync("EV"));
        Assert.Null(state.CurrentPresentationId);
        Assert.Null(state.TimerStartUtc);
    }

    [Fact]
    public async Task StationThemes_KeepOnePendingThemePerKind_UntilDelivered()
    {
        using var db = new TestDatabase();
        var repo = new StationThemeRepository(db.Factory);
        // Kinds are matched regardless of case and read back in lower case, so the second signage
        // theme replaces the first and carries v2.
        await repo.QueueAsync("st1", "Signage", "{\"v\":1}");
        await repo.QueueAsync("st1", "signage", "{\"v\":2}");
        await repo.QueueAsync("st1", "Timer", "{}");

        var pending = await repo.GetPendingByStationAsync("st1");
        Assert.Equal(new[] { "signage", "timer" }, pending.Select(t => t.Kind));
        Assert.Equal("{\"v\":2}", pending[0].ThemeJson);
        // Marking a theme delivered removes it from the pending list.
        Assert.True(await repo.MarkDeliveredAsync(pending[0].Id!));
        Assert.Single(await repo.GetPendingByStationAsync("st1"));

        // Once the old theme is delivered, a new signage theme is queued as a fresh row instead of
        // replacing it, so two are pending again.
        await repo.QueueAsync("st1", "signage", "{\"v\":3}");
        Assert.Equal(2, (await repo.GetPendingByStationAsync("st1")).Count);
    }

    [Fact]
    public async Task ClientStations_HeartbeatUpserts_KeepingFirstSeenAndLastFileState()
    {
        using var db = new TestDatabase();
        var repo = new ClientStationRepository(db.Factory);
        // Each beat sets first-seen and last-seen to the same time; the upsert decides which
        // stored values survive.
        ClientStation Beat(string id, long at, string? files, string mode = "Room") =>
            new() { Id = id, StationName = id, Mode = mode, FirstSeenUnixUTC = at, LastSeenUnixUTC = at, FileStateJson = files };
        await repo.UpsertHeartbeatAsync(Beat("st1", 100, "{\"files\":1}"));
        // The second beat for st1 moves LastSeen to 200 and the mode to Preview. Its null file
        // state and later first-seen do not overwrite the stored values.
        await repo.UpsertHeartbeatAsync(Beat("st1", 200, null, mode: "Preview"));
        await repo.UpsertHeartbeatAsync(Beat("st2", 50, null));

        // st2 was last seen at 50, so only st1 counts as seen since 100, and purging before 100
        // removes just st2.
        var seen = Assert.Single(await repo.GetSeenSinceAsync(100));
        Assert.Equal((100L, 200L, "Preview", "{\"files\":1}"), (seen.FirstSeenUnixUTC, seen.LastSeenUnixUTC, seen.Mode, seen.FileStateJson));
        Assert.Equal(1, await repo.PurgeOlderThanAsync(100));
    }

    [Fact]
    public async Task ServerEventAssignments_AssignDeactivateUpsertAndTrackSync()
    {
        using var db = new TestDatabase();
        var repo = new ServerEventAssignmentRepository(db.Factory);
        // This table stores its timestamps as ISO-8601 strings rather than Unix numbers.
        ServerEventAssignment Assign(string id, string server, string role) => new()
        {
            Id = id, ServerCode = server, EventCode = "EV", Role = role, AssignedAt = "2026-01-01T00:00:00.000Z",
            CreatedAt = "2026-01-01T00:00:00.000Z", ModifiedAt = "2026-01-01T00:00:00.000Z",
        };
        var primary = Assign("a1", "SRV1", "Primary");
        await repo.InsertAsync(primary);
        await repo.InsertAsync(Assign("a2", "SRV2", "Secondary"));

        Assert.Equal("SRV1", (await repo.GetPrimaryServerForEventAsync("EV"))!.ServerCode);
        // A Secondary server is still allowed to create entities in its event.
        Assert.True(await repo.CanServerCreateEntitiesAsync("SRV2", "EV"));
        // Marking a2 as failed puts it in the failed list with its direction, which leaves a1,
        // never synced, as the only pending assignment.
        Assert.True(await repo.UpdateSyncStatusAsync("a2", "Failed", "Push"));
        Assert.Equal("Push", Assert.Single(await repo.GetFailedSyncAssignmentsAsync()).LastSyncDirection);
        Assert.Equal("a1", Assert.Single(await repo.GetPendingSyncAssignmentsAsync()).Id);

        // Deactivating a1 hides it from IsServerAssignedToEventAsync, and reactivating it brings
        // the active count back to two.
        Assert.True(await repo.DeactivateAsync("a1", "admin"));
        Assert.False(await repo.IsServerAssignedToEventAsync("SRV1", "EV"));
        Assert.True(await repo.ReactivateAsync("a1"));
        Assert.Equal(2, await repo.GetActiveCountByEventCodeAsync("EV"));

        // INSERT OR REPLACE replaces by Id; a second row for the same server and event is allowed.
        primary.Notes = "moved";
        await repo.UpsertAsync(primary);
        await repo.UpsertAsync(Assign("a3", "SRV1", "Secondary"));
        Assert.Equal("moved", (await repo.GetByIdAsync("a1"))!.Notes);
        // a3 adds a third row for the event next to a1 and a2.
        Assert.Equal(3, (await repo.GetByEventCodeAsync("EV")).Count());
    }
}

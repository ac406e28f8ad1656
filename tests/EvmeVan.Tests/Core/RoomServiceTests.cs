/*
 * Exercises the room service against a real migrated database. ScheduleDb builds the repositories
 * and wires the room, session and presentation services over one database factory, one tracking
 * writer, one metadata repository and one internal-code service. Each test class instance owns its
 * own ScheduleDb, so rows never leak between tests. Helpers create rooms, sessions timed in
 * minutes after T0, presentations, people and a raw event item. RawAsync reads soft-deleted rows
 * too, so tests can check the Deleted flag directly.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using FluentValidation;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

/// <summary>A migrated database with the room, session and presentation services joined over it.</summary>
internal sealed class ScheduleDb : IDisposable
{
    public const long T0 = 1_767_261_600; // 2026-01-01 10:00 UTC
    /// <summary>
    /// Db owns the database file, and Dispose releases it. Every repository built from Db.Factory
    /// is only usable while this instance lives.
    /// </summary>
    public readonly TestDatabase Db = new();
    public readonly ItemRepository Items;
    public readonly ItemParticipantRepository Links;
    public readonly PersonRepository People;
    public readonly TrackingRepository Tracking;
    public readonly RoomService Rooms;
    public readonly SessionService Sessions;
    public readonly PresentationService Presentations;

    public ScheduleDb()
    {
        Items = new(Db.Factory);
        Links = new(Db.Factory);
        People = new(Db.Factory);
        Tracking = new(Db.Factory);
        // All three services share this one writer, so change history for every item lands in the
        // same Tracking repository, which tests query by parent id.
        var writer = new TrackingWriter(Tracking);
        var metadata = new EntityMetadataRepository(Db.Factory);
        // All services draw codes from this one generator with one server code. The room test
        // expects the first room created to get "R-L06-001".
        var codes = new InternalCodeService(metadata, Options.Create(new AppSettings { ServerCode = "Local6" }));
        Rooms = new RoomService(Items, new RoomDtoValidator(), codes, itemParticipantRepository: Links, entityMetadataRepository: metadata, trackingWriter: writer);
        Sessions = new SessionService(Items, new SessionDtoValidator(), codes, Links, People, entityMetadataRepository: metadata, trackingWriter: writer);
        Presentations = new PresentationService(Items, People, Links, new PresentationDtoValidator(), codes, entityMetadataRepository: metadata, trackingWriter: writer);
    }

    public void Dispose() => Db.Dispose();

    /// <summary>
    /// Turns a minute offset into a time after T0. For example, At(60) is T0 + 3600 seconds, one
    /// hour later.
    /// </summary>
    public static DateTimeOffset At(long minutes) => DateTimeOffset.FromUnixTimeSeconds(T0 + minutes * 60);

    public Task<RoomDto> RoomAsync(string title = "Hall A")
        => Rooms.CreateAsync(new RoomDto { Title = title, EventCode = "CONF", IsActive = true });

    /// <summary>A session from minute <paramref name="from"/> to <paramref name="to"/> after T0.</summary>
    public Task<SessionDto> SessionAsync(string? roomId, long from, long to, string title = "Keynote")
        => Sessions.CreateAsync(new SessionDto { Title = title, EventCode = "CONF", RoomId = roomId!, StartDateTime = At(from), EndDateTime = At(to), IsActive = true });

    /// <summary>
    /// Every presentation runs from minute 0 to minute 20 whatever its session. A null sessionId
    /// leaves it unattached.
    /// </summary>
    public Task<PresentationDto> PresentationAsync(string title, string? sessionId = null)
        => Presentations.CreateAsync(new PresentationDto { Title = title, EventCode = "CONF", SessionId = sessionId, StartDateTime = At(0), EndDateTime = At(20) });

    public async Task<string> PersonAsync(string first, string last)
    {
        // Person ids are fresh GUID strings, and tests parse the returned id with Guid.Parse when
        // linking participants.
        var id = Guid.NewGuid().ToString();
        await People.CreateAsync(new Person { Id = id, FirstName = first, LastName = last, Email = $"{first}@example.org", PhotoWebUri = $"https://example.org/{first}.jpg" });
        return id;
    }

    public async Task<Item> EventAsync()
    {
        // Written through the item repository rather than a service, so ImportAsync and
        // GetByEventAsync have an existing item id to work against.
        var evt = new Item { Id = Guid.NewGuid().ToString(), EventCode = "CONF", EntityType = 1, EntityTypeName = "Event", Title = "Conference" };
        await Items.CreateAsync(evt);
        return evt;
    }

    /// <summary>
    /// includeDeleted: true exposes soft-deleted rows and their Deleted value, which the service
    /// getters hide.
    /// </summary>
    public Task<Item?> RawAsync(string id) => Items.GetByIdAsync(id, default, includeDeleted: true);
}

public class RoomServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh database, which
    /// Dispose releases.
    /// </summary>
    private readonly ScheduleDb _s = new();

    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task Room_crud_assigns_a_code_and_finds_the_room_by_it()
    {
        var room = await _s.Rooms.CreateAsync(new RoomDto { Title = "Hall A", EventCode = "CONF", Capacity = 120, Description = "Building B", Order = 2 });

        // The first room in a fresh database is expected to receive the code ending in 001.
        Assert.Equal("R-L06-001", room.InternalCodeStr);
        var byId = await _s.Rooms.GetByIdAsync(Guid.Parse(room.Id));
        // Location is expected to come back equal to Description.
        Assert.Equal((120, "Building B", "Building B"), (byId!.Capacity, byId.Description, byId.Location));
        // Code lookup ignores case and also matches the room title in any case, but the event code
        // finds nothing.
        Assert.Equal(room.Id, (await _s.Rooms.GetByRoomCodeAsync("r-l06-001"))!.Id);
        Assert.Equal(room.Id, (await _s.Rooms.GetByRoomCodeAsync("HALL A"))!.Id);
        Assert.Null(await _s.Rooms.GetByRoomCodeAsync("CONF"));
        // Building matching ignores case against the description. The capacity filter is
        // inclusive: 120 passes at a minimum of 100 and fails at 121.
        Assert.Single(await _s.Rooms.GetByBuildingAsync("building b"));
        Assert.Single(await _s.Rooms.GetByMinCapacityAsync(100));
        Assert.Empty(await _s.Rooms.GetByMinCapacityAsync(121));

        byId.Title = "Hall A1";
        byId.Capacity = 80;
        // The update keeps the internal code. Creation and update each leave a tracking row whose
        // Value is "Created" or "Updated".
        var updated = await _s.Rooms.UpdateAsync(byId);
        Assert.Equal(("Hall A1", 80, "R-L06-001"), (updated.Title, updated.Capacity, updated.InternalCodeStr));
        var history = (await _s.Tracking.GetByParentEntityIdAsync(room.Id)).Select(t => t.Value).ToList();
        Assert.Contains("Created", history);
        Assert.Contains("Updated", history);

        // Delete is soft: the room vanishes from GetByIdAsync and GetAllAsync but stays in
        // GetAllIncludingDeletedAsync with IsDeleted set.
        Assert.True(await _s.Rooms.DeleteAsync(Guid.Parse(room.Id)));
        Assert.Null(await _s.Rooms.GetByIdAsync(Guid.Parse(room.Id)));
        Assert.Empty(await _s.Rooms.GetAllAsync());
        Assert.Single(await _s.Rooms.GetAllIncludingDeletedAsync(), r => r.IsDeleted);
    }

    [Fact]
    public async Task Schedule_and_availability_follow_the_room_sessions()
    {
        var hall = await _s.RoomAsync("Hall A");
        var studio = await _s.RoomAsync("Studio");
        // Sessions are created out of order, so the next assertions check that GetSessionsAsync
        // returns them sorted by start time.
        await _s.SessionAsync(hall.Id, 60, 120, "Second");
        await _s.SessionAsync(hall.Id, 0, 60, "First");
        var hallId = Guid.Parse(hall.Id);

        Assert.Equal(new[] { "First", "Second" }, (await _s.Rooms.GetSessionsAsync(hallId)).Select(s => s.Title));
        Assert.Equal(2, (await _s.Rooms.GetByIdAsync(hallId))!.SessionCount);
        // Both sessions fall on T0's date. T0 + 86400 is the following day and has none.
        Assert.Equal(2, (await _s.Rooms.GetSessionsByDateAsync(hallId, ScheduleDb.T0)).Count());
        Assert.Empty(await _s.Rooms.GetSessionsByDateAsync(hallId, ScheduleDb.T0 + 86400));

        // Half-open slots: touching ends do not block, any overlap does.
        Assert.True(await _s.Rooms.IsAvailableAsync(hallId, ScheduleDb.T0 + 7200, ScheduleDb.T0 + 9000));
        // Seconds 3000 to 4000 cross the 3600 boundary and overlap both sessions. The previous
        // check, 7200 to 9000, starts exactly where Second ends.
        Assert.False(await _s.Rooms.IsAvailableAsync(hallId, ScheduleDb.T0 + 3000, ScheduleDb.T0 + 4000));
        // Seconds 600 to 1200 lie inside First, so only Studio is free.
        Assert.Equal(new[] { "Studio" }, (await _s.Rooms.GetAvailableRoomsAsync(ScheduleDb.T0 + 600, ScheduleDb.T0 + 1200)).Select(r => r.Title));

        // Over a four-hour window, two one-hour sessions give 2 sessions, 2.0 hours, a 60-minute
        // average and 2 / 4 = 50% utilisation.
        var stats = await _s.Rooms.GetUtilizationStatisticsAsync(hallId, ScheduleDb.T0, ScheduleDb.T0 + 4 * 3600);
        Assert.Equal((2, 2.0, 60.0, 50.0), ((int)stats["TotalSessions"], (double)stats["TotalScheduledHours"], (double)stats["AverageSessionDurationMinutes"], (double)stats["UtilizationPercentage"]));
    }

    [Fact]
    public async Task Equipment_is_appended_to_the_description_and_tracked()
    {
        var room = await _s.Rooms.CreateAsync(new RoomDto { Title = "Hall A", EventCode = "CONF", Description = "Ground floor" });

        // The blank entry is expected to be dropped. The rest is appended after "; Equipment: "
        // and tracked as a Description field change in ChangedFieldsJson.
        var dto = await _s.Rooms.AssignEquipmentAsync(Guid.Parse(room.Id), new[] { "Projector", " ", "Lectern" });

        Assert.Equal("Ground floor; Equipment: Projector, Lectern", dto.Description);
        Assert.Contains(await _s.Tracking.GetByParentEntityIdAsync(room.Id), t => t.ChangedFieldsJson?.Contains("\"Field\":\"Description\"") == true);
        // An unknown room id throws InvalidOperationException instead of returning null.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Rooms.AssignEquipmentAsync(Guid.NewGuid(), new[] { "x" }));
    }

    [Fact]
    public async Task Deleting_a_room_cascades_to_sessions_presentations_and_links_and_undelete_restores_them()
    {
        var room = await _s.RoomAsync();
        var session = await _s.SessionAsync(room.Id, 0, 60);
        var talk = await _s.PresentationAsync("Talk", session.Id);
        var speaker = await _s.PersonAsync("Ada", "Lovelace");
        // This speaker link is what the cascade must remove and what undelete must bring back.
        await _s.Presentations.AddParticipantAsync(Guid.Parse(talk.Id), Guid.Parse(speaker), EvmeVan.Core.Enums.ItemParticipantType.Speaker);
        var progress = new List<string>();

        // onProgress receives messages while the delete runs. The first one is expected to
        // summarise how many sessions and presentations go with the room.
        Assert.True(await _s.Rooms.DeleteAsync(Guid.Parse(room.Id), onProgress: m => { progress.Add(m); return Task.CompletedTask; }));

        foreach (var id in new[] { room.Id, session.Id, talk.Id })
            Assert.Equal(1, (await _s.RawAsync(id))!.Deleted);
        // The link repository no longer returns links for the deleted presentation.
        Assert.Empty(await _s.Links.GetByItemIdAsync(talk.Id));
        Assert.StartsWith("Deleting Room 'Hall A': 1 sessions, 1 presentations", progress[0]);

        Assert.True(await _s.Rooms.UndeleteAsync(Guid.Parse(room.Id)));
        foreach (var id in new[] { room.Id, session.Id, talk.Id })
            Assert.Equal(0, (await _s.RawAsync(id))!.Deleted);
        // Undelete also restores the speaker link, so the presentation again lists one speaker.
        Assert.Single((await _s.Presentations.GetByIdAsync(Guid.Parse(talk.Id)))!.Speakers);
    }

    [Fact]
    public async Task Import_creates_valid_rows_and_reports_the_rest()
    {
        var evt = await _s.EventAsync();
        var rows = new[]
        {
            new Dictionary<string, string> { ["RoomName"] = "Hall A", ["Capacity"] = "200", ["Location"] = "Wing 1" },
            new Dictionary<string, string> { ["Title"] = new string('x', 201) },
            new Dictionary<string, string> { ["Title"] = "Studio", ["Capacity"] = "many" },
        };

        // Rows map RoomName or Title to the title, plus Capacity and Location. The 201-character
        // title fails validation, while "many" as a capacity does not fail the row: Studio imports
        // with null capacity and location.
        var result = await _s.Rooms.ImportAsync(rows, Guid.Parse(evt.Id));

        Assert.Equal((2, 1), (result.SuccessCount, result.FailureCount));
        // The first error belongs to the only failed row, the second one.
        Assert.Contains("Room title must not exceed 200 characters.", result.Errors[0]);
        var rooms = (await _s.Rooms.GetByEventAsync(Guid.Parse(evt.Id))).ToList();
        Assert.Equal(new (string?, int?, string?)[] { ("Hall A", 200, "Wing 1"), ("Studio", null, null) }, rooms.Select(r => (r.Title, r.Capacity, r.Location)));
        Assert.Equal(2, await _s.Rooms.GetCountAsync(Guid.Parse(evt.Id)));
        // Importing into an id with no event item yields a single error, not one per row.
        Assert.Single((await _s.Rooms.ImportAsync(rows, Guid.NewGuid())).Errors);
    }

    [Fact]
    public async Task Invalid_rooms_unknown_ids_and_undelete_of_a_live_room()
    {
        // A negative capacity and a whitespace title both fail validation and throw.
        await Assert.ThrowsAsync<ValidationException>(() => _s.Rooms.CreateAsync(new RoomDto { Title = "Hall", EventCode = "CONF", Capacity = -1 }));
        await Assert.ThrowsAsync<ValidationException>(() => _s.Rooms.CreateAsync(new RoomDto { Title = " ", EventCode = "CONF" }));
        // Updating an unknown id throws, while Delete and Undelete of unknown ids return false.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Rooms.UpdateAsync(new RoomDto { Id = Guid.NewGuid().ToString(), Title = "X", EventCode = "CONF" }));
        Assert.False(await _s.Rooms.DeleteAsync(Guid.NewGuid()));
        Assert.False(await _s.Rooms.UndeleteAsync(Guid.NewGuid()));

        var room = await _s.RoomAsync();
        var session = await _s.SessionAsync(room.Id, 0, 60);
        // A session id is not deleted through the room service; the call returns false and the
        // room stays live.
        Assert.False(await _s.Rooms.DeleteAsync(Guid.Parse(session.Id)));
        // Undeleting a room that was never deleted still returns true, leaves Deleted at 0 and
        // keeps its session attached.
        Assert.True(await _s.Rooms.UndeleteAsync(Guid.Parse(room.Id)));
        Assert.Equal(0, (await _s.RawAsync(room.Id))!.Deleted);
        Assert.Single((await _s.Rooms.GetByIdAsync(Guid.Parse(room.Id)))!.Sessions);
    }
}

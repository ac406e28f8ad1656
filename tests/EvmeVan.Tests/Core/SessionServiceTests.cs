/*
 * Runs session operations through ScheduleDb, which supplies rooms, sessions, presentations,
 * persons, events, link and tracking access and raw item reads. Each test gets its own ScheduleDb,
 * disposed in Dispose. SessionAsync takes start and end as minute offsets from ScheduleDb.T0,
 * which is how the 1441 case means 24 hours and one minute. Tests cover CRUD with codes, room
 * conflicts, presentation order, moderators, cascading delete, duplication, import and validation.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using FluentValidation;

namespace EvmeVan.Tests.Core;

public class SessionServiceTests : IDisposable
{
    /// <summary>
    /// One schedule fixture per test instance, so codes start again at S-L06-0001 in each test.
    /// </summary>
    private readonly ScheduleDb _s = new();

    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task Session_crud_assigns_a_code_and_finds_the_session_by_it()
    {
        var room = await _s.RoomAsync("Hall A");
        var created = await _s.SessionAsync(room.Id, 0, 60);
        var id = Guid.Parse(created.Id);

        Assert.Equal("S-L06-0001", created.InternalCodeStr);
        var read = await _s.Sessions.GetByIdAsync(id);
        Assert.Equal(("Keynote", "Hall A", ScheduleDb.T0), (read!.Title, read.RoomName, read.StartDateTimeUnixUTC));
        // Lookup by session code ignores case. The event code "CONF" is not a session code, so it
        // finds nothing.
        Assert.Equal(created.Id, (await _s.Sessions.GetBySessionCodeAsync("s-l06-0001"))!.Id);
        Assert.Null(await _s.Sessions.GetBySessionCodeAsync("CONF"));
        Assert.True(await _s.Sessions.SessionCodeExistsAsync("S-L06-0001"));
        // Passing the session's own id excludes it, so the uniqueness check does not flag the
        // session's own code.
        Assert.False(await _s.Sessions.SessionCodeExistsAsync("S-L06-0001", id));

        read.Title = "Opening keynote";
        // Setting Theme makes the session show up under GetByTrackAsync("plenary"), and both that
        // match and the title search ignore case.
        read.Theme = "Plenary";
        var updated = await _s.Sessions.UpdateAsync(read);
        Assert.Equal(("Opening keynote", "S-L06-0001"), (updated.Title, updated.InternalCodeStr));
        Assert.Single(await _s.Sessions.GetByTrackAsync("plenary"));
        Assert.Single(await _s.Sessions.SearchAsync("OPENING"));
        Assert.Single(await _s.Sessions.GetByRoomAsync(Guid.Parse(room.Id)));
        Assert.Single(await _s.Sessions.GetByDateAsync(ScheduleDb.T0));

        Assert.True(await _s.Sessions.DeleteAsync(id));
        Assert.Null(await _s.Sessions.GetByIdAsync(id));
        // The deleted session is still listed with IsDeleted set; history is sorted because write
        // order is not asserted.
        Assert.Single(await _s.Sessions.GetAllIncludingDeletedAsync(), s => s.IsDeleted);
        var history = (await _s.Tracking.GetByParentEntityIdAsync(created.Id)).Select(t => t.Value).ToList();
        Assert.Equal(new[] { "Created", "SoftDeleted", "Updated" }, history.Order());
    }

    [Fact]
    public async Task Overlapping_sessions_in_one_room_are_refused()
    {
        var hall = await _s.RoomAsync("Hall A");
        var studio = await _s.RoomAsync("Studio");
        var first = await _s.SessionAsync(hall.Id, 0, 60, "First");

        // Hall 0–60 and 30–90 overlap, and the message names the session already booked.
        var clash = await Assert.ThrowsAsync<InvalidOperationException>(() => _s.SessionAsync(hall.Id, 30, 90, "Clash"));
        Assert.Contains("Conflict with session 'First'", clash.Message);
        var next = await _s.SessionAsync(hall.Id, 60, 120, "Next"); // touching ends
        await _s.SessionAsync(studio.Id, 30, 90, "Elsewhere");
        // A different room or no room at all never conflicts.
        await _s.SessionAsync(null, 30, 90, "Roomless");

        // Moving a session within its own slot is fine; moving it onto another is not.
        var moved = await _s.Sessions.GetByIdAsync(Guid.Parse(first.Id));
        // The unix and DateTime forms are both set so the DTO stays consistent. Shrinking First to
        // 0–50 stays inside its own slot.
        moved!.EndDateTimeUnixUTC = ScheduleDb.T0 + 50 * 60;
        moved.EndDateTime = ScheduleDb.At(50);
        await _s.Sessions.UpdateAsync(moved);
        // Moving Next to start at 40 overlaps First at 0–50, so the update is refused.
        next.StartDateTimeUnixUTC = ScheduleDb.T0 + 40 * 60;
        next.StartDateTime = ScheduleDb.At(40);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Sessions.UpdateAsync(next));
        // The check is run on the refused DTO, and its conflicts, compared by title, are First and
        // the stored row of Next.
        Assert.Equal(new[] { "First", "Next" }, (await _s.Sessions.CheckSchedulingConflictsAsync(next)).Select(c => c.Title).Order());
    }

    [Fact]
    public async Task Presentations_are_assigned_reordered_and_removed()
    {
        var session = await _s.SessionAsync(null, 0, 60);
        var other = await _s.SessionAsync(null, 60, 120, "Other");
        var sid = Guid.Parse(session.Id);
        var a = await _s.PresentationAsync("A");
        var b = await _s.PresentationAsync("B");

        // The third argument is the order: A is given 2 and B 1, so the list comes back as B, A.
        Assert.True(await _s.Sessions.AssignPresentationAsync(sid, Guid.Parse(a.Id), 2));
        Assert.True(await _s.Sessions.AssignPresentationAsync(sid, Guid.Parse(b.Id), 1));
        // Assigning a session to itself is refused with false.
        Assert.False(await _s.Sessions.AssignPresentationAsync(sid, sid));
        Assert.Equal(new[] { "B", "A" }, (await _s.Sessions.GetPresentationsAsync(sid)).Select(p => p.Title));
        Assert.Equal(2, (await _s.Sessions.GetByIdAsync(sid))!.PresentationCount);

        // The map sets new order values per presentation; an empty map gives false.
        Assert.True(await _s.Sessions.ReorderPresentationsAsync(sid, new() { [Guid.Parse(a.Id)] = 1, [Guid.Parse(b.Id)] = 2 }));
        Assert.Equal(new[] { "A", "B" }, (await _s.Sessions.GetPresentationsAsync(sid)).Select(p => p.Title));
        Assert.False(await _s.Sessions.ReorderPresentationsAsync(sid, new()));

        // Removing from a session that does not hold the presentation gives false.
        Assert.False(await _s.Sessions.RemovePresentationAsync(Guid.Parse(other.Id), Guid.Parse(a.Id)));
        Assert.True(await _s.Sessions.RemovePresentationAsync(sid, Guid.Parse(a.Id)));
        Assert.Equal(new[] { "B" }, (await _s.Sessions.GetPresentationsAsync(sid)).Select(p => p.Title));
        var removed = await _s.RawAsync(a.Id);
        // Removal clears SessionId, ParentId and Order on the stored item.
        Assert.Equal((null, null, null), (removed!.SessionId, removed.ParentId, removed.Order));
    }

    [Fact]
    public async Task Moderators_take_one_role_per_line()
    {
        var session = await _s.SessionAsync(null, 0, 60);
        var chair = await _s.PersonAsync("Grace", "Hopper");
        var cochair = await _s.PersonAsync("Alan", "Turing");
        var contact = await _s.PersonAsync("Ada", "Lovelace");

        // Line numbers 1, 2 and 3 give Moderator, CoModerator and Facilitator. The moderators are
        // added in the order 1, 3, 2 but are listed by line.
        var added = await _s.Sessions.AddModeratorAsync(session.Id, chair, 1, 0, isPrimary: true);
        await _s.Sessions.AddModeratorAsync(session.Id, contact, 3, 0, false);
        await _s.Sessions.AddModeratorAsync(session.Id, cochair, 2, 0, false);
        // Re-adding the chair on the same line returns the existing link, whose primary flag and
        // order 0 stay unchanged.
        var again = await _s.Sessions.AddModeratorAsync(session.Id, chair, 1, 5, isPrimary: false);

        Assert.Equal((added.Id, true, 0), (again.Id, again.IsPrimary, again.Order));
        var moderators = (await _s.Sessions.GetByIdAsync(Guid.Parse(session.Id)))!.Moderators;
        Assert.Equal(new[] { ("Grace Hopper", 1, (int)ItemParticipantType.Moderator), ("Alan Turing", 2, (int)ItemParticipantType.CoModerator), ("Ada Lovelace", 3, (int)ItemParticipantType.Facilitator) },
            moderators.Select(m => (m.PersonName, m.LineNumber, m.ItemParticipantType)));
        Assert.Equal("Moderator", (await _s.Links.GetByIdAsync(added.Id))!.ItemParticipantTypeName);
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => _s.Sessions.AddModeratorAsync(session.Id, chair, 4, 0, false));

        Assert.True(await _s.Sessions.RemoveModeratorAsync(added.Id));
        Assert.Equal(2, (await _s.Sessions.GetModeratorsAsync(session.Id)).Count());
    }

    [Fact]
    public async Task Deleting_a_session_cascades_to_its_presentations_and_undelete_restores_them()
    {
        var session = await _s.SessionAsync(null, 0, 60);
        var talk = await _s.PresentationAsync("Talk", session.Id);
        var chair = await _s.PersonAsync("Grace", "Hopper");
        await _s.Sessions.AddModeratorAsync(session.Id, chair, 1, 0, true);
        var sid = Guid.Parse(session.Id);

        Assert.True(await _s.Sessions.DeleteAsync(sid));
        // Deleting the session also marks its presentation as deleted and hides the moderators. A
        // second delete returns false.
        Assert.Equal((1, 1), ((await _s.RawAsync(session.Id))!.Deleted, (await _s.RawAsync(talk.Id))!.Deleted));
        Assert.Empty(await _s.Sessions.GetModeratorsAsync(session.Id));
        Assert.False(await _s.Sessions.DeleteAsync(sid));

        // Undelete brings back the session, its presentation and the moderator link.
        Assert.True(await _s.Sessions.UndeleteAsync(sid));
        Assert.Equal((0, 0), ((await _s.RawAsync(session.Id))!.Deleted, (await _s.RawAsync(talk.Id))!.Deleted));
        Assert.Single(await _s.Sessions.GetModeratorsAsync(session.Id));
        Assert.True(await _s.Sessions.UndeleteAsync(sid)); // a live session stays live
        Assert.Equal(0, (await _s.RawAsync(session.Id))!.Deleted);
        // A presentation id is not a session, so undelete refuses it.
        Assert.False(await _s.Sessions.UndeleteAsync(Guid.Parse(talk.Id)));
    }

    [Fact]
    public async Task Duplicate_copies_the_session_and_its_presentations()
    {
        var source = await _s.SessionAsync(null, 0, 60, "Workshop");
        var talk = await _s.PresentationAsync("Talk");
        await _s.Sessions.AssignPresentationAsync(Guid.Parse(source.Id), Guid.Parse(talk.Id), 1);

        // The second argument does not show up in the result, which is titled from the source with
        // " (Copy)" added.
        var copy = await _s.Sessions.DuplicateAsync(Guid.Parse(source.Id), "ignored", copyPresentations: true);

        // The copy is inactive and gets the next code.
        Assert.Equal(("Workshop (Copy)", false, "S-L06-0002"), (copy.Title, copy.IsActive, copy.InternalCodeStr));
        // Presentations are copied as new rows with their order, and the source keeps its own.
        var copied = Assert.Single(await _s.Sessions.GetPresentationsAsync(Guid.Parse(copy.Id)));
        Assert.Equal(("Talk", 1), (copied.Title, copied.Order));
        Assert.NotEqual(talk.Id, copied.Id);
        Assert.Equal(talk.Id, Assert.Single(await _s.Sessions.GetPresentationsAsync(Guid.Parse(source.Id))).Id);

        var room = await _s.RoomAsync();
        var placed = await _s.SessionAsync(room.Id, 0, 60);
        var placedCopy = await _s.Sessions.DuplicateAsync(Guid.Parse(placed.Id), "x");
        // A copy keeps the start time but gets no room.
        Assert.Equal((placed.StartDateTime, null), (placedCopy.StartDateTime, placedCopy.RoomId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Sessions.DuplicateAsync(Guid.NewGuid(), "x"));
    }

    [Fact]
    public async Task Import_creates_sessions_for_the_event_and_counts_failures()
    {
        var evt = await _s.EventAsync();
        // The first row uses the SessionTitle key, the others Title. Row two ends before it
        // starts, and row three has no times.
        var rows = new[]
        {
            new Dictionary<string, string?> { ["SessionTitle"] = "Opening", ["Track"] = "Plenary", ["StartTime"] = "2026-01-01T10:00:00Z", ["EndTime"] = "2026-01-01T11:00:00Z" },
            new Dictionary<string, string?> { ["Title"] = "Broken", ["StartTime"] = "2026-01-01T12:00:00Z", ["EndTime"] = "2026-01-01T11:00:00Z" },
            new Dictionary<string, string?> { ["Title"] = "No time" },
        };

        var result = await _s.Sessions.ImportAsync(rows, Guid.Parse(evt.Id));

        Assert.Equal((1, 2), (result.SuccessCount, result.FailureCount));
        // Errors follow the failing rows in input order.
        Assert.Contains("End date/time must be equal to or after the start date/time.", result.Errors[0]);
        Assert.Contains("Start date/time is required.", result.Errors[1]);
        var stats = await _s.Sessions.GetStatisticsAsync(Guid.Parse(evt.Id));
        // The track comes from the Track column, so Plenary counts one session.
        Assert.Equal((1, 1), ((int)stats["TotalSessions"], ((Dictionary<string, object>)stats["SessionsByTrack"])["Plenary"]));
        Assert.Equal(1, await _s.Sessions.GetCountAsync(Guid.Parse(evt.Id)));
        // An unknown event id gives a single error for the whole import.
        Assert.Single((await _s.Sessions.ImportAsync(rows, Guid.NewGuid())).Errors);
    }

    [Theory]
    [InlineData("", 0, 60, "Session title is required.")]
    [InlineData("Talk", 60, 0, "End date/time must be equal to or after the start date/time.")]
    [InlineData("Talk", 0, 0, "Session duration must be between 1 second and 24 hours.")]
    [InlineData("Talk", 0, 1441, "Session duration must be between 1 second and 24 hours.")]
    public async Task Invalid_sessions_are_refused(string title, long from, long to, string message)
    {
        // Zero minutes and 1441 minutes both fall outside 1 second to 24 hours. After any of the
        // failures, nothing is stored.
        var ex = await Assert.ThrowsAsync<ValidationException>(() => _s.SessionAsync(null, from, to, title));
        Assert.Contains(message, ex.Message);
        Assert.Empty(await _s.Sessions.GetAllIncludingDeletedAsync());
    }

    [Fact]
    public async Task Update_needs_an_existing_session_id()
    {
        var dto = new SessionDto { Title = "T", EventCode = "CONF", StartDateTime = ScheduleDb.At(0) };
        // A DTO with no id throws ArgumentException, and an id with no stored session throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<ArgumentException>(() => _s.Sessions.UpdateAsync(dto));
        dto.Id = Guid.NewGuid().ToString();
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Sessions.UpdateAsync(dto));
    }
}

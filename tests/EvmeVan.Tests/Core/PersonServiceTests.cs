/*
 * Runs PersonService against a database that a fresh TestDatabase creates for each test, since
 * xUnit builds a new class instance per test and Dispose drops it. The constructor gives every
 * repository the same Factory. The tests can therefore read back through _items, _links, _tracking
 * and _changes what the service wrote. Create, AddItem and Link seed persons, items and
 * participant links, the last two by writing straight to the repositories. Each test then drives
 * the service and checks its results, the tracking history and the change feed.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using FluentValidation;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

public class PersonServiceTests : IDisposable
{
    /// <summary>
    /// Owns the per-test database; every repository below is built on its Factory, so disposing it
    /// ends them all.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly ItemRepository _items;
    private readonly ItemParticipantRepository _links;
    private readonly TrackingRepository _tracking;
    private readonly EntityChangeService _changes;
    private readonly PersonService _service;

    public PersonServiceTests()
    {
        _items = new ItemRepository(_db.Factory);
        _links = new ItemParticipantRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        _changes = new EntityChangeService(new EntityChangeRepository(_db.Factory));
        // The same settings instance goes to the code service, wrapped by Options.Create, and to
        // the person service; the codes asserted below carry an L06 segment.
        var settings = new AppSettings { ServerCode = "Local6" };
        // The tracking writer wraps _tracking and the change service is _changes, so tests can
        // read history and the change feed back through those fields.
        _service = new PersonService(new PersonRepository(_db.Factory), _items, _links, new PersonDtoValidator(),
            NullLogger<PersonService>.Instance,
            new InternalCodeService(new EntityMetadataRepository(_db.Factory), Options.Create(settings)),
            changeService: _changes, appSettings: settings, trackingWriter: new TrackingWriter(_tracking));
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Email defaults to empty, which leads the service to give the person a placeholder address,
    /// as the first test asserts.
    /// </summary>
    private Task<PersonDto> Create(string first, string last, string email = "", int role = 4, string? pin = null, string? barcode = null)
        => _service.CreateAsync(new PersonDto { FirstName = first, LastName = last, Email = email, Role = role, OperatorPin = pin, ExternalBarcode = barcode });

    /// <summary>
    /// Writes the item straight through the repository, bypassing any service rules. End is start
    /// plus 600, so start 1000 gives end 1600. With no start, both times stay null because the
    /// nullable addition yields null.
    /// </summary>
    private async Task<string> AddItem(ItemType type, string code, string title, string? sessionId = null, string? roomId = null, long? start = null)
    {
        var item = new Item
        {
            Id = Guid.NewGuid().ToString(), EventCode = code, EntityType = (int)type, EntityTypeName = type.ToString(), Title = title,
            SessionId = sessionId, RoomId = roomId, StartDateTimeUnixUTC = start, EndDateTimeUnixUTC = start + 600, Deleted = 0
        };
        await _items.CreateAsync(item);
        return item.Id!;
    }

    /// <summary>
    /// Inserts a primary participant link directly. The role name is the enum's ToString, for
    /// example "CoSpeaker".
    /// </summary>
    private Task Link(string personId, string itemId, ItemType type, string code, ItemParticipantType role)
        => _links.CreateAsync(new ItemParticipant
        {
            Id = Guid.NewGuid().ToString(), EventCode = code, ItemId = itemId, ItemType = (int)type, ParticipantId = personId,
            ItemParticipantType = (int)role, ItemParticipantTypeName = role.ToString(), IsPrimary = 1, Deleted = 0
        });

    [Fact]
    public async Task Create_update_delete_person_with_placeholder_email_code_and_history()
    {
        // Two persons with the same name show that the placeholder emails differ and that the
        // internal codes run in sequence.
        var ann = await Create("Anne-Zoë", "Lee");
        var namesake = await Create("Anne-Zoë", "Lee");

        // The expected local part drops the hyphen and the diaeresis, so "Anne-Zoë" "Lee" becomes
        // annezoe.lee, followed by eight hex digits.
        Assert.Matches(@"^annezoe\.lee\.[0-9a-f]{8}@noemail\.invalid$", ann.Email);
        Assert.NotEqual(ann.Email, namesake.Email);
        Assert.Equal("PE-L06-0000000001", ann.InternalCodeStr);
        Assert.Equal("PE-L06-0000000002", namesake.InternalCodeStr);

        ann.LastName = "Lee-Smith";
        ann.Email = "ann@example.org";
        // The code is cleared before the update, yet the result still holds PE-L06-0000000001, so
        // an update keeps the stored code.
        ann.InternalCodeStr = null;
        var updated = await _service.UpdateAsync(ann);
        Assert.Equal(("Lee-Smith", "ann@example.org", "PE-L06-0000000001"), (updated.LastName, updated.Email, updated.InternalCodeStr));
        Assert.Equal("ann@example.org", (await _service.GetByIdAsync(Guid.Parse(ann.Id)))!.Email);

        // DeleteAsync is a soft delete: GetByIdAsync then returns null, but GetByEmailAsync with
        // includeDeleted still finds the row, even with the email in a different case.
        Assert.True(await _service.DeleteAsync(Guid.Parse(ann.Id)));
        Assert.Null(await _service.GetByIdAsync(Guid.Parse(ann.Id)));
        Assert.NotNull(await _service.GetByEmailAsync("ANN@example.org", includeDeleted: true));
        Assert.Single(await _service.GetAllAsync());

        // Values are sorted because the test does not assert the order in which they were written.
        var history = (await _tracking.GetByParentEntityIdAsync(ann.Id)).Select(t => t.Value).OrderBy(v => v);
        Assert.Equal(new[] { "Created", "SoftDeleted", "Updated" }, history);
        // The change feed is written without being awaited; wait for the three entries.
        for (var i = 0; i < 50 && await _changes.GetCountByEntityIdAsync(ann.Id) < 3; i++)
            await Task.Delay(50);
        // The loop above gives up after 50 tries of 50 ms, about 2.5 seconds; after that the
        // assert sees whatever entries have arrived.
        var feed = (await _changes.GetByEntityIdAsync(ann.Id)).Select(e => e.Operation).OrderBy(o => o);
        Assert.Equal(new[] { "Create", "Delete", "Update" }, feed);
    }

    [Fact]
    public async Task Barcodes_bind_per_event_and_fall_back_to_global_lookup()
    {
        // G-77 is Bob's global barcode. Only the CONF event gets him as a member.
        var bob = await Create("Bob", "Ray", "bob@example.org", barcode: "G-77");
        var eventId = await AddItem(ItemType.Event, "CONF", "Conference");
        await AddItem(ItemType.Event, "OTHER", "Other");
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(bob.Id), [Guid.Parse(eventId)]);

        // The barcode is passed with surrounding spaces and later found as "B-100", so it is
        // stored trimmed.
        await _service.SetEventBarcodesAsync(bob.Id, "CONF", " B-100 ", null);

        // A per-event barcode or the global barcode finds Bob in CONF. In OTHER the global one
        // still finds him but reports him as no member, while the CONF-only barcode finds nobody
        // there.
        var bound = await _service.FindByBarcodeForEventAsync("B-100", "CONF");
        Assert.Equal((bob.Id, true), (bound.Person!.Id, bound.IsEventMember));
        var global = await _service.FindByBarcodeForEventAsync("G-77", "CONF");
        Assert.Equal((bob.Id, true), (global.Person!.Id, global.IsEventMember));
        var notMember = await _service.FindByBarcodeForEventAsync("G-77", "OTHER");
        Assert.Equal((bob.Id, false), (notMember.Person!.Id, notMember.IsEventMember));
        Assert.Null((await _service.FindByBarcodeForEventAsync("B-100", "OTHER")).Person);
        // The lookup trims its input: " G-77 " still matches.
        Assert.Equal(bob.Id, (await _service.FindByBarcodeAsync(" G-77 "))!.Id);
        Assert.Equal(new EventBarcodes("CONF", "B-100", null), Assert.Single(await _service.GetEventBarcodesAsync(bob.Id)));
    }

    [Fact]
    public async Task Operator_pin_finds_only_admin_or_staff()
    {
        // Both persons have a PIN, but only the admin is found by FindByOperatorPinAsync.
        // OperatorPinExistsAsync sees the participant's PIN as well, trims the input and skips the
        // person whose id is passed.
        var admin = await Create("Ada", "Min", "ada@example.org", role: (int)AppRole.Admin, pin: "4321");
        await Create("Pat", "Icipant", "pat@example.org", role: (int)AppRole.Participant, pin: "9999");

        Assert.Equal(admin.Id, (await _service.FindByOperatorPinAsync("4321"))!.Id);
        Assert.Null(await _service.FindByOperatorPinAsync("9999"));
        Assert.True(await _service.OperatorPinExistsAsync(" 9999 "));
        Assert.False(await _service.OperatorPinExistsAsync("4321", Guid.Parse(admin.Id)));
    }

    [Fact]
    public async Task Event_assignments_add_remove_and_list_events()
    {
        var cy = await Create("Cy", "Dee", "cy@example.org");
        var one = await AddItem(ItemType.Event, "EV1", "Event One");
        var two = await AddItem(ItemType.Event, "EV2", "Event Two");

        // The third id matches no item and yields no event, so only EV1 and EV2 come back.
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(cy.Id), [Guid.Parse(one), Guid.Parse(two), Guid.NewGuid()]);
        Assert.Equal(new[] { "EV1", "EV2" }, (await _service.GetEventsByPersonAsync(Guid.Parse(cy.Id))).Select(e => e.EventCode).OrderBy(c => c));
        Assert.Equal(new[] { "EV1", "EV2" }, (await _service.GetAllAsync()).Single().EventCodes.OrderBy(c => c));
        // The link created by the assignment carries the person's internal code.
        Assert.Equal(cy.InternalCodeStr, (await _links.GetByItemIdAsync(one)).Single().ParticipantInternalCode);

        // A second call replaces the whole set: EV1 is dropped, and membership lookups change to
        // match.
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(cy.Id), [Guid.Parse(two)]);
        Assert.Equal("EV2", Assert.Single(await _service.GetEventsByPersonAsync(Guid.Parse(cy.Id))).EventCode);
        Assert.Single(await _service.GetByEventCodeMembershipAsync("EV2"));
        Assert.Empty(await _service.GetByEventCodeMembershipAsync("EV1"));
    }

    [Fact]
    public async Task Speaker_schedule_lists_session_and_presentation_roles_in_time_order()
    {
        var dee = await Create("Dee", "Speak", "dee@example.org");
        var room = await AddItem(ItemType.Room, "CONF", "Hall A");
        // Morning starts at 1000. Afternoon starts at 5000 and holds the talk, which starts at
        // 5100. Both sessions are in Hall A.
        var early = await AddItem(ItemType.Session, "CONF", "Morning", roomId: room, start: 1000);
        var late = await AddItem(ItemType.Session, "CONF", "Afternoon", roomId: room, start: 5000);
        var talk = await AddItem(ItemType.Presentation, "CONF", "Keynote talk", sessionId: late, start: 5100);
        // Of the four links, the Attendee link and the link under event OTHER are left out, so two
        // rows are expected.
        await Link(dee.Id, early, ItemType.Session, "CONF", ItemParticipantType.CoModerator);
        await Link(dee.Id, talk, ItemType.Presentation, "CONF", ItemParticipantType.CoSpeaker);
        await Link(dee.Id, late, ItemType.Session, "CONF", ItemParticipantType.Attendee);
        await Link(dee.Id, late, ItemType.Session, "OTHER", ItemParticipantType.Speaker);

        var schedule = (await _service.GetSpeakerScheduleAsync(Guid.Parse(dee.Id), "CONF")).ToList();

        Assert.Equal(2, schedule.Count);
        // The row for the talk reports its parent session's title and room, the CoSpeaker role and
        // the talk's own start of 5100 as OnStageStart.
        Assert.Equal(("Morning", null, "Hall A", (int)ItemParticipantType.CoModerator), (schedule[0].SessionTitle, schedule[0].PresentationId, schedule[0].RoomName, schedule[0].Role));
        Assert.Equal(("Afternoon", talk, "Hall A", "CoSpeaker"), (schedule[1].SessionTitle, schedule[1].PresentationId, schedule[1].RoomName, schedule[1].RoleName));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(5100), schedule[1].OnStageStart);
    }

    [Theory]
    [InlineData("email")]
    [InlineData("pin")]
    [InlineData("barcode")]
    public async Task Create_and_update_reject_identity_fields_held_by_another_person(string field)
    {
        var first = await Create("Eve", "One", "eve@example.org", pin: "1111", barcode: "EB-1");
        var second = await Create("Fay", "Two", "fay@example.org");
        // The email clash differs from Eve's address only in case, so email uniqueness ignores
        // case.
        var clash = new PersonDto { FirstName = "Gus", LastName = "Three", Email = field == "email" ? "EVE@example.org" : "gus@example.org" };
        if (field == "pin") clash.OperatorPin = "1111";
        if (field == "barcode") clash.ExternalBarcode = "EB-1";

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.CreateAsync(clash));
        // When field is "email", the PIN and barcode copied here are null, so only the email
        // clashes.
        second.Email = clash.Email; second.OperatorPin = clash.OperatorPin; second.ExternalBarcode = clash.ExternalBarcode;
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.UpdateAsync(second));
        // Saving a person with their own values is not a clash.
        await _service.UpdateAsync(first);
    }

    [Fact]
    public async Task Event_barcode_must_be_unique_within_event_and_needs_membership()
    {
        // Hal becomes a CONF member and owns X1 there. Ida is used to hit each refusal path.
        var a = await Create("Hal", "A", "hal@example.org");
        var b = await Create("Ida", "B", "ida@example.org");
        var ev = await AddItem(ItemType.Event, "CONF", "Conference");
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(a.Id), [Guid.Parse(ev)]);
        await _service.SetEventBarcodesAsync(a.Id, "CONF", "X1", null);

        // Ida is not yet a member and X1 is taken, so either rule may cause this refusal.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SetEventBarcodesAsync(b.Id, "CONF", "X1", null));
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(b.Id), [Guid.Parse(ev)]);
        // "x1" in the second barcode slot still clashes with Hal's X1, so the check spans both
        // slots and ignores case.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.SetEventBarcodesAsync(b.Id, "CONF", null, "x1"));
        await _service.SetEventBarcodesAsync(b.Id, "CONF", "X2", null);
    }

    [Fact]
    public async Task Create_rejects_person_without_name_or_with_bad_email()
    {
        // A DTO with only an email fails validation with the name message. An address without @
        // form fails too, and neither attempt stores a row.
        var ex = await Assert.ThrowsAsync<ValidationException>(() => _service.CreateAsync(new PersonDto { Email = "no-name@example.org" }));
        Assert.Contains(ex.Errors, e => e.ErrorMessage == "First name or last name is required.");
        await Assert.ThrowsAsync<ValidationException>(() => Create("Jo", "Bad", "not-an-address"));
        Assert.Empty(await _service.GetAllIncludingDeletedAsync());
    }

    [Fact]
    public async Task Delete_cascades_links_and_undelete_restores_them()
    {
        var kim = await Create("Kim", "Lo", "kim@example.org");
        var ev = await AddItem(ItemType.Event, "CONF", "Conference");
        var session = await AddItem(ItemType.Session, "CONF", "Panel", start: 100);
        await _service.UpdateEventAssignmentsAsync(Guid.Parse(kim.Id), [Guid.Parse(ev)]);
        // Kim gets two links: the event assignment and a Panelist link to the session.
        await Link(kim.Id, session, ItemType.Session, "CONF", ItemParticipantType.Panelist);

        // The delete also hides Kim's links, so both lookups come back empty until the undelete
        // brings both links back.
        await _service.DeleteAsync(Guid.Parse(kim.Id));
        Assert.Empty(await _links.GetByParticipantIdAsync(kim.Id));
        Assert.Empty(await _service.GetSpeakerScheduleAsync(Guid.Parse(kim.Id), "CONF"));

        Assert.True(await _service.UndeleteAsync(Guid.Parse(kim.Id)));
        Assert.NotNull(await _service.GetByIdAsync(Guid.Parse(kim.Id)));
        Assert.Equal(2, (await _links.GetByParticipantIdAsync(kim.Id)).Count());
        Assert.Single(await _service.GetSpeakerScheduleAsync(Guid.Parse(kim.Id), "CONF"));
        // An unknown id gives false rather than an exception.
        Assert.False(await _service.UndeleteAsync(Guid.NewGuid()));
    }
}

/*
 * Exercises the event service end to end over a test database, with real repositories, a
 * server-assignment service, change tracking and an optional subscription notifier wired in by
 * NewService. The helper methods write raw items, people and participant links straight through
 * the repositories, so tests can set up children, links and orphans that the service itself never
 * created. The settings field has ServerCode SRV1 and AutoAssignPrimaryOnCreate set, so the tests
 * expect an SRV1 assignment for each event they create. xUnit builds a fresh class instance for
 * each test, so the database and the settings the CloudHub test changes are not shared between
 * tests. A nested loopback HTTP hub answers the sync API for the client tests and records each
 * request.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Core;

public class EventServiceTests : IDisposable
{
    /// <summary>
    /// Owns the test database; its Factory feeds every repository below, and Dispose releases it
    /// after each test.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly ItemRepository _items;
    private readonly PersonRepository _people;
    private readonly ItemParticipantRepository _links;
    private readonly EntityMetadataRepository _metadata;
    private readonly TrackingRepository _tracking;
    private readonly ServerEventAssignmentService _assignments;
    /// <summary>
    /// With auto-assign on, creating an event is expected to add an SRV1 assignment, which the
    /// delete, undelete and sync-health tests rely on.
    /// </summary>
    private readonly AppSettings _settings = new() { ServerCode = "SRV1", AutoAssignPrimaryOnCreate = true };

    public EventServiceTests()
    {
        _items = new ItemRepository(_db.Factory);
        _people = new PersonRepository(_db.Factory);
        _links = new ItemParticipantRepository(_db.Factory);
        _metadata = new EntityMetadataRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        // The assignment service is kept as a field so tests can inspect assignments directly,
        // apart from the event service that also uses it.
        _assignments = new ServerEventAssignmentService(new ServerEventAssignmentRepository(_db.Factory), new ServerEventAssignmentDtoValidator());
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Arguments are positional and passed in constructor order. The two nulls leave those
    /// dependencies unset, and only the CloudHub test passes a notifier.
    /// </summary>
    private EventService NewService(ISyncEventSubscriptionNotifier? notifier = null) => new(
        _items, _people, new EventDtoValidator(), _assignments, _settings, null, null,
        new EntityChangeService(new EntityChangeRepository(_db.Factory)), _links, _metadata, notifier,
        new TrackingWriter(_tracking));

    /// <summary>
    /// The end is start plus 2 × 86400 s, so the span runs from 1,900,000,000 to 1,900,172,800. The
    /// statistics test expects DurationDays 3 for this span.
    /// </summary>
    private static EventDto NewEvent(string code, string title = "Cardio Days") => new()
    {
        EventCode = code,
        Title = title,
        Description = "Annual meeting",
        StartDateTimeUnixUTC = 1_900_000_000,
        EndDateTimeUnixUTC = 1_900_000_000 + 2 * 86400,
        TimeZone = "UTC",
        IsActive = true
    };

    /// <summary>
    /// Bypasses the event service so the item is a plain row tied to an event code only. The type
    /// is stored both as its int value and as its name, and IsActive and Deleted use integer flags.
    /// </summary>
    private async Task<Item> AddItemAsync(string eventCode, EntityType type, string title)
    {
        var item = new Item
        {
            Id = Guid.NewGuid().ToString(), EventCode = eventCode, EntityType = (int)type, EntityTypeName = type.ToString(),
            Title = title, IsActive = 1, Deleted = 0, StartDateTimeUnixUTC = 1_900_000_000
        };
        return await _items.CreateAsync(item);
    }

    private async Task<Person> AddPersonAsync(string lastName)
    {
        var person = new Person { Id = Guid.NewGuid().ToString(), LastName = lastName, FirstName = "A", Deleted = 0 };
        return await _people.CreateAsync(person);
    }

    /// <summary>
    /// Copies the item's own event code onto the link, so a link to a session of OTHER belongs to
    /// OTHER.
    /// </summary>
    private async Task LinkAsync(Item item, Person person)
        => await _links.InsertAsync(new ItemParticipant
        {
            Id = Guid.NewGuid().ToString(), EventCode = item.EventCode, ItemId = item.Id, ParticipantId = person.Id, Deleted = 0
        });

    [Fact]
    public async Task Create_read_update_and_search_an_event()
    {
        var service = NewService();

        var created = await service.CreateAsync(NewEvent("CARD24"));
        await service.CreateAsync(NewEvent("NEURO24", "Neuro Forum"));

        // The first event created in a fresh database is expected to get InternalCode 1.
        Assert.Equal(1, created.InternalCode);
        var byId = await service.GetByIdAsync(Guid.Parse(created.Id!));
        Assert.Equal("Cardio Days", byId!.Title);
        Assert.Equal(created.Id, (await service.GetByEventCodeAsync("CARD24"))!.Id);
        Assert.True(await _assignments.IsServerAssignedToEventAsync("SRV1", "CARD24"));

        byId.Title = "Cardio Days 2024";
        await service.UpdateAsync(byId);
        Assert.Equal("Cardio Days 2024", (await service.GetByIdAsync(Guid.Parse(created.Id!)))!.Title);

        // The lower-case query is expected to match the renamed title case-insensitively, and
        // NEURO24 ("Neuro Forum") must not match.
        Assert.Equal(new[] { "CARD24" }, (await service.SearchAsync("cardio")).Select(e => e.EventCode));
        Assert.Equal(2, (await service.GetAllAsync()).Count());
        Assert.Equal(2, await service.GetCountAsync());
        var rows = (await _tracking.GetByParentEntityIdAsync(created.Id!)).ToList();
        // Sorted before comparing so the order in which tracking rows come back does not matter.
        Assert.Equal(new[] { "Created", "Updated" }, rows.Select(r => r.Value).OrderBy(v => v));
        // The Updated row's changed-fields JSON is expected to carry the new title value.
        Assert.Contains("Cardio Days 2024", rows.Single(r => r.Value == "Updated").ChangedFieldsJson);
    }

    [Fact]
    public async Task Delete_cascades_to_children_links_orphans_metadata_and_assignments_and_undelete_restores_them()
    {
        var service = NewService();
        var ev = await service.CreateAsync(NewEvent("CARD24"));
        var evItem = (await _items.GetByIdAsync(ev.Id!))!;
        var room = await AddItemAsync("CARD24", EntityType.Room, "Hall A");
        var session = await AddItemAsync("CARD24", EntityType.Session, "Opening");
        // A session under a different event code, which the cascade must leave alone.
        var otherSession = await AddItemAsync("OTHER", EntityType.Session, "Elsewhere");
        var onlyHere = await AddPersonAsync("Only");
        var alsoElsewhere = await AddPersonAsync("Both");
        await LinkAsync(session, onlyHere);
        await LinkAsync(session, alsoElsewhere);
        // onlyHere is linked only inside CARD24 and so becomes an orphan on delete. alsoElsewhere
        // also has a link in OTHER and must survive.
        await LinkAsync(otherSession, alsoElsewhere);
        await _metadata.InsertAsync(new EntityMetadata
        {
            Id = "m1", EventCode = "CARD24", EntityTypeName = "Metadata", ParentEntityId = ev.Id!, ParentEntityTypeName = "Event",
            EntityMetadataTypeName = "Note", Title = "Wifi", Deleted = 0
        });
        // Collects the progress messages so the counts reported by the cascade can be checked.
        var progress = new List<string>();

        Assert.True(await service.DeleteAsync(Guid.Parse(ev.Id!), onProgress: m => { progress.Add(m); return Task.CompletedTask; }));

        Assert.Null(await service.GetByEventCodeAsync("CARD24"));
        // The event row is soft-deleted: hidden by default and still readable with includeDeleted.
        Assert.True((await service.GetByEventCodeAsync("CARD24", includeDeleted: true))!.Deleted);
        Assert.Null(await _items.GetByIdAsync(room.Id));
        Assert.Null(await _items.GetByIdAsync(session.Id));
        Assert.Empty(await _links.GetByItemIdAsync(session.Id));
        // The orphaned person is only soft-deleted (Deleted = 1), which is what lets undelete
        // bring it back.
        Assert.Equal(1, (await _people.GetByIdAsync(onlyHere.Id!, includeDeleted: true))!.Deleted);
        Assert.NotNull(await _people.GetByIdAsync(alsoElsewhere.Id!));
        Assert.Null(await _metadata.GetByIdAsync("m1"));
        // The assignment row is kept but deactivated, with the cascade marker recorded as
        // UnassignedBy.
        var assignment = (await _assignments.GetByServerAndEventAsync("SRV1", "CARD24"))!;
        Assert.False(assignment.IsActive);
        Assert.Equal("event-delete-cascade", assignment.UnassignedBy);
        Assert.Contains(progress, m => m.Contains("1 server assignment(s) deactivated"));
        Assert.Contains(progress, m => m.Contains("1 orphaned person(s) soft-deleted"));

        Assert.True(await service.UndeleteAsync(Guid.Parse(ev.Id!)));

        Assert.False((await service.GetByEventCodeAsync("CARD24"))!.Deleted);
        Assert.NotNull(await _items.GetByIdAsync(room.Id));
        Assert.Equal(2, (await _links.GetByItemIdAsync(session.Id)).Count());
        var restored = (await _people.GetByIdAsync(onlyHere.Id!))!;
        // The restored person is expected to come back with ModifiedBy cleared.
        Assert.Null(restored.ModifiedBy);
        Assert.True((await _assignments.GetByServerAndEventAsync("SRV1", "CARD24"))!.IsActive);
        // One tracking row per lifecycle step on the event item: Created, then SoftDeleted, then
        // Restored (sorted here alphabetically).
        Assert.Equal(new[] { "Created", "Restored", "SoftDeleted" },
            (await _tracking.GetByParentEntityIdAsync(evItem.Id)).Select(r => r.Value).OrderBy(v => v));
    }

    [Fact]
    public async Task Duplicate_copies_the_event_under_a_new_code_inactive()
    {
        var service = NewService();
        var source = await service.CreateAsync(NewEvent("CARD24"));

        var copy = await service.DuplicateAsync(Guid.Parse(source.Id!), "CARD25");

        Assert.NotEqual(source.Id, copy.Id);
        // The copy keeps the dates, gets a "(Copy)" title suffix and starts inactive.
        Assert.Equal(("CARD25", "Cardio Days (Copy)", false), (copy.EventCode, copy.Title, copy.IsActive));
        Assert.Equal((source.StartDateTimeUnixUTC, source.EndDateTimeUnixUTC), (copy.StartDateTimeUnixUTC, copy.EndDateTimeUnixUTC));
        // A second copy to the same code is refused because CARD25 now exists.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.DuplicateAsync(Guid.Parse(source.Id!), "CARD25"));
    }

    [Fact]
    public async Task Statistics_count_children_and_event_participants()
    {
        var service = NewService();
        var ev = await service.CreateAsync(NewEvent("CARD24"));
        var evItem = (await _items.GetByIdAsync(ev.Id!))!;
        await AddItemAsync("CARD24", EntityType.Room, "Hall A");
        await AddItemAsync("CARD24", EntityType.Room, "Hall B");
        await AddItemAsync("CARD24", EntityType.Session, "Opening");
        await AddItemAsync("CARD24", EntityType.Presentation, "Talk");
        // The person is linked to the event item itself, not to a child, which is what
        // ParticipantCount is expected to count.
        await LinkAsync(evItem, await AddPersonAsync("Smith"));

        var stats = await service.GetStatisticsAsync(Guid.Parse(ev.Id!));

        // Expected 2 rooms, 1 session, 1 presentation, 1 participant and 3 days from NewEvent's
        // two-day span.
        Assert.Equal((2, 1, 1, 1, 3), ((int)stats["RoomCount"], (int)stats["SessionCount"], (int)stats["PresentationCount"],
            (int)stats["ParticipantCount"], (int)stats["DurationDays"]));
        // An unknown event id is expected to throw rather than return empty statistics.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.GetStatisticsAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task AddParticipant_links_a_person_once_per_role_with_trimmed_barcodes()
    {
        var service = NewService();
        var ev = await service.CreateAsync(NewEvent("CARD24"));
        var person = await AddPersonAsync("Smith");
        var eventId = Guid.Parse(ev.Id!);

        // The internal barcode " 1234 " is expected to be stored trimmed, and the empty external
        // barcode as null.
        Assert.True(await service.AddParticipantAsync(eventId, Guid.Parse(person.Id!), ItemParticipantType.Speaker, " 1234 ", ""));
        // A second link with the same person and role is refused with false, not an exception.
        Assert.False(await service.AddParticipantAsync(eventId, Guid.Parse(person.Id!), ItemParticipantType.Speaker));
        // An unknown person id also yields false.
        Assert.False(await service.AddParticipantAsync(eventId, Guid.NewGuid()));

        var link = (await _links.GetByItemIdAsync(ev.Id!)).Single();
        Assert.Equal(("CARD24", "Speaker", "1234", (string?)null), (link.EventCode, link.ItemParticipantTypeName, link.InternalBarcode, link.ExternalBarcode));
        Assert.Equal(1, (await service.GetByIdAsync(eventId))!.ParticipantCount);
        // Exactly one tracking row is expected for the new link.
        Assert.Single(await _tracking.GetByParentEntityIdAsync(link.Id));
    }

    [Fact]
    public async Task Assignments_keep_one_active_primary_per_event_and_enforce_role_rules()
    {
        var a = await _assignments.AssignServerToEventAsync("SRV-A", "CARD24", currentUser: "admin");
        // The newer assignment takes Primary and the older one is expected to be demoted to
        // Backup, so each event keeps one active primary.
        var b = await _assignments.AssignServerToEventAsync("SRV-B", "CARD24");

        Assert.Equal("Backup", (await _assignments.GetByIdAsync(a.Id))!.Role);
        Assert.Equal("SRV-B", (await _assignments.GetPrimaryServerForEventAsync("CARD24"))!.ServerCode);
        Assert.Equal("admin", a.AssignedBy);
        // Assigning a server that already has an active assignment to the event throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _assignments.AssignServerToEventAsync("SRV-B", "CARD24"));

        // ReadOnly is refused while the assignment still has its initial permissions. It is
        // accepted after UpdatePermissionsAsync(false, true, false), after which the server can no
        // longer create entities.
        await Assert.ThrowsAsync<ValidationException>(() => _assignments.ChangeRoleAsync(a.Id, "ReadOnly"));
        await _assignments.UpdatePermissionsAsync(a.Id, false, true, false);
        Assert.Equal("ReadOnly", (await _assignments.ChangeRoleAsync(a.Id, "ReadOnly")).Role);
        Assert.False(await _assignments.CanServerCreateEntitiesAsync("SRV-A", "CARD24"));

        Assert.True(await _assignments.UpdateSyncStatusAsync(b.Id, "Failed", "Push"));
        // Only the assignment marked Failed is expected in the failed-sync list.
        Assert.Equal(b.Id, (await _assignments.GetFailedSyncAssignmentsAsync()).Single().Id);

        Assert.True(await _assignments.UnassignServerFromEventAsync("SRV-A", "CARD24", "admin"));
        // Unassigning an already inactive assignment returns false.
        Assert.False(await _assignments.UnassignServerFromEventAsync("SRV-A", "CARD24"));
        Assert.Single(await _assignments.GetByEventCodeAsync("CARD24"));
        // Inactive rows are still stored, so activeOnly: false sees both.
        Assert.Equal(2, (await _assignments.GetByEventCodeAsync("CARD24", activeOnly: false)).Count());
        Assert.True(await _assignments.ReactivateAsync(a.Id));
        // After reactivating a, both assignments are active again, and UnassignAllByEventCodeAsync
        // is expected to return 2, the number it deactivated.
        Assert.Equal(2, await _assignments.UnassignAllByEventCodeAsync("CARD24"));
        Assert.Equal(0, await _assignments.GetActiveCountByEventCodeAsync("CARD24"));
    }

    [Theory]
    [InlineData("card24", "Primary", true)]
    [InlineData("CARD24", "primary", true)]
    [InlineData("CARD24", "Primary", false)]
    public async Task Assignment_validation_failures_are_refused(string eventCode, string role, bool canCreate)
    {
        // Lower-case event code, lower-case role, and Primary without create permission are each
        // expected to fail validation before anything is stored.
        await Assert.ThrowsAsync<ValidationException>(() => _assignments.AssignServerToEventAsync("SRV-A", eventCode, role, canCreate));
        Assert.Empty(await _assignments.GetAllAsync());
    }

    [Fact]
    public async Task SyncHealth_reports_missing_deleted_and_stale_events()
    {
        var service = NewService();
        await service.CreateAsync(NewEvent("LIVE"));
        var gone = await service.CreateAsync(NewEvent("GONE"));
        // Deletes GONE but keeps its SRV1 assignment active, so sync health has a live assignment
        // to a deleted event.
        await service.DeleteAsync(Guid.Parse(gone.Id!), deactivateServerAssignments: false);
        // GHOST has an assignment but no event; the expected findings report it as
        // AssignmentEventDeleted too.
        await _assignments.AssignServerToEventAsync("SRV2", "GHOST");
        var fresh = await _assignments.AssignServerToEventAsync("SRV3", "LIVE", "Backup");
        // SRV3 has a successful sync, so it must not be reported stale; LIVE's auto-assigned SRV1
        // never synced.
        await _assignments.UpdateSyncStatusAsync(fresh.Id, "Success");
        var health = new SyncHealthService(service, _assignments);

        // Subscribed codes to check: a live one, a deleted one, its lower-case form, an unknown
        // one and a blank one. The expected list has no entry for "gone" or " ".
        var findings = await health.CheckAsync(["LIVE", "GONE", "gone", "NOPE", " "]);

        // Findings are formatted as "Kind EventCode ServerCode" and sorted ordinally, so the check
        // does not depend on result order. Subscription findings have an empty server code, hence
        // the trailing space.
        Assert.Equal(new[]
        {
            "AssignmentEventDeleted GHOST SRV2", "AssignmentEventDeleted GONE SRV1", "AssignmentStale LIVE SRV1",
            "SubscriptionEventDeleted GONE ", "SubscriptionEventMissing NOPE "
        }, findings.Select(f => $"{f.Kind} {f.EventCode} {f.ServerCode}").OrderBy(s => s, StringComparer.Ordinal));
        // A stale assignment that has never synced is expected to carry a null LastSync.
        Assert.All(findings.Where(f => f.Kind == SyncHealthKind.AssignmentStale), f => Assert.Null(f.LastSync));
    }

    [Fact]
    public async Task CloudHubClient_talks_to_the_hub_and_new_events_subscribe_through_it()
    {
        using var hub = new LoopbackHub();
        var client = new CloudHubClient(
            new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
            NullLogger<CloudHubClient>.Instance);

        var events = await client.GetEventsAsync(hub.BaseUrl);
        Assert.Equal("HUB1", events!.Single().EventCode);
        Assert.True(await client.CheckEventCodeAsync(hub.BaseUrl, "HUB1"));
        Assert.False(await client.CheckEventCodeAsync(hub.BaseUrl, "NONE"));
        Assert.True(await client.UnsubscribeFromEventAsync(hub.BaseUrl, "SRV1", "HUB1"));
        // Port 1 on loopback has no listener, and the client is expected to return null rather
        // than throw.
        Assert.Null(await client.GetEventsAsync("http://127.0.0.1:1"));

        // Once the cloud endpoint is set, creating an event is expected to post a subscribe
        // request for it to the hub.
        _settings.CloudApiEndpoint = hub.BaseUrl;
        await NewService(new SyncEventSubscriptionNotifier(client, _settings)).CreateAsync(NewEvent("CARD24"));
        // Polls the hub's recorded requests, so the check does not depend on the subscribe request
        // having arrived by the time CreateAsync returns.
        var subscribe = await hub.WaitForAsync("/api/sync/subscribe");
        Assert.Contains("\"serverCode\":\"SRV1\"", subscribe);
        Assert.Contains("\"eventCode\":\"CARD24\"", subscribe);

        // With no endpoint configured the notifier is expected to send nothing, so no recorded
        // body mentions CARD25.
        _settings.CloudApiEndpoint = null;
        await new SyncEventSubscriptionNotifier(client, _settings).EnsureSubscribedAsync("CARD25");
        Assert.DoesNotContain(hub.Requests, r => r.Body.Contains("CARD25"));
    }

    [Theory]
    [InlineData("card24", "Title", 0)]
    [InlineData("CARD24", "", 0)]
    [InlineData("CARD24", "Title", -86400)]
    public async Task Create_refuses_invalid_events(string code, string title, long endOffset)
    {
        var service = NewService();
        var dto = NewEvent(code, title);
        // An offset of −86400 puts the end one day before the start, and 0 makes them equal.
        dto.EndDateTimeUnixUTC = dto.StartDateTimeUnixUTC + endOffset;

        await Assert.ThrowsAsync<ValidationException>(() => service.CreateAsync(dto));
        // A refused create must leave nothing stored, and ValidateAsync must agree that the DTO is
        // invalid.
        Assert.Equal(0, await service.GetCountAsync());
        Assert.False((await service.ValidateAsync(dto)).IsValid);
    }

    [Fact]
    public async Task Event_codes_must_stay_unique_on_create_and_update()
    {
        var service = NewService();
        await service.CreateAsync(NewEvent("CARD24"));
        var other = await service.CreateAsync(NewEvent("NEURO24"));

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CreateAsync(NewEvent("CARD24")));
        other.EventCode = "CARD24";
        // Renaming another event to an existing code is refused on update as well as on create.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.UpdateAsync(other));
        other.EventCode = "NEURO24";
        // Updating an event with its own unchanged code must not count as a duplicate.
        Assert.Equal("Cardio Days", (await service.UpdateAsync(other)).Title);
    }

    [Fact]
    public async Task Undelete_of_a_live_or_unknown_event()
    {
        var service = NewService();
        var ev = await service.CreateAsync(NewEvent("CARD24"));

        // Undeleting an event that is not deleted still returns true and leaves both the event and
        // its assignment active.
        Assert.True(await service.UndeleteAsync(Guid.Parse(ev.Id!)));
        Assert.False((await service.GetByIdAsync(Guid.Parse(ev.Id!)))!.Deleted);
        Assert.True((await _assignments.GetByServerAndEventAsync("SRV1", "CARD24"))!.IsActive);
        Assert.False(await service.UndeleteAsync(Guid.NewGuid()));
        // Unknown ids make both delete and undelete return false.
        Assert.False(await service.DeleteAsync(Guid.NewGuid()));
    }

    /// <summary>A hub on 127.0.0.1 that answers the sync API and records each request.</summary>
    private sealed class LoopbackHub : IDisposable
    {
        private readonly HttpListener _listener = new();
        public List<(string Path, string Body)> Requests { get; } = [];
        public string BaseUrl { get; }

        public LoopbackHub()
        {
            // Binding a TcpListener to port 0 lets the OS pick a free port. It is released at once
            // so HttpListener, which needs an explicit port in its prefix, can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // The serve loop runs in the background for the hub's lifetime; Dispose ends it by
            // closing the listener.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is closed, which is how the loop ends.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // The lock is needed because the test thread reads Requests while this loop
                // appends to it.
                lock (Requests) Requests.Add((ctx.Request.Url!.AbsolutePath, body));
                // Routing uses PathAndQuery, so check-event-code answers only for the exact
                // code=HUB1 or code=NONE query, and anything unknown gets 500.
                var (status, json) = ctx.Request.Url.PathAndQuery switch
                {
                    "/api/sync/events" => (200, "[{\"eventCode\":\"HUB1\",\"title\":\"Hub event\"}]"),
                    "/api/sync/check-event-code?code=HUB1" => (200, "{\"exists\":true}"),
                    "/api/sync/check-event-code?code=NONE" => (200, "{\"exists\":false}"),
                    "/api/sync/subscribe" or "/api/sync/unsubscribe" => (200, "{}"),
                    _ => (500, "{}")
                };
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(json);
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals, about five seconds, then throws
        /// TimeoutException with the path.
        /// </summary>
        public async Task<string> WaitForAsync(string path)
        {
            for (var i = 0; i < 100; i++)
            {
                lock (Requests)
                {
                    // Only a request with a non-empty body counts. If none is found,
                    // FirstOrDefault returns the default tuple, whose Path is null.
                    var hit = Requests.FirstOrDefault(r => r.Path == path && r.Body.Length > 0);
                    if (hit.Path != null) return hit.Body;
                }
                await Task.Delay(50);
            }
            throw new TimeoutException(path);
        }

        public void Dispose() => _listener.Close();
    }
}

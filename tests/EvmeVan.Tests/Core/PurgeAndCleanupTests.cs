/*
 * Tests for hard deletion, purge safety and orphan cleanup over one database. HardDeleteService
 * passes each request through PurgeSafetyService. That service checks eligibility, the
 * confirmation text, the requester and a 500-row limit, then writes a JSON backup under
 * purge-backups in the database folder and records a purge audit. The tests then check which rows
 * are destroyed and which survive. Helpers insert rows directly, soft-deleted and last modified
 * ten days ago by default, so they clear the seven-day age rule unless a test overrides it.
 * OrphanCleanupService is exercised in both a dry and a real run.
 */
using System.Text.Json;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvmeVan.Tests.Core;

public class PurgeAndCleanupTests : IDisposable
{
    /// <summary>
    /// These are computed once when the class is first used. Ten days back, 864000 seconds, clears
    /// the seven-day age rule.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static readonly long TenDaysAgo = Now - 10 * 86400;

    private readonly TestDatabase _db = new();
    private readonly ItemRepository _items;
    private readonly PersonRepository _people;
    private readonly ItemParticipantRepository _links;
    private readonly TrackingRepository _tracking;
    private readonly EntityMetadataRepository _metadata;
    private readonly PurgeAuditRepository _audits;
    private readonly HardDeleteService _hardDelete;
    private readonly PurgeSafetyService _safety;

    public PurgeAndCleanupTests()
    {
        _items = new ItemRepository(_db.Factory);
        _people = new PersonRepository(_db.Factory);
        _links = new ItemParticipantRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        _metadata = new EntityMetadataRepository(_db.Factory);
        _audits = new PurgeAuditRepository(_db.Factory);
        _safety = new PurgeSafetyService(_items, _people, _links, _metadata, _audits,
            new AppSettings { ServerCode = "L06" }, new FileStorageSettings { BasePath = _db.Folder },
            NullLogger<PurgeSafetyService>.Instance);
        _hardDelete = new HardDeleteService(_items, _people, _links, _tracking, _metadata, _safety);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Items default to soft-deleted with ten-day-old timestamps. Passing modified as 0 keeps that
    /// default.
    /// </summary>
    private Task Item(string id, EntityType type, string eventCode, int deleted = 1, long modified = 0,
        string? roomId = null, string? sessionId = null) =>
        _items.InsertAsync(new Item
        {
            Id = id, EventCode = eventCode, EntityType = (int)type, Title = id, RoomId = roomId, SessionId = sessionId,
            Deleted = deleted, CreatedAtUnixUTC = TenDaysAgo, ModifiedAtUnixUTC = modified == 0 ? TenDaysAgo : modified
        });

    private Task Person(string id, int deleted = 1, long modified = 0) =>
        _people.CreateAsync(new Person
        {
            Id = id, FirstName = "Ann", LastName = id, Deleted = deleted,
            CreatedAtUnixUTC = TenDaysAgo, ModifiedAtUnixUTC = modified == 0 ? TenDaysAgo : modified
        });

    /// <summary>
    /// Links are always live, even under deleted items. A created value of 0 means ten days ago.
    /// </summary>
    private Task Link(string id, string itemId, string personId, string eventCode = "CONF", long created = 0) =>
        _links.InsertAsync(new ItemParticipant
        {
            Id = id, EventCode = eventCode, ItemId = itemId, ParticipantId = personId, Deleted = 0,
            CreatedAtUnixUTC = created == 0 ? TenDaysAgo : created, ModifiedAtUnixUTC = TenDaysAgo
        });

    private Task Tracking(string parentId, string eventCode = "CONF") =>
        _tracking.InsertAsync(new Tracking
        {
            Id = Guid.NewGuid().ToString(), EventCode = eventCode, ParentEntityId = parentId, CreatedAtUnixUTC = TenDaysAgo
        });

    /// <summary>
    /// Metadata is tied to its parent only through ParentEntityId, which is how purges and cleanup
    /// find it.
    /// </summary>
    private Task Metadata(string parentId, string eventCode = "CONF") =>
        _metadata.InsertAsync(new EntityMetadata
        {
            Id = Guid.NewGuid().ToString(), EventCode = eventCode, EntityTypeName = "Note", ParentEntityId = parentId,
            ParentEntityTypeName = "Item", EntityMetadataTypeName = "Note", Title = "n", ServerCode = "L06", EntityPrefix = "N"
        });

    /// <summary>A soft-deleted event CONF: room, session, presentation, a soft-deleted speaker and their link.</summary>
    private async Task SeedDeletedEventAsync()
    {
        await Item("e1", EntityType.Event, "CONF");
        await Item("r1", EntityType.Room, "CONF");
        await Item("s1", EntityType.Session, "CONF", roomId: "r1");
        await Item("p1", EntityType.Presentation, "CONF", roomId: "r1", sessionId: "s1");
        await Person("sp1");
        await Link("l1", "p1", "sp1");
        await Tracking("p1");
        await Metadata("p1");
    }

    private async Task<JsonElement> BackupOfLastAuditAsync()
    {
        // Single asserts that exactly one audit exists when this is called.
        var audit = (await _audits.GetRecentAsync()).Single();
        return JsonDocument.Parse(await File.ReadAllTextAsync(audit.BackupPath!)).RootElement;
    }

    [Fact]
    public async Task HardDelete_browses_deleted_events_and_purges_the_whole_subtree()
    {
        await SeedDeletedEventAsync();
        // This live event under another code must survive the purge.
        await Item("e2", EntityType.Event, "LIVE", deleted: 0);

        var candidates = await _hardDelete.BrowseAsync(EntityType.Event, null, null, includeActive: false, includeDeleted: true);
        var progress = new List<string>();
        // The confirmation " conf " is accepted for event CONF. The progress callback collects
        // every message for the assertion below.
        var count = await _hardDelete.HardDeleteBatchAsync(EntityType.Event, new[] { "e1" },
            new PurgeConfirmation(" conf ", "admin"), m => { progress.Add(m); return Task.CompletedTask; });

        Assert.Equal(new[] { "e1" }, candidates.Select(c => c.Id));
        Assert.True(candidates[0].IsDeleted);
        Assert.Equal(1, count);
        // The whole CONF subtree is gone: event, room, session and presentation, their link, and
        // the presentation's tracking and metadata.
        Assert.Empty(await _items.GetByEventCodeAsync("CONF", default, includeDeleted: true));
        Assert.Empty(await _links.GetAllIncludingDeletedSinceAsync(null, new[] { "CONF" }));
        Assert.Empty(await _tracking.GetByParentEntityIdAsync("p1"));
        Assert.Empty(await _metadata.GetByParentEntityIdAsync("p1"));
        Assert.NotNull(await _items.GetByIdAsync("e2"));
        // The soft-deleted speaker survives. An event purge removes links but not people.
        Assert.NotNull(await _people.GetByIdAsync("sp1", default, true));
        Assert.Contains("Done. Hard deleted: 1 event(s), 1 link(s)", progress);

        // The backup written before the purge holds the subtree and the event's soft-deleted speaker.
        var backup = await BackupOfLastAuditAsync();
        // The four items are the event, room, session and presentation.
        Assert.Equal(4, backup.GetProperty("items").GetArrayLength());
        Assert.Equal("sp1", backup.GetProperty("people")[0].GetProperty("Id").GetString());
    }

    [Fact]
    public async Task PurgeSafety_previews_authorizes_backs_up_and_audits_a_deleted_person()
    {
        await SeedDeletedEventAsync();
        await Metadata("sp1");

        // The unknown id adds nothing. The preview counts one person, one link and one metadata
        // row, for a total of 3.
        var preview = await _safety.PreviewAsync(EntityType.Person, new[] { "sp1", "nobody" });
        // For a person purge the confirmation text is "purge" rather than an event code.
        await _hardDelete.HardDeleteBatchAsync(EntityType.Person, new[] { "sp1" }, new PurgeConfirmation("purge", "admin"));

        Assert.Equal((1, 1, 1, 3), (preview.People, preview.Links, preview.MetadataRows, preview.TotalRows));
        Assert.False(preview.HasIneligibleRows);
        Assert.Null(await _people.GetByIdAsync("sp1", default, true));
        Assert.Empty(await _links.GetByParticipantIdIncludingDeletedAsync("sp1"));
        // Purging the person removes their link but leaves the presentation item in place.
        Assert.NotNull(await _items.GetByIdAsync("p1", default, true));

        var audit = (await _audits.GetRecentAsync()).Single();
        // The audit stores the type name, the ids as a JSON array, the row total, the requester
        // and the server code from settings.
        Assert.Equal(("Person", "[\"sp1\"]", 3, "admin", "L06"),
            (audit.EntityType, audit.EntityIds, audit.TotalRowsDestroyed, audit.RequestedBy, audit.ServerCode));
        var backup = await BackupOfLastAuditAsync();
        Assert.Equal("sp1", backup.GetProperty("people")[0].GetProperty("Id").GetString());
        Assert.Equal("l1", backup.GetProperty("itemParticipants")[0].GetProperty("Id").GetString());
        Assert.Equal(1, backup.GetProperty("entityMetadata").GetArrayLength());

        // A second purge within the same second keeps the first one's backup, and one cancelled
        // after its first person is still audited, as that person is gone.
        await Person("sp2");
        await Person("sp3");
        using var cancel = new CancellationTokenSource();
        // The callback cancels on the first per-row progress line, which starts with two spaces
        // and a check mark. sp2 is therefore already destroyed when the token is observed.
        await Assert.ThrowsAsync<OperationCanceledException>(() => _hardDelete.HardDeleteBatchAsync(EntityType.Person, new[] { "sp2", "sp3" },
            new PurgeConfirmation("purge", "admin"), m => { if (m.StartsWith("  ✓")) cancel.Cancel(); return Task.CompletedTask; }, cancel.Token));
        // There are two backup files and two audits, one from the finished purge and one from the
        // cancelled purge.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(_db.Folder, "purge-backups")).Length);
        Assert.Equal(2, (await _audits.GetRecentAsync()).Count());
    }

    [Theory]
    [InlineData("recent", "were deleted less than 7 days ago")]
    [InlineData("live", "are not deleted")]
    [InlineData("wrong text", "Type 'CONF' exactly")]
    [InlineData("large", "above the 500-row safety limit")]
    [InlineData("no requester", "who requested it")]
    public async Task Purge_is_refused_before_anything_is_touched(string rule, string message)
    {
        // The "recent" case was modified one day ago and fails the age rule. The "live" case is
        // not deleted.
        await Item("e1", EntityType.Event, "CONF",
            deleted: rule == "live" ? 0 : 1, modified: rule == "recent" ? Now - 86400 : 0);
        // These 250 links push the preview past the 500-row limit; the next test shows the total
        // as 501.
        if (rule == "large")
            for (var i = 0; i < 250; i++)
                await Link($"l{i}", "e1", $"sp{i}");
        // The "wrong text" case types PURGE instead of the code. The "no requester" case passes
        // only whitespace.
        var confirmation = new PurgeConfirmation(rule == "wrong text" ? "PURGE" : "CONF", rule == "no requester" ? " " : "admin");

        var ex = await Assert.ThrowsAsync<PurgeRefusedException>(() =>
            _hardDelete.HardDeleteBatchAsync(EntityType.Event, new[] { "e1" }, confirmation));

        Assert.Contains(message, ex.Message);
        // Nothing was touched: the item is still there, no audit exists and no backup folder was
        // created.
        Assert.NotNull(await _items.GetByIdAsync("e1", default, true));
        Assert.Empty(await _audits.GetRecentAsync());
        Assert.False(Directory.Exists(Path.Combine(_db.Folder, "purge-backups")));
    }

    [Fact]
    public async Task Large_purge_passes_once_accepted()
    {
        await Item("e1", EntityType.Event, "CONF");
        for (var i = 0; i < 250; i++)
            await Link($"l{i}", "e1", $"sp{i}");

        var preview = await _safety.AuthorizeAsync(EntityType.Event, new[] { "e1" }, new PurgeConfirmation("CONF", "admin", AcceptLargePurge: true));

        // The total is 501, one over the limit, and the purge passes only because AcceptLargePurge
        // is set.
        Assert.Equal(501, preview.TotalRows);
    }

    [Fact]
    public async Task OrphanCleanup_reports_in_a_dry_run_and_removes_in_a_real_run()
    {
        await Item("e1", EntityType.Event, "CONF", deleted: 0);
        await Item("s-deleted", EntityType.Session, "CONF");
        await Person("sp1", deleted: 0);
        // This person has no links and is expected to end up soft-deleted.
        await Person("lonely", deleted: 0);
        // A link to a soft-deleted item is not an orphan and is kept.
        await Link("l-kept", "s-deleted", "sp1");
        // A link to a missing item is an orphan. l-new, created just now, points there too but is
        // kept as too new.
        await Link("l-dangling", "gone", "sp1");
        await Link("l-new", "gone", "sp1", created: Now);
        // Tracking under a missing parent is an orphan, while tracking under the soft-deleted
        // session stays.
        await Tracking("gone");
        await Tracking("s-deleted");
        await Metadata("gone");
        var service = new OrphanCleanupService(_links, _items, _people, _tracking, _metadata, new TrackingWriter(_tracking));

        // The dry run counts orphans but changes nothing, as the link count taken right after it
        // shows.
        var dry = await service.CleanupAsync(dryRun: true);
        var linksAfterDryRun = (await _links.GetAllIncludingDeletedSinceAsync(null, null)).Count();
        var real = await service.CleanupAsync(dryRun: false);

        // The result fields pair a found count with a removed count for each kind of orphan. The
        // dry run finds one of each kind and removes none.
        Assert.Equal(new OrphanCleanupResult(1, 0, 1, 0, 1, 0, 1, 0), dry);
        // All three links survive the dry run.
        Assert.Equal(3, linksAfterDryRun);
        Assert.Equal(new OrphanCleanupResult(1, 1, 1, 1, 1, 1, 1, 1), real);
        Assert.Equal(new[] { "l-kept", "l-new" },
            (await _links.GetAllIncludingDeletedSinceAsync(null, null)).Select(l => l.Id).OrderBy(x => x));
        Assert.Empty(await _tracking.GetByParentEntityIdAsync("gone"));
        Assert.Single(await _tracking.GetByParentEntityIdAsync("s-deleted"));
        Assert.Empty(await _metadata.GetByParentEntityIdAsync("gone"));
        // The lonely person is soft-deleted rather than removed, and a SoftDeleted tracking row
        // records it.
        Assert.Null(await _people.GetByIdAsync("lonely"));
        Assert.Equal(1, (await _people.GetByIdAsync("lonely", default, true))!.Deleted);
        Assert.NotNull(await _people.GetByIdAsync("sp1"));
        Assert.Equal("SoftDeleted", (await _tracking.GetByParentEntityIdAsync("lonely")).Single().Value);
    }
}

/*
 * Checks two change-recording paths against a TestDatabase. EntityChangeService stores per-record
 * field diffs between before and after JSON. TrackingWriter writes sync tracking rows that the
 * tests read back through TrackingRepository. The writer is built over the same repository the
 * assertions read, so each row a helper writes can be fetched by parent entity id, or by
 * GetChangesAfterAsync with an event-code filter. CascadeSyncTracking's helpers change
 * ItemParticipant links through their repository and record each change through that writer.
 */
using System.Text.Json;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Core;

public class ChangeTrackingTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly TrackingRepository _tracking;
    private readonly TrackingWriter _writer;

    public ChangeTrackingTests()
    {
        _tracking = new TrackingRepository(_db.Factory);
        _writer = new TrackingWriter(_tracking);
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public async Task EntityChangeService_records_field_diffs_and_reads_them_back()
    {
        var service = new EntityChangeService(new EntityChangeRepository(_db.Factory));

        // A Create has no before JSON; its diff lists the new fields and leaves out the
        // modified-time field.
        await service.RecordAsync("e1", "Event", "Create", null, "{\"Title\":\"A\",\"ModifiedAt\":\"x\"}", "L06");
        // The Update diff must hold Title going from A to B and the removed field Gone with no new
        // value. The unchanged Room and the changed timestamp field are left out.
        var id = await service.RecordAsync("e1", "Event", "Update",
            "{\"Title\":\"A\",\"Room\":\"R1\",\"Gone\":1,\"ModifiedAtUnixUTC\":1}",
            "{\"Title\":\"B\",\"Room\":\"R1\",\"ModifiedAtUnixUTC\":2}", "L06", "hub");
        // Only the timestamp differs, so no entry is written, as the count of three confirms.
        var skipped = await service.RecordAsync("e1", "Event", "Update", "{\"Title\":\"B\",\"ModifiedAt\":1}", "{\"Title\":\"B\",\"ModifiedAt\":2}", "L06");
        await service.RecordAsync("e1", "Event", "Delete", "{\"Title\":\"B\"}", null, "L06");

        Assert.Equal(string.Empty, skipped);
        // Three, not four: the Create, the first Update and the Delete.
        Assert.Equal(3, await service.GetCountByEntityIdAsync("e1"));
        var entries = (await service.GetByEntityIdAsync("e1")).ToList();
        var update = entries.Single(e => e.Id == id);
        Assert.Equal("hub", update.SyncSource);
        var diff = JsonDocument.Parse(update.FieldChanges!).RootElement.EnumerateArray()
            .Select(f => $"{f.GetProperty("fieldName").GetString()}:{f.GetProperty("oldValue")}>{f.GetProperty("newValue")}").ToArray();
        Assert.Equal(new[] { "Title:\"A\">\"B\"", "Gone:1>" }, diff);
        Assert.Contains("\"fieldName\":\"Title\"", entries.Single(e => e.Operation == "Create").FieldChanges);
        Assert.DoesNotContain("ModifiedAt", entries.Single(e => e.Operation == "Create").FieldChanges);
        // A Delete has no after JSON and stores no field diff.
        Assert.Null(entries.Single(e => e.Operation == "Delete").FieldChanges);
        Assert.Single(await service.GetByServerCodeAsync("L06"), e => e.Operation == "Create");
    }

    [Theory]
    [InlineData("", "Event", "Create", "L06")]
    [InlineData("e1", " ", "Create", "L06")]
    [InlineData("e1", "Event", "", "L06")]
    [InlineData("e1", "Event", "Create", null)]
    public async Task EntityChangeService_requires_ids(string entityId, string entityType, string operation, string? serverCode)
    {
        var service = new EntityChangeService(new EntityChangeRepository(_db.Factory));
        // A blank or null entity id, type, operation or server code is refused with
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RecordAsync(entityId, entityType, operation, null, "{}", serverCode!));
    }

    [Fact]
    public void ComputeChangedFieldsJson_lists_only_changed_properties()
    {
        var before = new RoomDto { Id = "r1", Title = "Hall", Capacity = 10 };
        // The timestamps are copied from before, so only Title and Capacity differ.
        var after = new RoomDto { Id = "r1", Title = "Hall B", Capacity = null, CreatedAt = before.CreatedAt, ModifiedAt = before.ModifiedAt };

        var diffs = JsonSerializer.Deserialize<ChangeFieldDiff[]>(TrackingWriter.ComputeChangedFieldsJson(before, after)!);

        // Values are rendered as strings, and a value that became null appears as a null new
        // value.
        Assert.Equal(new[] { new ChangeFieldDiff("Title", "Hall", "Hall B"), new ChangeFieldDiff("Capacity", "10", null!) }, diffs);
        // Identical objects, or a missing before object, give null instead of an empty list.
        Assert.Null(TrackingWriter.ComputeChangedFieldsJson(before, before));
        Assert.Null(TrackingWriter.ComputeChangedFieldsJson<RoomDto?>(null, after));
    }

    [Fact]
    public async Task Cascade_soft_delete_and_restore_write_link_tracking_that_syncs()
    {
        var links = new ItemParticipantRepository(_db.Factory);
        foreach (var pid in new[] { "p1", "p2" })
            await links.InsertAsync(new ItemParticipant { Id = "l-" + pid, EventCode = "CONF", ItemId = "s1", ParticipantId = pid, Deleted = 0 });

        // Soft-deleting hides both links from GetByItemIdAsync, and restoring brings both back.
        await CascadeSyncTracking.SoftDeleteLinksForItemAsync(links, _writer, "s1");
        Assert.Empty(await links.GetByItemIdAsync("s1"));
        await CascadeSyncTracking.RestoreLinksForItemAsync(links, _writer, "s1");
        Assert.Equal(2, (await links.GetByItemIdAsync("s1")).Count());

        // Two links times two operations gives four rows, all filed under the event code CONF.
        var rows = (await _tracking.GetChangesAfterAsync(0, ["CONF"])).ToList();
        Assert.Equal(4, rows.Count);
        Assert.All(rows, r => Assert.Equal(ItemParticipantTracking.EntityTypeName, r.EntityTypeName));
        var deleted = rows.Where(r => r.TrackingType == (int)TrackingType.ItemSoftDeleted).ToList();
        // ParentEntityId holds the link id. The snapshot is taken after the change, so Deleted is
        // already 1.
        Assert.Equal(new[] { "l-p1", "l-p2" }, deleted.Select(r => r.ParentEntityId).OrderBy(x => x));
        Assert.All(deleted, r => Assert.Equal(1, JsonSerializer.Deserialize<ItemParticipant>(r.SnapshotJson!)!.Deleted));
        Assert.Equal(2, rows.Count(r => r.TrackingType == (int)TrackingType.ItemRestored && r.Value == "Restored"));
    }

    [Fact]
    public async Task RecordItem_and_metadata_tracking_go_through_the_writer()
    {
        var item = new Item { Id = "s9", EventCode = "CONF", EntityType = 3, EntityTypeName = "Session", Title = "Opening" };
        // The row's EntityType comes from the item and is asserted equal to Session; the deleted
        // flag selects the soft-delete tracking type.
        await CascadeSyncTracking.RecordItemAsync(_writer, item, deleted: true);
        await _writer.RecordMetadataChangeAsync(new EntityMetadata { Id = "m1", EventCode = "CONF", EntityMetadataType = EntityMetadataTracking.ENameConfigType }, "Updated");
        // Metadata of the config type is tracked as an update, while ImportRun metadata writes no
        // row.
        await _writer.RecordMetadataChangeAsync(new EntityMetadata { Id = "m2", EventCode = "CONF", EntityMetadataType = (int)EntityMetadataType.ImportRun }, "Updated");

        var itemRow = (await _tracking.GetByParentEntityIdAsync("s9")).Single();
        Assert.Equal((int)EntityType.Session, itemRow.EntityType);
        Assert.Equal((int)TrackingType.ItemSoftDeleted, itemRow.TrackingType);
        Assert.Equal("Opening", JsonSerializer.Deserialize<Item>(itemRow.SnapshotJson!)!.Title);
        var metaRow = (await _tracking.GetByParentEntityIdAsync("m1")).Single();
        Assert.Equal(EntityMetadataTracking.EntityTypeName, metaRow.EntityTypeName);
        Assert.Equal((int)TrackingType.ItemUpdated, metaRow.TrackingType);
        Assert.Empty(await _tracking.GetByParentEntityIdAsync("m2"));
    }

    [Fact]
    public async Task TrackingWriter_dedups_tracking_ids_keeps_global_rows_and_audit_events()
    {
        // With no event code given, the row is filed under GLOBAL. The tracking id becomes the row
        // id, and the source server and origin timestamp are kept.
        await _writer.RecordChangeAsync("Person", "p1", null!, "Created", "{}", sourceServerCode: "HUB", trackingId: "t1", originTimestamp: 42);
        // The same tracking id is skipped the second time, so only one row remains for p1.
        await _writer.RecordChangeAsync("Person", "p1", null!, "Created", "{}", trackingId: "t1");
        // An audit event stores the tracking type's name, the value, the snapshot JSON and the
        // user exactly as given.
        await _writer.RecordAuditEventAsync(TrackingType.FileUploaded, "Presentation", "pr1", "CONF", "deck.pptx", "{\"size\":1}", "op");

        var person = (await _tracking.GetByParentEntityIdAsync("p1")).Single();
        Assert.Equal(("t1", "GLOBAL", (int)EntityType.Person, "HUB", 42L), (person.Id, person.EventCode, person.EntityType, person.SourceServerCode, person.OriginTimestampUnixUTC));
        var audit = (await _tracking.GetByParentEntityIdAsync("pr1")).Single();
        Assert.Equal(("FileUploaded", "deck.pptx", "{\"size\":1}", "op"), (audit.TrackingTypeName, audit.Value, audit.SnapshotJson, audit.CreatedBy));
    }
}

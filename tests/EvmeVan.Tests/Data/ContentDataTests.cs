/*
 * Tests for the content repositories (items, people, item-participant links, item versions and
 * entity metadata) and for InternalCodeGenerator, each on its own TestDatabase. Three helpers
 * build entities with fresh GUID ids. Several tests combine repositories over one database so that
 * links and soft deletes can be checked across tables. Soft-deleted rows disappear from normal
 * queries but stay visible to the includeDeleted variants, and they still count when the highest
 * internal code is looked up.
 */
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using EvmeVan.Data.Utilities;

namespace EvmeVan.Tests.Data;

/// <summary>Items, people, their links, file versions, metadata and internal codes.</summary>
public class ContentDataTests
{
    /// <summary>
    /// InternalCodeStr is P plus the code, and the start time is 1000 plus the code, so an item
    /// with a lower code also starts earlier.
    /// </summary>
    private static Item NewItem(string eventCode, int code) => new()
    {
        Id = Guid.NewGuid().ToString(), EventCode = eventCode, InternalCode = code, InternalCodeStr = $"P{code}",
        EntityType = 3, Title = $"Talk {code}", StartDateTimeUnixUTC = 1000 + code, Rating = 4.5,
    };

    /// <summary>
    /// The last name carries the code so that rows can be told apart; the email is passed in
    /// because tests look people up by it.
    /// </summary>
    private static Person NewPerson(int code, string email) =>
        new() { Id = Guid.NewGuid().ToString(), InternalCode = code, LastName = $"Last{code}", FirstName = "Al", Email = email };

    /// <summary>
    /// Order defaults to 1; tests pass other values to check how links within one item are sorted.
    /// </summary>
    private static ItemParticipant Link(string eventCode, string itemId, string personId, int order = 1) =>
        new() { Id = Guid.NewGuid().ToString(), EventCode = eventCode, ItemId = itemId, ParticipantId = personId, Order = order };

    [Fact]
    public async Task Items_PersistAndQuery_KeepingInternalCodeStrThroughUpdate()
    {
        using var db = new TestDatabase();
        var items = new ItemRepository(db.Factory);
        var item = NewItem("EV", 2);
        await items.InsertAsync(item);
        // Code 1 is inserted after code 2 but is listed first below, so the listing order comes
        // from the item data rather than from insert order.
        await items.InsertAsync(NewItem("EV", 1));
        Assert.Equal("P2", (await items.GetByIdAsync(item.Id!))!.InternalCodeStr);

        // UpdateAsync must write InternalCodeStr and Title. The read by event and internal code
        // confirms both, and it also shows that Rating keeps its 4.5.
        item.InternalCodeStr = "P2-b";
        item.Title = "Renamed";
        Assert.True(await items.UpdateAsync(item));

        var read = await items.GetByEventCodeAndInternalCodeAsync("EV", 2);
        Assert.Equal(("P2-b", "Renamed", (double?)4.5), (read!.InternalCodeStr, read.Title, read.Rating));
        Assert.Equal(new[] { 1, 2 }, (await items.GetByEventCodeAsync("EV")).Select(i => i.InternalCode));
        // The fragment ename sits inside Renamed, so title search matches substrings, not only
        // prefixes.
        Assert.Single(await items.SearchByTitleAsync("EV", "ename"));
    }

    [Fact]
    public async Task People_PersistAndFindByEmailMembershipBarcodeAndPin()
    {
        using var db = new TestDatabase();
        var people = new PersonRepository(db.Factory);
        var links = new ItemParticipantRepository(db.Factory);
        // The email is stored in mixed case and looked up below in lower case, so the email lookup
        // ignores case.
        var person = NewPerson(4, "Al@X.org");
        person.InternalBarcode = 1234;
        person.Role = 2;
        person.OperatorPin = "9911";
        await people.CreateAsync(person);
        await people.CreateAsync(NewPerson(5, "other@x.org"));
        // This link places the person in event EV and carries an event-specific barcode; the
        // membership and event-barcode lookups go through this link row.
        var link = Link("EV", "item-1", person.Id!);
        link.ExternalBarcode = "B-77";
        await links.InsertAsync(link);

        Assert.Equal(person.Id, (await people.GetByEmailAsync("al@x.org"))!.Id);
        Assert.Equal(person.Id, Assert.Single(await people.GetByEventCodeMembershipAsync("EV")).Id);
        Assert.Equal(person.Id, (await people.FindByEventBarcodeAsync("EV", "B-77"))!.Id);
        // InternalBarcode is stored as a number, but FindByBarcodeAsync takes its text form.
        Assert.Equal(person.Id, (await people.FindByBarcodeAsync("1234"))!.Id);
        Assert.Equal(person.Id, (await people.FindByOperatorPinAsync("9911"))!.Id);
        // The highest internal code across both people is 5.
        Assert.Equal(5, await people.GetMaxInternalCodeAsync());
    }

    [Fact]
    public async Task ItemParticipants_LinkItemsToPeopleAcrossEvents()
    {
        using var db = new TestDatabase();
        var links = new ItemParticipantRepository(db.Factory);
        // The orders 2 and 1 are inserted in that sequence, yet reading by item returns p2 first,
        // so links are sorted by Order.
        await links.InsertAsync(Link("EV", "i1", "p1", order: 2));
        await links.InsertAsync(Link("EV", "i1", "p2", order: 1));
        await links.InsertAsync(Link("EV2", "i2", "p1"));

        Assert.Equal(new[] { "p2", "p1" }, (await links.GetByItemIdAsync("i1")).Select(l => l.ParticipantId));
        // p1 is linked in both EV and EV2, which gives a count of two.
        Assert.Equal(2, await links.GetItemCountForParticipantAsync("p1"));
        // The result maps each participant id to its event codes; the order within p1's list is
        // not relied on, hence the OrderBy.
        var events = await links.GetEventCodesByParticipantIdsAsync(new[] { "p1", "p2" });
        Assert.Equal(new[] { "EV", "EV2" }, events["p1"].OrderBy(e => e));
        Assert.Equal(new[] { "EV" }, events["p2"]);
    }

    [Fact]
    public async Task ItemVersions_KeepOneCurrentVersionPerItem()
    {
        using var db = new TestDatabase();
        var items = new ItemRepository(db.Factory);
        var versions = new ItemVersionRepository(db.Factory);
        var item = NewItem("EV", 1);
        await items.InsertAsync(item);
        // v1 starts as current. SetCurrentVersionAsync must move the flag to v2, so that the
        // per-event lookup finds one current version for the item.
        var v1 = await versions.CreateAsync(new ItemVersion { ItemId = item.Id, VersionNumber = 1, FileName = "a.pptx", IsCurrentVersion = 1 });
        var v2 = await versions.CreateAsync(new ItemVersion { ItemId = item.Id, VersionNumber = 2, FileName = "b.pptx" });

        Assert.True(await versions.SetCurrentVersionAsync(item.Id!, v2.Id!));
        Assert.Equal(v2.Id, (await versions.GetCurrentVersionAsync(item.Id!))!.Id);
        Assert.Equal(v2.Id, Assert.Single(await versions.GetCurrentVersionsByEventCodeAsync("EV")).Id);
        // The latest number is the highest VersionNumber, which is 2.
        Assert.Equal(2, await versions.GetLatestVersionNumberAsync(item.Id!));

        // After v1 is soft-deleted one version stays visible, while the count with includeDeleted
        // still sees both.
        Assert.True(await versions.SoftDeleteAsync(v1.Id!));
        Assert.Single(await versions.GetByItemIdAsync(item.Id!));
        Assert.Equal(2, await versions.GetVersionCountAsync(item.Id!, includeDeleted: true));
    }

    [Fact]
    public async Task EntityMetadata_PersistsRows_AndCountsInternalCodesPerServerAndPrefix()
    {
        using var db = new TestDatabase();
        var meta = new EntityMetadataRepository(db.Factory);
        await meta.InsertAsync(new EntityMetadata { Id = "m1", EventCode = "EV", ParentEntityId = "item-1", EntityMetadataType = 5, Title = "Q", Question = "Why?" });
        Assert.Equal("Why?", Assert.Single(await meta.GetByParentEntityIdAndTypeAsync("item-1", 5)).Question);

        // Counters are kept separately per server and prefix under the same parent. SRV with P
        // goes 1, 2, 3, while SRV with S and SRV2 with P each start at 1.
        Assert.Equal(1, await meta.NextInternalCodeStrAsync("event-1", "EV", "SRV", "P"));
        Assert.Equal(2, await meta.NextInternalCodeStrAsync("event-1", "EV", "SRV", "P"));
        Assert.Equal(1, await meta.NextInternalCodeStrAsync("event-1", "EV", "SRV", "S"));
        Assert.Equal(1, await meta.NextInternalCodeStrAsync("event-1", "EV", "SRV2", "P"));
        Assert.Equal(3, await meta.NextInternalCodeStrAsync("event-1", "EV", "SRV", "P"));
        // The five calls leave three rows under event-1, one for each distinct server and prefix
        // pair; the m1 row under item-1 is separate.
        Assert.Equal(3, await meta.GetCountByParentEntityIdAsync("event-1"));
    }

    [Fact]
    public async Task InternalCodeGenerator_GivesNextCodePerEvent_FromItemsAndParticipants()
    {
        using var db = new TestDatabase();
        var items = new ItemRepository(db.Factory);
        var people = new PersonRepository(db.Factory);
        var links = new ItemParticipantRepository(db.Factory);
        // Items in EV have code 3 and a soft-deleted 7, and EV2 has 10. People 12 and 20 join EV
        // and EV2 through links.
        await items.InsertAsync(NewItem("EV", 3));
        var deleted = NewItem("EV", 7);
        await items.InsertAsync(deleted);
        await items.DeleteAsync(deleted.Id!);
        await items.InsertAsync(NewItem("EV2", 10));
        foreach (var (code, eventCode) in new[] { (12, "EV"), (20, "EV2") })
        {
            var person = NewPerson(code, $"{code}@x.org");
            await people.CreateAsync(person);
            await links.InsertAsync(Link(eventCode, "i", person.Id!));
        }

        // The generator works on a raw connection from the same factory rather than through a
        // repository.
        using var connection = db.Factory.CreateConnection();
        var generator = new InternalCodeGenerator(connection);
        // The next EV item code is 8, one past the deleted 7, so deleted items still hold their
        // codes; an event with no items starts at 1.
        Assert.Equal(8, await generator.GetNextItemInternalCodeAsync("EV"));
        Assert.Equal(1, generator.GetNextItemInternalCode("NEW"));
        // Participant codes are scoped by event through links: EV sees 12 and gets 13, and EV2
        // sees 20 and gets 21.
        Assert.Equal(13, await generator.GetNextParticipantInternalCodeAsync("EV"));
        Assert.Equal(21, generator.GetNextParticipantInternalCode("EV2"));
        Assert.True(await generator.ItemInternalCodeExistsAsync("EV", 3));
        // Person 20 exists but is linked only in EV2, so the code does not count as existing for
        // EV.
        Assert.False(await generator.ParticipantInternalCodeExistsAsync("EV", 20));
        Assert.True(await generator.ParticipantInternalCodeExistsAsync("EV2", 20));
    }

    [Fact]
    public async Task SoftDelete_HidesRows_IncludeDeletedQueriesKeepThem_AndUndeleteRestores()
    {
        using var db = new TestDatabase();
        var items = new ItemRepository(db.Factory);
        var people = new PersonRepository(db.Factory);
        var links = new ItemParticipantRepository(db.Factory);
        var meta = new EntityMetadataRepository(db.Factory);
        var item = NewItem("EV", 5);
        var person = NewPerson(1, "a@x.org");
        await items.InsertAsync(item);
        await people.CreateAsync(person);
        await links.InsertAsync(Link("EV", item.Id!, person.Id!));
        await meta.InsertAsync(new EntityMetadata { Id = "m1", EventCode = "EV", ParentEntityId = item.Id!, Title = "t" });

        // Item and person deletes report success, and the link and metadata deletes report how
        // many rows they flagged.
        Assert.True(await items.DeleteAsync(item.Id!));
        Assert.True(await people.DeleteAsync(person.Id!));
        Assert.Equal(1, await links.DeleteByItemIdAsync(item.Id!));
        Assert.Equal(1, await meta.DeleteByParentEntityIdAsync(item.Id!));

        Assert.Null(await items.GetByIdAsync(item.Id!));
        Assert.NotNull(await items.GetByIdAsync(item.Id!, includeDeleted: true));
        Assert.Single(await items.GetByEventCodeAsync("EV", includeDeleted: true));
        // The highest-code lookup still reports the deleted item's 5.
        Assert.Equal(5, await items.GetMaxInternalCodeAsync("EV", 3));
        Assert.Null(await people.GetByIdAsync(person.Id!));
        Assert.Single(await people.GetAllIncludingDeletedAsync());
        // EmailExistsAsync ignores deleted people, so the address counts as free again.
        Assert.False(await people.EmailExistsAsync("a@x.org"));
        Assert.Empty(await links.GetByItemIdAsync(item.Id!));
        Assert.Single(await links.GetByItemIdIncludingDeletedAsync(item.Id!));
        Assert.Equal(0, await meta.GetCountByParentEntityIdAsync(item.Id!));

        // An item is undeleted by clearing Deleted and updating it, while links have their own
        // UndeleteByItemIdAsync.
        item.Deleted = 0;
        Assert.True(await items.UpdateAsync(item));
        Assert.Equal(1, await links.UndeleteByItemIdAsync(item.Id!));
        Assert.True(await items.ExistsAsync(item.Id!));
        Assert.True(await links.ExistsAsync(item.Id!, person.Id!));
    }
}

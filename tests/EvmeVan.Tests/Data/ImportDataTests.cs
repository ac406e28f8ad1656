/*
 * Tests for the import and export repositories: external connectors, the import queue, import
 * templates and export templates. Each test creates a few rows through one repository on a fresh
 * TestDatabase, changes one of them and checks the result through reads, filters and deletes.
 */
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Tests.Data;

/// <summary>External connectors, their import queue, and import/export templates.</summary>
public class ImportDataTests
{
    [Fact]
    public async Task ExternalConnectors_PersistUpdateAndDelete()
    {
        using var db = new TestDatabase();
        var repo = new ExternalConnectorRepository(db.Factory);
        // CreateAsync returns the stored connector with its Id filled in; the later update and
        // delete use that Id.
        var connector = await repo.CreateAsync(new ExternalConnector { Name = "Agenda", EventCode = "EV", BaseUrl = "http://127.0.0.1", AuthConfig = "{}" });
        await repo.CreateAsync(new ExternalConnector { Name = "Other", EventCode = "EV2", BaseUrl = "http://127.0.0.1", AuthConfig = "{}" });

        connector.LastPollStatus = "OK";
        connector.IsActive = 0;
        await repo.UpdateAsync(connector);
        var read = Assert.Single(await repo.GetByEventCodeAsync("EV"));
        // Timezone is never set yet reads back as UTC. Setting IsActive to 0 does not hide the
        // connector from GetByEventCodeAsync.
        Assert.Equal(("OK", 0, "UTC"), (read.LastPollStatus, read.IsActive, read.Timezone));
        Assert.True(await repo.DeleteAsync(connector.Id));
        Assert.Null(await repo.GetByIdAsync(connector.Id));
        // After the delete GetByIdAsync finds nothing, and only the other connector is left.
        Assert.Single(await repo.GetAllAsync());
    }

    [Fact]
    public async Task ImportQueue_HoldsPendingRowsUntilReviewedAndImported()
    {
        using var db = new TestDatabase();
        var repo = new ImportQueueRepository(db.Factory);
        // Each row gets a fresh SourceId; all of them share connector c1 and event EV.
        ImportQueueItem Row(string type) => new() { ConnectorId = "c1", EventCode = "EV", EntityType = type, SourceId = Guid.NewGuid().ToString() };
        var a = await repo.CreateAsync(Row("Session"));
        var b = await repo.CreateAsync(Row("Session"));
        await repo.CreateAsync(Row("Person"));

        Assert.Equal(2, (await repo.GetPendingAsync("c1", "EV", "Session")).Count());
        // The bulk change returns the number of rows it touched. The approved rows leave the
        // pending set, so only the Person row is still pending.
        Assert.Equal(2, await repo.UpdateStatusBulkAsync(new[] { a.Id, b.Id }, "Approved", "admin"));
        Assert.Equal(1, await repo.GetPendingCountAsync("c1", "EV"));
        // MarkImportedAsync sets ImportedAt without changing the Approved status or the reviewer.
        Assert.True(await repo.MarkImportedAsync(a.Id));
        var read = await repo.GetByIdAsync(a.Id);
        Assert.Equal(("Approved", "admin", true), (read.Status, read.ReviewedBy, read.ImportedAt.HasValue));
        // The listing by connector and event returns rows whatever their status, all three here.
        Assert.Equal(3, (await repo.GetByConnectorAndEventAsync("c1", "EV")).Count());
    }

    [Fact]
    public async Task ImportTemplates_MatchModeAndEntityTypeOrAnyType()
    {
        using var db = new TestDatabase();
        var repo = new ImportTemplateRepository(db.Factory);
        var any = await repo.InsertAsync(new ImportTemplate { Name = "any", Mode = "csv", MappingsJson = "{}" });
        await repo.InsertAsync(new ImportTemplate { Name = "sessions", Mode = "csv", EntityType = "Session" });
        await repo.InsertAsync(new ImportTemplate { Name = "sheet", Mode = "xlsx" });

        // A template with no EntityType matches any entity type for its mode. So csv with Session
        // returns any and sessions, csv with Person returns only any, and the xlsx template
        // matches neither.
        Assert.Equal(new[] { "any", "sessions" }, (await repo.GetByModeAsync("csv", "Session")).Select(t => t.Name));
        Assert.Equal(any.Id, Assert.Single(await repo.GetByModeAsync("csv", "Person")).Id);
        any.Name = "all";
        Assert.True(await repo.UpdateAsync(any));
        Assert.Equal("all", (await repo.GetByIdAsync(any.Id)).Name);
        Assert.True(await repo.DeleteAsync(any.Id));
        Assert.Equal(2, (await repo.GetAllAsync()).Count());
    }

    [Fact]
    public async Task ExportTemplates_PersistUpdateAndDelete()
    {
        using var db = new TestDatabase();
        var repo = new ExportTemplateRepository(db.Factory);
        var template = await repo.InsertAsync(new ExportTemplate { Name = "b", DefinitionJson = "{}" });
        await repo.InsertAsync(new ExportTemplate { Name = "a", DefinitionJson = "{}" });

        // b was inserted first but a comes back first, so GetAllAsync sorts by name.
        Assert.Equal(new[] { "a", "b" }, (await repo.GetAllAsync()).Select(t => t.Name));
        template.DefinitionJson = "{\"cols\":[]}";
        Assert.True(await repo.UpdateAsync(template));
        Assert.Equal("{\"cols\":[]}", (await repo.GetByIdAsync(template.Id))!.DefinitionJson);
        Assert.True(await repo.DeleteAsync(template.Id));
        Assert.Null(await repo.GetByIdAsync(template.Id));
    }
}

/*
 * Tests for DatabaseMigration against a fresh TestDatabase. The first test checks that every
 * expected table or view exists, that a second run finds nothing left to do, and that exactly one
 * script is recorded. The theory rebuilds a sync table in its old shape and checks that startup
 * renames its Target-prefixed columns to Local-prefixed ones, for both singular and plural table
 * names.
 */
using Dapper;
using EvmeVan.Data;
using Microsoft.Data.Sqlite;

namespace EvmeVan.Tests.Data;

public class MigrationTests
{
    [Fact]
    public void Migration_CreatesEveryTable_AndRunsOnceOnly()
    {
        using var db = new TestDatabase();
        using var connection = db.Factory.CreateConnection();
        // sqlite_master lists both tables and views, so each expected name may be either.
        var names = connection.Query<string>("SELECT name FROM sqlite_master WHERE type IN ('table', 'view')").ToHashSet();
        foreach (var name in new[] { "Items", "People", "ItemParticipants", "ItemVersion", "EntityMetadata", "Trackings",
                     "EntityChanges", "RoomState", "ServerEventAssignments", "ClientStations", "StationThemes", "ClientVersion",
                     "ClientDownloadLog", "BlobCleanupLog", "ServerVersionTracking", "ServerVersionHistory", "PurgeAudits",
                     "ExternalConnectors", "ImportQueue", "ImportTemplates", "ExportTemplates", "SyncConflicts", "SyncLogs",
                     "SyncStates", "Participants" })
            Assert.Contains(name, names);

        // The schema already exists, so no upgrade is due and no script is pending. Running
        // EnsureDatabaseExists again returns true and still leaves a single executed script.
        Assert.False(DatabaseMigration.IsUpgradeRequired(db.ConnectionString));
        Assert.Empty(DatabaseMigration.GetScriptsToExecute(db.ConnectionString));
        Assert.True(DatabaseMigration.EnsureDatabaseExists(db.ConnectionString));
        Assert.Single(DatabaseMigration.GetExecutedScripts(db.ConnectionString));
    }

    /// <summary>A database from before the rename carries Target* columns; startup renames them to Local*.</summary>
    [Theory]
    [InlineData("SyncConflicts", "ComputerName TEXT, TargetValue TEXT, TargetModifiedAtUnixUTC INTEGER", new[] { "LocalComputerName", "LocalValue", "LocalModifiedAtUnixUTC" })]
    [InlineData("SyncConflict", "ComputerName TEXT, TargetValue TEXT, TargetModifiedAtUnixUTC INTEGER", new[] { "LocalComputerName", "LocalValue", "LocalModifiedAtUnixUTC" })]
    [InlineData("SyncLogs", "ComputerName TEXT", new[] { "LocalComputerName" })]
    [InlineData("SyncLog", "ComputerName TEXT", new[] { "LocalComputerName" })]
    public void PreMigration_RenamesTargetColumnsToLocal(string table, string oldColumns, string[] expected)
    {
        using var db = new TestDatabase();
        using (var connection = new SqliteConnection(db.ConnectionString))
            connection.Execute($"DROP TABLE IF EXISTS {table}; CREATE TABLE {table} (Id TEXT, Target{oldColumns})");

        // The migration now runs over the old-shaped table, which has replaced the one created
        // during setup.
        DatabaseMigration.EnsureDatabaseExists(db.ConnectionString);

        using var check = new SqliteConnection(db.ConnectionString);
        var columns = check.Query<string>($"SELECT name FROM pragma_table_info('{table}')").ToList();
        // Skip(1) drops Id, which keeps its name; the remaining columns must come back renamed in
        // their original order.
        Assert.Equal(expected, columns.Skip(1));
    }
}

/*
 * Creates a migrated SQLite file in a temp folder of its own, with a DatabaseFactory over it for
 * repository tests, and deletes the folder on dispose. Pooling is off so that no pooled connection
 * keeps the file open; an IOException during deletion is ignored.
 */
using EvmeVan.Data;

namespace EvmeVan.Tests;

/// <summary>A migrated SQLite file in its own temp folder, removed on dispose.</summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("evmevan-test-").FullName;
    public string ConnectionString { get; }
    public DatabaseFactory Factory { get; }

    public TestDatabase()
    {
        ConnectionString = $"Data Source={Path.Combine(Folder, "test.db")};Pooling=False";
        DatabaseMigration.EnsureDatabaseExists(ConnectionString);
        Factory = new DatabaseFactory(ConnectionString);
    }

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

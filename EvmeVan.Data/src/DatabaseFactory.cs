/*
 * Opens SQLite connections from one stored connection string and turns on foreign-key enforcement
 * on each one before handing it out. It also offers a probe that reports whether a connection can
 * be opened and queried.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace EvmeVan.Data;

public class DatabaseFactory
{
    private readonly string _connectionString;

    public DatabaseFactory(string connectionString)
    {
        _connectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
    }

    public virtual IDbConnection CreateConnection()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();

        // Enable foreign keys for this connection
        using var pragmaCommand = connection.CreateCommand();
        pragmaCommand.CommandText = "PRAGMA foreign_keys = ON;";
        pragmaCommand.ExecuteNonQuery();

        return connection;
    }

    public string ConnectionString => _connectionString;

    public bool ValidateConnection()
    {
        try
        {
            using var connection = CreateConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT 1";
            command.ExecuteScalar();
            return true;
        }
        catch
        {
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DbUp;
using Microsoft.Data.Sqlite;

namespace EvmeVan.Data;

/// <summary>
/// Handles database migrations using DbUp
/// </summary>
public static class DatabaseMigration
{
    /// <summary>
    /// Ensures the database exists and all migrations are applied
    /// </summary>
    /// <param name="connectionString">Database connection string</param>
    /// <returns>True if database is ready; throws if migration failed</returns>
    public static bool EnsureDatabaseExists(string connectionString)
    {
        // Rename Target* columns to Local* in conflict tables before running the migration scripts
        RunPreMigrationRenames(connectionString);

        // The renames above run first so the scripts, which may refer to the Local* names, meet
        // the columns they expect.
        try
        {
            // Create DbUp upgrader
            var upgrader =
                DeployChanges.To
                    .SqliteDatabase(connectionString)
                    .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly())
                    .WithTransactionPerScript()
                    .LogToConsole()
                    .Build();

            // Check for pending scripts
            if (!upgrader.IsUpgradeRequired())
            {
                Console.WriteLine("✅ Database is up to date - no migrations needed");
                return true;
            }

            // Run migrations
            var result = upgrader.PerformUpgrade();

            // DbUp reports script failure in the result rather than throwing, so it is turned into
            // an exception here; the catch below logs it again and rethrows.
            if (!result.Successful)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("❌ Database migration failed: " + result.Error.Message);
                Console.ResetColor();
                throw new Exception($"Database migration failed: {result.Error.Message}", result.Error);
            }

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("✅ Database migration completed successfully!");
            Console.WriteLine($"   Executed {result.Scripts.Count()} script(s)");
            Console.ResetColor();

            return true;
        }
        catch (Exception ex)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("❌ Database migration error: " + ex.Message);
            Console.ResetColor();
            throw;
        }
    }

    /// <summary>
    /// Runs pre-migration column renames from Target* to Local* in conflict and sync log tables.
    /// </summary>
    private static void RunPreMigrationRenames(string connectionString)
    {
        // A missing table gives an empty column set from table_info, so each check simply skips;
        // any other error is only logged and migration still runs.
        try
        {
            using var connection = new SqliteConnection(connectionString);
            connection.Open();

            // Check if SyncConflicts table has TargetComputerName (needs rename)
            var columns = GetColumnNames(connection, "SyncConflicts");
            // Renaming only when the old name is present makes this step repeatable on every
            // startup.
            if (columns.Contains("TargetComputerName"))
            {
                // The three renames are not in one transaction; a failure midway leaves the table
                // partly renamed, and the later check then skips it because the first column no
                // longer carries the old name.
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflicts RENAME COLUMN TargetComputerName TO LocalComputerName");
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflicts RENAME COLUMN TargetValue TO LocalValue");
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflicts RENAME COLUMN TargetModifiedAtUnixUTC TO LocalModifiedAtUnixUTC");
                Console.WriteLine("✅ Pre-migration: renamed SyncConflicts.Target* → Local*");
            }

            // Check if SyncConflict table has TargetComputerName (needs rename)
            var conflictCols = GetColumnNames(connection, "SyncConflict");
            if (conflictCols.Contains("TargetComputerName"))
            {
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflict RENAME COLUMN TargetComputerName TO LocalComputerName");
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflict RENAME COLUMN TargetValue TO LocalValue");
                ExecuteNonQuery(connection, "ALTER TABLE SyncConflict RENAME COLUMN TargetModifiedAtUnixUTC TO LocalModifiedAtUnixUTC");
                Console.WriteLine("✅ Pre-migration: renamed SyncConflict.Target* → Local*");
            }

            // Check if SyncLogs table has TargetComputerName (needs rename)
            var syncLogCols = GetColumnNames(connection, "SyncLogs");
            if (syncLogCols.Contains("TargetComputerName"))
            {
                ExecuteNonQuery(connection, "ALTER TABLE SyncLogs RENAME COLUMN TargetComputerName TO LocalComputerName");
                Console.WriteLine("✅ Pre-migration: renamed SyncLogs.TargetComputerName → LocalComputerName");
            }

            // Check if SyncLog table has TargetComputerName (needs rename)
            var singleSyncLogCols = GetColumnNames(connection, "SyncLog");
            if (singleSyncLogCols.Contains("TargetComputerName"))
            {
                ExecuteNonQuery(connection, "ALTER TABLE SyncLog RENAME COLUMN TargetComputerName TO LocalComputerName");
                Console.WriteLine("✅ Pre-migration: renamed SyncLog.TargetComputerName → LocalComputerName");
            }
        }
        catch (Exception ex)
        {
            // Log but don't fail - this is a best-effort fix
            Console.WriteLine($"⚠️ Pre-migration rename check failed (non-fatal): {ex.Message}");
        }
    }

    private static HashSet<string> GetColumnNames(SqliteConnection connection, string tableName)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA table_info({tableName})";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(1)); // Column 1 is the name
        }
        return columns;
    }

    private static void ExecuteNonQuery(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Gets a list of scripts that have been executed on the database
    /// </summary>
    public static IEnumerable<string> GetExecutedScripts(string connectionString)
    {
        // No journal or transaction settings are needed just to read the executed-scripts table.
        var upgrader = DeployChanges.To
            .SqliteDatabase(connectionString)
            .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly())
            .Build();

        return upgrader.GetExecutedScripts();
    }

    /// <summary>
    /// Gets a list of pending scripts that will be executed
    /// </summary>
    public static IEnumerable<string> GetScriptsToExecute(string connectionString)
    {
        var upgrader = DeployChanges.To
            .SqliteDatabase(connectionString)
            .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly())
            .Build();

        return upgrader.GetScriptsToExecute().Select(s => s.Name);
    }

    /// <summary>
    /// Checks if any scripts are pending execution
    /// </summary>
    public static bool IsUpgradeRequired(string connectionString)
    {
        var upgrader = DeployChanges.To
            .SqliteDatabase(connectionString)
            .WithScriptsEmbeddedInAssembly(Assembly.GetExecutingAssembly())
            .Build();

        return upgrader.IsUpgradeRequired();
    }
}

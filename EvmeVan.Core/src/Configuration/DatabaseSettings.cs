using System;
using System.IO;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for database operations
/// </summary>
public class DatabaseSettings
{
    /// <summary>
    /// Path to the database file directory
    /// </summary>
    public string BasePath { get; set; } = "/app/data";

    /// <summary>
    /// Name of the database file
    /// </summary>
    public string FileName { get; set; } = "evmevan.db";
    
    /// <summary>
    /// Whether to enable WAL (Write-Ahead Logging) mode for SQLite
    /// WAL mode provides better concurrency and performance for read-heavy workloads
    /// </summary>
    public bool EnableWalMode { get; set; } = true;

    /// <summary>
    /// Cache size in pages (negative values indicate KB, positive indicates pages)
    /// </summary>
    public int CacheSize { get; set; } = -2000; // 2MB cache

    /// <summary>
    /// Page size for the database in bytes
    /// </summary>
    public int PageSize { get; set; } = 4096;

    /// <summary>
    /// Whether to enable automatic backup before schema changes
    /// </summary>
    public bool AutoBackup { get; set; } = true;

    /// <summary>
    /// Number of backup files to retain
    /// </summary>
    public int BackupRetentionCount { get; set; } = 5;

    /// <summary>
    /// Override connection string. If null, built from BasePath + FileName.
    /// </summary>
    public string? ConnectionString { get; set; }

    /// <summary>
    /// Gets the mapped full path using the configured BasePath and FileName
    /// </summary>
    public string GetDatabaseFullPath()
    {
        // If FileName is rooted, Path.Combine discards BasePath and returns FileName as it is.
        return Path.Combine(BasePath, FileName);
    }

    /// <summary>
    /// Gets the connection string — uses explicit override if set, otherwise builds from BasePath+FileName
    /// </summary>
    public string GetConnectionString()
    {
        // A non-blank override wins entirely; the cache size and path settings are then ignored.
        if (!string.IsNullOrWhiteSpace(ConnectionString))
            return ConnectionString;

        var dbPath = GetDatabaseFullPath();
        // Only the sign of CacheSize is used here: a negative value selects a shared cache, for
        // example -2000 gives "Data Source=/app/data/evmevan.db;Cache=Shared".
        return $"Data Source={dbPath};Cache={(CacheSize < 0 ? "Shared" : "Private")}";
    }

    /// <summary>
    /// Gets the backup file path with timestamp
    /// </summary>
    public string GetBackupPath(DateTime? timestamp = null)
    {
        // Defaults to UTC so backup names sort consistently across machines in different time
        // zones.
        var ts = timestamp ?? DateTime.UtcNow;
        // Second resolution only: two backups in the same second get the same name, for example
        // "evmevan_backup_20240101_120000.db".
        var fileName = $"{Path.GetFileNameWithoutExtension(FileName)}_backup_{ts:yyyyMMdd_HHmmss}.db";
        return Path.Combine(BasePath, "backups", fileName);
    }

    /// <summary>
    /// Ensures the database directory exists
    /// </summary>
    public void EnsureDirectoryExists()
    {
        // CreateDirectory also builds missing parents, so nested base paths are created in one
        // call.
        if (!Directory.Exists(BasePath))
        {
            Directory.CreateDirectory(BasePath);
            Console.WriteLine($"Created database directory: {BasePath}");
        }

        // The backups folder must exist because GetBackupPath places files there.
        var backupDir = Path.Combine(BasePath, "backups");
        if (!Directory.Exists(backupDir))
        {
            Directory.CreateDirectory(backupDir);
            Console.WriteLine($"Created backup directory: {backupDir}");
        }
    }

    /// <summary>
    /// Validates the database settings
    /// </summary>
    public void Validate()
    {
        // Unlike the other Validate methods, this one throws on the first failure, so only one
        // problem is reported per call.
        if (string.IsNullOrWhiteSpace(BasePath))
        {
            throw new InvalidOperationException("Database BasePath cannot be empty.");
        }

        if (string.IsNullOrWhiteSpace(FileName))
        {
            throw new InvalidOperationException("Database FileName cannot be empty.");
        }

        // The sign chooses between kilobytes and pages, so zero has no meaning and is rejected.
        if (CacheSize == 0)
        {
            throw new InvalidOperationException("Database CacheSize cannot be zero.");
        }

        // The allowed range is from 1 to 65536 inclusive; it is not checked for being a power of
        // two.
        if (PageSize <= 0 || PageSize > 65536)
        {
            throw new InvalidOperationException("Database PageSize must be between 1 and 65536.");
        }

        if (BackupRetentionCount < 0)
        {
            throw new InvalidOperationException("Database BackupRetentionCount cannot be negative.");
        }
    }
}

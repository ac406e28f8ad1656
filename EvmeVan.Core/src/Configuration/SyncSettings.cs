using System;
using System.Collections.Generic;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for offline synchronization with Hub (EvmeVan cloud server)
/// Simplified for EvmeVan's specific sync requirements
/// </summary>
public class SyncSettings
{
    /// <summary>
    /// Whether synchronization is enabled
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Sync interval in seconds (how often to sync with Hub)
    /// Recommended: 300 seconds (5 minutes) for production
    /// </summary>
    public int IntervalSeconds { get; set; } = 300;

    /// <summary>
    /// File synchronization network bandwidth limit in Megabits per second (Mbps)
    /// </summary>
    public int FileSyncThrottleMbps { get; set; } = 10;

    /// <summary>
    /// Sync on application startup (immediate sync when app starts)
    /// </summary>
    public bool SyncOnStartup { get; set; } = false;

    /// <summary>
    /// Specific event codes to sync (empty list = sync all events)
    /// </summary>
    public List<string> SyncEventCodes { get; set; } = new();

    /// <summary>
    /// Maximum number of records to sync per batch
    /// </summary>
    public int MaxBatchSize { get; set; } = 1000;

    /// <summary>
    /// Timeout for sync operations in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Number of retry attempts if sync fails
    /// </summary>
    public int RetryAttempts { get; set; } = 3;

    /// <summary>
    /// Default conflict resolution strategy
    /// Options: LastWriteWins, SourceWins (Hub), LocalWins, Manual
    /// </summary>
    public string DefaultConflictResolution { get; set; } = "LastWriteWins";

    /// <summary>
    /// Days to retain sync log entries
    /// </summary>
    public int LogRetentionDays { get; set; } = 90;

    /// <summary>
    /// Days to retain sync state records
    /// </summary>
    public int StateRetentionDays { get; set; } = 30;

    /// <summary>
    /// Whether to automatically resolve conflicts using default strategy
    /// </summary>
    public bool AutoResolveConflicts { get; set; } = true;

    /// <summary>
    /// Show sync status in UI
    /// </summary>
    public bool ShowSyncStatus { get; set; } = true;

    /// <summary>
    /// Notify on sync errors
    /// </summary>
    public bool NotifyOnSyncError { get; set; } = true;

    /// <summary>
    /// Validates the sync settings
    /// </summary>
    public bool Validate(out List<string> errors)
    {
        // Every rule is checked and all failures are collected; IntervalSeconds of 0 is allowed.
        errors = new List<string>();

        if (IntervalSeconds < 0)
            errors.Add("Sync interval cannot be negative");

        if (MaxBatchSize <= 0)
            errors.Add("Max batch size must be positive");

        if (TimeoutSeconds <= 0)
            errors.Add("Timeout must be positive");

        if (RetryAttempts < 0)
            errors.Add("Retry attempts cannot be negative");

        var validStrategies = new[] { "LastWriteWins", "SourceWins", "LocalWins", "Manual" };
        // This comparison is exact and case-sensitive, unlike the other Validate methods, so
        // "lastwritewins" is rejected.
        if (!Array.Exists(validStrategies, s => s == DefaultConflictResolution))
            errors.Add($"Invalid conflict resolution strategy: {DefaultConflictResolution}");

        return errors.Count == 0;
    }
}

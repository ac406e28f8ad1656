/*
 * Describes a server's assignment to an event: its role, permission flags, sync state and audit
 * timestamps, plus optional server and event details. Computed properties turn these into display
 * strings. The color properties map known SyncStatus and Role strings to UI color names, and any
 * other value falls back to "default". The summaries are rebuilt on every read from the current
 * flags, sync status and clock.
 */
namespace EvmeVan.Core.DTOs;

public class ServerEventAssignmentDto
{
    public string Id { get; set; }
    public string ServerCode { get; set; }
    public string EventCode { get; set; }
    public string Role { get; set; } = "Primary"; // Primary, Backup, ReadOnly, PreviewOnly
    public bool IsActive { get; set; } = true;
    public bool CanCreateEntities { get; set; } = true;
    public bool CanSyncEntities { get; set; } = true;
    public bool CanDeleteEntities { get; set; }
    public DateTimeOffset AssignedAt { get; set; }
    public string AssignedBy { get; set; }
    public DateTimeOffset? UnassignedAt { get; set; }
    public string UnassignedBy { get; set; }
    public DateTimeOffset? LastSyncDateTime { get; set; }
    public string LastSyncDirection { get; set; }
    public string SyncStatus { get; set; } // Pending, InProgress, Success, Failed
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string Notes { get; set; }

    public string? ServerName { get; set; }
    public string? ServerType { get; set; }
    public string? EventTitle { get; set; }
    public bool? IsServerOnline { get; set; }

    // Computed properties
    public string SyncStatusColor => SyncStatus switch
    {
        "Success" => "success",
        "Failed" => "error",
        "InProgress" => "info",
        "Pending" => "warning",
        _ => "default"
    };

    /// <summary>
    /// PreviewOnly and any unrecognised or null role both map to "default".
    /// </summary>
    public string RoleColor => Role switch
    {
        "Primary" => "primary",
        "Backup" => "secondary",
        "ReadOnly" => "info",
        "PreviewOnly" => "default",
        _ => "default"
    };

    /// <summary>
    /// Enabled permissions are listed in Sync, Create, Delete order; with the defaults (sync and
    /// create on, delete off) this yields "Sync, Create".
    /// </summary>
    public string PermissionSummary
    {
        get
        {
            var permissions = new List<string>();
            if (CanSyncEntities)
                permissions.Add("Sync");
            if (CanCreateEntities)
                permissions.Add("Create");
            if (CanDeleteEntities)
                permissions.Add("Delete");

            return permissions.Count > 0 ? string.Join(", ", permissions) : "None";
        }
    }

    /// <summary>
    /// Checks run in priority order: an inactive assignment reports Inactive even while a sync is
    /// running, and an in-progress or failed sync outranks the last sync time.
    /// </summary>
    public string StatusSummary
    {
        get
        {
            if (!IsActive)
                return "Inactive";
            if (SyncStatus == "InProgress")
                return "Syncing...";
            if (SyncStatus == "Failed")
                return "Sync Failed";
            if (LastSyncDateTime.HasValue)
            {
                // Measured against the current UTC clock on each read, so the text ages without
                // the object changing; a future LastSyncDateTime gives a negative span and reports
                // Recently Synced.
                var timeSince = DateTimeOffset.UtcNow - LastSyncDateTime.Value;
                if (timeSince.TotalMinutes < 5)
                    return "Recently Synced";
                if (timeSince.TotalHours < 1)
                    return $"Synced {(int)timeSince.TotalMinutes}m ago";
                if (timeSince.TotalDays < 1)
                    return $"Synced {(int)timeSince.TotalHours}h ago";
                // Each band truncates: 90 minutes shows "Synced 1h ago" and 36 hours shows "Synced
                // 1d ago".
                return $"Synced {(int)timeSince.TotalDays}d ago";
            }

            // Reached only when the assignment is active, not syncing or failed, and has no
            // recorded sync time.
            return "Never Synced";
        }
    }
}

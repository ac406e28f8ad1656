namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'ServerEventAssignment' table.
///
/// Defines which event(s) each server can support, and with what role/permissions.
/// Solves the problem: "just because a server is installed doesn't mean it's
/// supporting all events".
///
/// Use cases:
/// - Primary server supports all events (also supports all replication)
/// - Regional server supports specific events only
/// - Backup server mirrors primary for failover
/// - Testing server supports test events only
/// </summary>
public class ServerEventAssignment {
    /// <summary>
    /// Defaults let a new object be a fully enabled Primary assignment; CanDeleteEntities alone
    /// defaults to false.
    /// </summary>
    public string Id { get; set; } = null!;

    /// <summary>Server ComputerName (from Device table) that can support this event.</summary>
    public string ServerCode { get; set; } = null!;

    /// <summary>Event code (from Event table) being supported.</summary>
    public string EventCode { get; set; } = null!;

    /// <summary>
    /// Role of this server for this event.
    /// Examples:
    /// - "Primary": Main server for this event (authoritative source)
    /// - "Regional": Regional server for geographic/network locality
    /// - "Backup": Backup/failover server for this event
    /// - "Testing": Testing/development only
    /// </summary>
    public string Role { get; set; } = "Primary";

    /// <summary>
    /// Is this assignment still active?
    /// Set to false to remove this server from event capability.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Can this server create new entities (Presentations/Activities) for this event?
    /// </summary>
    public bool CanCreateEntities { get; set; } = true;

    /// <summary>
    /// Can this server sync entities to other servers?
    /// </summary>
    public bool CanSyncEntities { get; set; } = true;

    /// <summary>
    /// Can this server delete entities from the database?
    /// </summary>
    public bool CanDeleteEntities { get; set; }

    /// <summary>
    /// Timestamp when this assignment was created (ISO 8601 UTC).
    /// </summary>
    public string AssignedAt { get; set; } = null!;

    /// <summary>
    /// Who/what assigned this server to the event (ApplicationUser.Name).
    /// </summary>
    public string? AssignedBy { get; set; }

    /// <summary>
    /// Timestamp when this server was unassigned from the event (NULL if still active).
    /// </summary>
    public string? UnassignedAt { get; set; }

    /// <summary>
    /// Who/what unassigned this server (ApplicationUser.Name).
    /// </summary>
    public string? UnassignedBy { get; set; }

    /// <summary>
    /// Last sync timestamp for this event-server pair.
    /// </summary>
    public string? LastSyncDateTime { get; set; }

    /// <summary>
    /// Last sync direction: "Push" or "Pull"
    /// </summary>
    public string? LastSyncDirection { get; set; }

    /// <summary>
    /// Last sync status: "Success", "Failed", "Conflict", etc.
    /// </summary>
    public string? SyncStatus { get; set; }

    /// <summary>Unix UTC seconds when this record was created.</summary>
    public long CreatedAtUnixUTC { get; set; }

    /// <summary>ISO 8601 UTC string when this record was created.</summary>
    public string CreatedAt { get; set; } = null!;

    /// <summary>Unix UTC seconds when this record was last modified.</summary>
    public long ModifiedAtUnixUTC { get; set; }

    /// <summary>ISO 8601 UTC string when this record was last modified.</summary>
    public string ModifiedAt { get; set; } = null!;

    /// <summary>Notes about why this server is assigned to this event</summary>
    public string? Notes { get; set; }
}

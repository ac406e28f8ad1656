namespace EvmeVan.Data.Entities;

/// <summary>
/// Audit record written each time a presentation or activity is permanently
/// destroyed via the api.purge command.
/// Maps to the 'PurgeAudit' table.
/// </summary>
public class PurgeAudit {
    /// <summary>
    /// Id, PurgedAtUnixUTC and PurgedAt are set when the object is built, not when the purge ends;
    /// build the record at purge time or reset these.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>Entity type purged: "presentation" or "activity".</summary>
    public string EntityType { get; set; } = null!;

    /// <summary>JSON array of event code strings covered by this purge.</summary>
    public string EventCodes { get; set; } = null!;

    /// <summary>JSON array of entity ID strings purged.</summary>
    public string EntityIds { get; set; } = "[]";

    /// <summary>Total number of rows destroyed (all tables combined).</summary>
    public int TotalRowsDestroyed { get; set; }

    /// <summary>JSON object: table name → rows affected.</summary>
    public string BlastRadiusJson { get; set; } = null!;

    /// <summary>The exact confirmation text the caller provided.</summary>
    public string ConfirmationText { get; set; } = null!;

    /// <summary>ApiUser Name of the caller who initiated the purge.</summary>
    public string? RequestedBy { get; set; }

    /// <summary>ApiUser ComputerName of the server node that processed the purge.</summary>
    public string? ServerCode { get; set; }

    /// <summary>Backup file path, if a backup was taken before deletion.</summary>
    public string? BackupPath { get; set; }

    /// <summary>Unix UTC timestamp when the purge was executed.</summary>
    public long PurgedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>ISO 8601 UTC timestamp of the purge.</summary>
    public string PurgedAt { get; set; } = DateTimeOffset.UtcNow.ToString("o");
}

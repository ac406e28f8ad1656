/*
 * Defines the messages exchanged between computers during sync: pulling and pushing entity
 * changes, status queries, conflict resolution, manual triggers and event subscriptions. A pull
 * asks for at most MaxChanges changes, optionally filtered by entity type and event code, and its
 * response reports how many changes were available so the caller can keep pulling. A push sends a
 * batch of the same EntityChangeDto records and gets back applied and failed counts plus any
 * conflicts found. All of these types are property bags, and HasMoreChanges is the only computed
 * value.
 */
namespace EvmeVan.Core.DTOs;

// ============================================================================
// SYNC PULL - Download changes from another computer
// ============================================================================

public class SyncPullRequest
{
    public string? RequestingComputerName { get; set; }
    /// <summary>
    /// Nullable, so a pull can be sent without any previous sync point.
    /// </summary>
    public long? LastSyncTimestamp { get; set; }
    public List<string>? EntityTypes { get; set; } // Filter by entity type
    public List<string>? EventCodes { get; set; } // Filter by event
    /// <summary>
    /// Defaults to 1000 when the caller leaves it unset.
    /// </summary>
    public int MaxChanges { get; set; } = 1000;
}

public class SyncPullResponse
{
    public string SourceComputerName { get; set; }
    /// <summary>
    /// Stamped with the current UTC time in whole Unix seconds when the response object is
    /// constructed, unless it is overwritten later.
    /// </summary>
    public long Timestamp { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public List<EntityChangeDto> Changes { get; set; } = new();
    public int TotalChangesAvailable { get; set; }
    /// <summary>
    /// Compares the reported total with the changes actually included: 2500 available with 1000
    /// returned gives true, so another pull is needed, while equal counts give false.
    /// </summary>
    public bool HasMoreChanges => TotalChangesAvailable > Changes.Count;
}

// ============================================================================
// SYNC PUSH - Send changes to another computer
// ============================================================================

public class SyncPushRequest
{
    public string? SourceComputerName { get; set; }
    public string? BatchId { get; set; }
    /// <summary>
    /// A request built without changes carries an empty list rather than null.
    /// </summary>
    public List<EntityChangeDto> Changes { get; set; } = new();
}

public class SyncPushResponse
{
    public bool Success { get; set; }
    public int ChangesApplied { get; set; }
    public int ChangesFailed { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// Starts empty, so a response with no conflicts still has a list to enumerate.
    /// </summary>
    public List<ConflictDto> Conflicts { get; set; } = new();
}

// ============================================================================
// SHARED DTOs
// ============================================================================

public class EntityChangeDto
{
    public string? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string? Operation { get; set; } // Insert, Update, Delete
    public string? EntityData { get; set; } // JSON serialized entity
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedByComputerName { get; set; }
    public string? Hash { get; set; } // SHA-256 of entity data
    public string? EventCode { get; set; }
}

public class ConflictDto
{
    public string? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string? ConflictingField { get; set; }
    public string? SourceValue { get; set; } // Value from request
    public string? LocalValue { get; set; } // Value from this computer
    /// <summary>
    /// Each side's modification time is kept alongside its value, so the two versions can be
    /// compared when the conflict is resolved.
    /// </summary>
    public long SourceModifiedAt { get; set; }
    public long LocalModifiedAt { get; set; }
    public string? SourceComputerName { get; set; }
    public string? LocalComputerName { get; set; }
}

// ============================================================================
// SYNC STATUS
// ============================================================================

public class SyncStatusRequest
{
    public string? RequestingComputerName { get; set; }
}

public class SyncStatusResponse
{
    public string? ComputerName { get; set; }
    public bool IsSyncRunning { get; set; }
    public long? LastSyncTime { get; set; }
    public int PendingChanges { get; set; }
    public int UnresolvedConflicts { get; set; }
    public int FailedSyncs { get; set; }
    /// <summary>
    /// Values are typed as object, so each entry can hold any kind of data and its shape is set by
    /// whatever code fills it.
    /// </summary>
    public Dictionary<string, object> Statistics { get; set; } = new();
}

// ============================================================================
// CONFLICT RESOLUTION
// ============================================================================

public class ResolveConflictRequest
{
    public string? ConflictId { get; set; }
    public string? ResolutionStrategy { get; set; } // UseSource, UseLocal, Merge, Manual
    public string? CustomValue { get; set; }
    public string? ResolvedBy { get; set; }
}

public class ResolveConflictResponse
{
    public bool Success { get; set; }
    public string? ResolvedValue { get; set; }
    public string? WinnerSide { get; set; } // "source" | "local"
    public string? ErrorMessage { get; set; }
}

// ============================================================================
// TRIGGER SYNC (force sync with configured peers)
// ============================================================================

public class TriggerSyncRequest
{
    public string? TriggeredBy { get; set; }
}

public class TriggerSyncResponse
{
    public bool Success { get; set; }
    public string? BatchId { get; set; }
    public string? ErrorMessage { get; set; }
}

// ============================================================================
// SUBSCRIPTION MANAGEMENT
// ============================================================================

public class SubscribeRequest
{
    public string? ServerCode { get; set; }
    public string? EventCode { get; set; }
    /// <summary>
    /// Role is a free string here; the assignment DTO lists Primary, Backup, ReadOnly and
    /// PreviewOnly as its role values.
    /// </summary>
    public string? Role { get; set; }
}

public class UnsubscribeRequest
{
    public string? ServerCode { get; set; }
    public string? EventCode { get; set; }
}

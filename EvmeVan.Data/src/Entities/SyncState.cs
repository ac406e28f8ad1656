using System;

namespace EvmeVan.Data.Entities
{
    /// <summary>
    /// Unified sync queue for all syncable entities across the system.
    /// Single source of truth for what needs syncing and what has been synced.
    /// </summary>
    public class SyncState
    {
        // ===== Core Identity =====

        /// <summary>
        /// Unique identifier for this sync queue entry.
        /// Not the same as EntityId - this is the queue entry ID.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// ID of the entity being synced.
        /// References Media.Id, ItemParticipant.Id, etc.
        /// </summary>
        public string EntityId { get; set; }

        /// <summary>
        /// Type of entity being synced.
        /// Examples: "Media", "ItemParticipant", "Item", "User", "Organization"
        /// Used for grouping and filtering sync tasks.
        /// </summary>
        public string EntityType { get; set; }

        /// <summary>
        /// Name of the computer this entry originated from.
        /// </summary>
        public string SourceComputerName { get; set; }

        // ===== Status Tracking =====

        /// <summary>
        /// Current sync status of this entity.
        /// Values: "Pending", "Syncing", "Synced", "Failed", "Conflict"
        /// Pending = not yet synced, Synced = successfully synced
        /// </summary>
        public string SyncStatus { get; set; } = "Pending";

        /// <summary>
        /// Flag indicating if entity has been modified since last sync.
        /// True = entity changed, needs sync. False = in sync with server.
        /// </summary>
        public bool NeedsSync { get; set; } = true;

        /// <summary>
        /// Flag indicating if a sync operation is currently in progress.
        /// Prevents concurrent syncs of the same entity.
        /// Reset to false when sync completes or fails.
        /// </summary>
        public bool IsSyncing { get; set; } = false;

        /// <summary>
        /// Hash of the entity state at last successful sync.
        /// Compare with current hash to detect changes.
        /// Prevents unnecessary re-syncs if content unchanged.
        /// </summary>
        public string LastSyncedHash { get; set; }

        // ===== Timestamps (UTC Unix for efficiency) =====

        /// <summary>
        /// Timestamp when this entity was last locally modified.
        /// UTC Unix timestamp. Records when user last changed the entity.
        /// </summary>
        public long LastKnownModifiedAt { get; set; }

        /// <summary>
        /// Timestamp of last successful sync (UTC Unix).
        /// Null if never synced. Used to calculate sync interval.
        /// </summary>
        public long? LastSyncedAtUnixUTC { get; set; }

        /// <summary>
        /// Convenience property: Get LastSyncedAt as DateTime (UTC).
        /// </summary>
        public DateTime? LastSyncedAt
        {
            // The stored value is whole seconds, so reading back drops any sub-second part of the
            // time that was set.
            get => LastSyncedAtUnixUTC.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(LastSyncedAtUnixUTC.Value).UtcDateTime
                : null;
            // new DateTimeOffset on a DateTime with Kind Unspecified treats it as local time, so
            // pass UTC values to get the intended seconds.
            set => LastSyncedAtUnixUTC = value.HasValue
                ? new DateTimeOffset(value.Value).ToUnixTimeSeconds()
                : null;
        }

        /// <summary>
        /// Number of times this entity has been synced.
        /// Incremented on each successful sync.
        /// </summary>
        public int SyncCount { get; set; } = 0;

        /// <summary>
        /// Number of sync failures for this entity.
        /// Used for retry logic - sync stops after too many failures.
        /// Reset by Reset().
        /// </summary>
        public int FailureCount { get; set; } = 0;

        /// <summary>
        /// Error message from last sync attempt if it failed.
        /// Cleared on successful sync.
        /// Useful for debugging and user notifications.
        /// </summary>
        public string LastError { get; set; }

        /// <summary>
        /// Timestamp of last sync error (UTC Unix).
        /// Null if never had an error.
        /// </summary>
        public long? LastErrorAtUnixUTC { get; set; }

        /// <summary>
        /// Convenience property: Get LastErrorAt as DateTime (UTC).
        /// </summary>
        public DateTime? LastErrorAt
        {
            // Same whole-second rounding as LastSyncedAt; a value set here reads back truncated to
            // the second.
            get => LastErrorAtUnixUTC.HasValue
                ? DateTimeOffset.FromUnixTimeSeconds(LastErrorAtUnixUTC.Value).UtcDateTime
                : null;
            // An Unspecified or Local DateTime is converted using the machine offset; only a Utc
            // Kind value is stored unchanged.
            set => LastErrorAtUnixUTC = value.HasValue
                ? new DateTimeOffset(value.Value).ToUnixTimeSeconds()
                : null;
        }

        // ===== Queue Management =====

        /// <summary>
        /// Priority level for sync operation.
        /// Default: 5 (normal)
        /// </summary>
        public int Priority { get; set; } = 5;

        /// <summary>
        /// Maximum number of times to retry syncing.
        /// Used to prevent infinite retry loops on broken entities.
        /// Default: 3 retries
        /// After max retries reached, marked as "Failed_Permanent".
        /// </summary>
        public int RetryCount { get; set; } = 3;

        // ===== Audit Timestamps (UTC Unix) =====

        /// <summary>
        /// Timestamp when this sync entry was created (UTC Unix).
        /// Records when entity was first queued for sync.
        /// </summary>
        public long CreatedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Timestamp of last modification to this sync state (UTC Unix).
        /// Updated whenever SyncStatus, NeedsSync, or other fields change.
        /// </summary>
        public long UpdatedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>
        /// Convenience property: Get CreatedAt as DateTime (UTC).
        /// </summary>
        public DateTime CreatedAt
        {
            // Always returns Kind Utc, regardless of the Kind that was originally set.
            get => DateTimeOffset.FromUnixTimeSeconds(CreatedAtUnixUTC).UtcDateTime;
            // A Local or Unspecified value is shifted by the local offset before being stored as
            // seconds.
            set => CreatedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Convenience property: Get UpdatedAt as DateTime (UTC).
        /// </summary>
        public DateTime UpdatedAt
        {
            // Always returns Kind Utc, regardless of the Kind that was originally set.
            get => DateTimeOffset.FromUnixTimeSeconds(UpdatedAtUnixUTC).UtcDateTime;
            // A Local or Unspecified value is shifted by the local offset before being stored as
            // seconds.
            set => UpdatedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds();
        }

        /// <summary>
        /// Optional metadata for debugging/auditing.
        /// Can store entity-specific information like filename, operation type, etc.
        /// </summary>
        public string Metadata { get; set; }

        // ===== Convenience Methods =====

        /// <summary>
        /// Mark entity for sync (not currently syncing).
        /// </summary>
        public void MarkForSync()
        {
            // IsSyncing is left as it is, so an entry marked while a sync is running keeps
            // IsSyncing true until that sync ends.
            NeedsSync = true;
            SyncStatus = "Pending";
            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Mark entity as currently syncing.
        /// </summary>
        public void MarkSyncing()
        {
            // NeedsSync stays true while syncing, so a failure leaves the entry queued unless the
            // retry limit is reached.
            IsSyncing = true;
            SyncStatus = "Syncing";
            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Mark entity as successfully synced.
        /// </summary>
        public void MarkSynced(string hash = null)
        {
            // Both flags are cleared together so the entry leaves the queue and is no longer seen
            // as in progress.
            NeedsSync = false;
            IsSyncing = false;
            SyncStatus = "Synced";
            SyncCount++;
            LastSyncedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The error fields are cleared on success, but FailureCount is kept; only Reset sets
            // it back to zero.
            LastError = null;
            LastErrorAtUnixUTC = null;

            // A null or blank hash keeps the previous LastSyncedHash instead of erasing it.
            if (!string.IsNullOrWhiteSpace(hash))
            {
                LastSyncedHash = hash;
            }

            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Mark entity as failed with error message.
        /// </summary>
        public void MarkFailed(string error)
        {
            // NeedsSync stays true here, so a failed entry is still picked up again until the
            // retry limit is reached.
            IsSyncing = false;
            SyncStatus = "Failed";
            FailureCount++;
            LastError = error;
            LastErrorAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // If max retries exceeded, mark as permanently failed
            if (FailureCount >= RetryCount)
            {
                // With the default RetryCount of 3, the third failure sets Failed_Permanent and
                // takes the entry off the queue; a RetryCount of 0 or less makes the first failure
                // permanent.
                NeedsSync = false;
                SyncStatus = "Failed_Permanent";
            }
        }

        /// <summary>
        /// Mark entity as conflict (both local and remote changed).
        /// </summary>
        public void MarkConflict(string error)
        {
            // FailureCount is not changed, so conflicts never count toward the retry limit and
            // never become Failed_Permanent.
            IsSyncing = false;
            SyncStatus = "Conflict";
            LastError = error;
            LastErrorAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        /// <summary>
        /// Reset error state to allow retry.
        /// </summary>
        public void Reset()
        {
            // This is the only method that sets FailureCount back to zero, which makes a
            // Failed_Permanent entry eligible for retry again.
            IsSyncing = false;
            NeedsSync = true;
            SyncStatus = "Pending";
            FailureCount = 0;
            LastError = null;
            LastErrorAtUnixUTC = null;
            UpdatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}

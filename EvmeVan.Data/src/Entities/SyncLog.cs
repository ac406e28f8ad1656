/*
 * Records one sync run between servers. A new instance starts with a fresh GUID Id, Status
 * "Started" and the start time set to the current Unix second. During the run, IncrementProcessed
 * and IncrementConflict update the counters. Then one of MarkCompleted, MarkFailed or
 * MarkCancelled sets the final status, completion time and DurationMs, and GetSummary renders the
 * run as one line. StartedAt and CompletedAt are DateTime views over the Unix-second fields, so
 * only whole seconds are kept.
 */
using System;

namespace EvmeVan.Data.Entities {
  /// <summary>
  /// Tracks synchronization operations between servers for audit and debugging.
  /// </summary>
  public class SyncLog {
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string? BatchId { get; set; }
    public string? EntityId { get; set; }
    public string? EntityType { get; set; }
    public string? Operation { get; set; } // "Push", "Pull", "Bidirectional"
    public string? SourceComputerName { get; set; }
    public string? LocalComputerName { get; set; }
    public string? Direction { get; set; } // "Sent", "Received", "Sent+Received"
    public string Status { get; set; } = "Started"; // "Started", "Completed", "Failed", "Cancelled", "Partial"

    // Timing
    public DateTime StartedAt { get => DateTimeOffset.FromUnixTimeSeconds(StartedAtUnixUTC).UtcDateTime; set => StartedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds(); }
    /// <summary>
    /// Initialised at construction, so the recorded start is when the object was created unless it
    /// is overwritten directly or through StartedAt.
    /// </summary>
    public long StartedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long? CompletedAtUnixUTC { get; set; }
    /// <summary>
    /// Setting null clears CompletedAtUnixUTC. A DateTime with Local or Unspecified kind is
    /// converted using the machine's local offset, so pass UTC values to get the intended Unix
    /// seconds.
    /// </summary>
    public DateTime? CompletedAt { get => CompletedAtUnixUTC.HasValue ? DateTimeOffset.FromUnixTimeSeconds(CompletedAtUnixUTC.Value).UtcDateTime : null; set => CompletedAtUnixUTC = value.HasValue ? new DateTimeOffset(value.Value).ToUnixTimeSeconds() : (long?)null; }
    /// <summary>
    /// Computed from whole seconds times 1000, so it is always a multiple of 1000; for example, a
    /// start of 100 and a completion of 103 give 3000.
    /// </summary>
    public long? DurationMs { get; set; }

    // Results
    public int EntitiesProcessed { get; set; }
    public int EntitiesSucceeded { get; set; }
    public int EntitiesFailed { get; set; }
    public int ConflictsDetected { get; set; }
    public int ConflictsResolved { get; set; }

    // Error tracking
    public string? ErrorMessage { get; set; }
    public string? ErrorStackTrace { get; set; }

    // Metadata
    public string? Details { get; set; }
    public string? ProtocolVersion { get; set; }
    public long? NetworkLatencyMs { get; set; }
    public long? BytesTransferred { get; set; }
    public string? TriggeredBy { get; set; } // "Schedule", "Manual", "PeerTriggered"
    public bool IsAutomatic { get; set; } = true;

    /// <summary>
    /// Marks sync as completed with success metrics.
    /// </summary>
    public void MarkCompleted() {
      // Overwrites any earlier completion, so calling this after MarkFailed or MarkCancelled
      // replaces that status and time.
      Status = "Completed";
      CompletedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      if (CompletedAtUnixUTC.HasValue)
        DurationMs = (CompletedAtUnixUTC.Value - StartedAtUnixUTC) * 1000;
    }

    /// <summary>
    /// Marks sync as failed with error details.
    /// </summary>
    public void MarkFailed(string errorMessage, string? stackTrace = null) {
      // Records the error text and optional stack trace, then applies the same completion timing
      // as MarkCompleted.
      Status = "Failed";
      ErrorMessage = errorMessage;
      ErrorStackTrace = stackTrace;
      CompletedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      if (CompletedAtUnixUTC.HasValue)
        DurationMs = (CompletedAtUnixUTC.Value - StartedAtUnixUTC) * 1000;
    }

    /// <summary>
    /// Marks sync as cancelled (e.g., server shutdown during sync).
    /// </summary>
    public void MarkCancelled() {
      // Uses the same completion timing as the other Mark methods; only the status differs.
      Status = "Cancelled";
      CompletedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      if (CompletedAtUnixUTC.HasValue)
        DurationMs = (CompletedAtUnixUTC.Value - StartedAtUnixUTC) * 1000;
    }

    /// <summary>
    /// Increments processed entity count.
    /// </summary>
    public void IncrementProcessed(bool succeeded) {
      // Each call increments EntitiesProcessed and exactly one of the two outcome counters, so if
      // only this method updates them, processed equals succeeded plus failed.
      EntitiesProcessed++;
      if (succeeded)
        EntitiesSucceeded++;
      else
        EntitiesFailed++;
    }

    /// <summary>
    /// Records a detected conflict.
    /// </summary>
    public void IncrementConflict(bool resolved) {
      // Through this method, ConflictsResolved can never exceed ConflictsDetected.
      ConflictsDetected++;
      if (resolved)
        ConflictsResolved++;
    }

    /// <summary>
    /// Returns a human-readable summary of sync operation.
    /// </summary>
    public string GetSummary() {
      // A null Operation or SourceComputerName interpolates as empty text, so these two parts are
      // always present even when blank.
      var parts = new System.Collections.Generic.List<string> {
        $"{Operation} sync",
        $"from {SourceComputerName}"
      };

      // The destination is added only when LocalComputerName has non-whitespace text.
      if (!string.IsNullOrWhiteSpace(LocalComputerName))
        parts.Add($"to {LocalComputerName}");

      parts.Add($"- {Status}");

      // Each count appears only when above zero; for example, a completed run with 5 processed, 4
      // succeeded, 1 failed and 3000 ms gives "Push sync from A to B - Completed - 5 entities - 4
      // succeeded - 1 failed - 3000ms". ConflictsResolved is never shown.
      if (EntitiesProcessed > 0)
        parts.Add($"- {EntitiesProcessed} entities");
      if (EntitiesSucceeded > 0)
        parts.Add($"- {EntitiesSucceeded} succeeded");
      if (EntitiesFailed > 0)
        parts.Add($"- {EntitiesFailed} failed");
      if (ConflictsDetected > 0)
        parts.Add($"- {ConflictsDetected} conflicts");
      // DurationMs is set only by the Mark methods or by direct assignment, so an unfinished run
      // normally shows no duration.
      if (DurationMs.HasValue)
        parts.Add($"- {DurationMs}ms");

      return string.Join(" ", parts);
    }
  }
}

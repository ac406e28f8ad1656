using System;

namespace EvmeVan.Data.Entities {
  /// <summary>
  /// Tracks sync conflicts detected during data synchronization between servers.
  /// Persists conflicts for resolution, audit, and analysis.
  /// </summary>
  public class SyncConflict {
    /// <summary>
    /// EntityId, EntityType and both computer names are non-nullable strings with no initialiser,
    /// so they hold null until set.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string EntityId { get; set; }
    public string EntityType { get; set; }
    public string? ConflictingField { get; set; }

    // Server information
    public string SourceComputerName { get; set; }
    public string LocalComputerName { get; set; }

    // Conflict details
    public string? SourceValue { get; set; }
    public string? LocalValue { get; set; }
    public long SourceModifiedAtUnixUTC { get; set; }
    public long LocalModifiedAtUnixUTC { get; set; }
    /// <summary>
    /// Setter goes through DateTimeOffset(value), which treats a Local or Unspecified DateTime as
    /// local time; pass UTC kinds to store the intended second. Sub-second precision is dropped.
    /// </summary>
    public DateTime SourceModifiedAt { get => DateTimeOffset.FromUnixTimeSeconds(SourceModifiedAtUnixUTC).UtcDateTime; set => SourceModifiedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds(); }
    public DateTime LocalModifiedAt { get => DateTimeOffset.FromUnixTimeSeconds(LocalModifiedAtUnixUTC).UtcDateTime; set => LocalModifiedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds(); }

    // Resolution
    public string ResolutionStrategy { get; set; } = "LastWriteWins"; // "LastWriteWins", "SourceWins", "LocalWins", "Manual"
    public bool IsResolved { get; set; }
    public string? ResolvedValue { get; set; }
    public string? WinnerSide { get; set; } // "Source", "Local", "Custom"
    public string Status { get; set; } = "Detected"; // "Detected", "Resolving", "Resolved", "Failed"

    // Tracking
    public DateTime DetectedAt { get => DateTimeOffset.FromUnixTimeSeconds(DetectedAtUnixUTC).UtcDateTime; set => DetectedAtUnixUTC = new DateTimeOffset(value).ToUnixTimeSeconds(); }
    /// <summary>
    /// Defaults to construction time in whole Unix seconds.
    /// </summary>
    public long DetectedAtUnixUTC { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public long? ResolvedAtUnixUTC { get; set; }
    public DateTime? ResolvedAt { get => ResolvedAtUnixUTC.HasValue ? DateTimeOffset.FromUnixTimeSeconds(ResolvedAtUnixUTC.Value).UtcDateTime : null; set => ResolvedAtUnixUTC = value.HasValue ? new DateTimeOffset(value.Value).ToUnixTimeSeconds() : (long?)null; }
    public string? ResolvedBy { get; set; } // "System", "Admin", etc.
    public int ResolutionAttempts { get; set; }

    // Error info
    public string? ErrorMessage { get; set; }
    public string? SyncBatchId { get; set; }

    // Metadata
    public string? Notes { get; set; }
    /// <summary>
    /// Lower number means higher priority, range 1 to 10.
    /// </summary>
    public int Priority { get; set; } = 5; // 1-10, 1 = highest
    public string? Severity { get; set; } // "Info", "Warning", "Error", "Critical"
    
    // Serialized metadata as JSON for flexible storage
    public string? Metadata { get; set; } // JSON string with additional data

    /// <summary>
    /// Resolves conflict using Last-Write-Wins strategy (default).
    /// The side with most recent modification timestamp wins.
    /// </summary>
    public void ResolveLastWriteWins() {
      ResolutionStrategy = "LastWriteWins";
      Status = "Resolving";
      // Every resolve and fail call bumps the count, so CanAutoResolve stops after three tries of
      // any mix.
      ResolutionAttempts++;

      // On equal timestamps, prefer local (safer)
      if (SourceModifiedAtUnixUTC > LocalModifiedAtUnixUTC) {
        ResolvedValue = SourceValue;
        WinnerSide = "Source";
      } else {
        ResolvedValue = LocalValue;
        WinnerSide = "Local";
      }

      MarkResolved("System");
    }

    /// <summary>
    /// Resolves conflict by always picking source server's version.
    /// Used when remote is considered authoritative.
    /// </summary>
    public void ResolveSourceWins() {
      ResolutionStrategy = "SourceWins";
      Status = "Resolving";
      ResolutionAttempts++;
      // Takes SourceValue even when it is null.
      ResolvedValue = SourceValue;
      WinnerSide = "Source";
      MarkResolved("System");
    }

    /// <summary>
    /// Resolves conflict by always keeping local version.
    /// Used when local is considered authoritative.
    /// </summary>
    public void ResolveLocalWins() {
      ResolutionStrategy = "LocalWins";
      Status = "Resolving";
      ResolutionAttempts++;
      ResolvedValue = LocalValue;
      WinnerSide = "Local";
      MarkResolved("System");
    }

    /// <summary>
    /// Manual resolution where admin chooses custom value.
    /// </summary>
    public void ResolveManual(string customValue, string resolvedBy) {
      ResolutionStrategy = "Manual";
      Status = "Resolving";
      ResolutionAttempts++;
      ResolvedValue = customValue;
      WinnerSide = "Custom";
      // Only this path records a caller other than "System" in ResolvedBy.
      MarkResolved(resolvedBy);
    }

    /// <summary>
    /// Marks conflict as resolved with audit trail.
    /// </summary>
    private void MarkResolved(string resolvedBy) {
      IsResolved = true;
      // Clears any earlier error so a resolved conflict shows no failure left over from a retry.
      Status = "Resolved";
      ResolvedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
      ResolvedBy = resolvedBy;
      ErrorMessage = null;
    }

    /// <summary>
    /// Marks resolution as failed (retry later).
    /// </summary>
    public void MarkFailed(string errorMessage) {
      // IsResolved and ResolvedValue are left as they are; Status alone shows the failure.
      Status = "Failed";
      ErrorMessage = errorMessage;
      ResolutionAttempts++;
    }

    /// <summary>
    /// Returns a human-readable description of the conflict.
    /// </summary>
    public string GetDescription() {
      var parts = new System.Collections.Generic.List<string> {
        $"Conflict on {EntityType}",
        $"ID: {EntityId?.Substring(0, Math.Min(8, EntityId?.Length ?? 0))}"
      };

      if (!string.IsNullOrWhiteSpace(ConflictingField))
        parts.Add($"Field: {ConflictingField}");

      parts.Add($"between {SourceComputerName} and {LocalComputerName}");

      if (IsResolved)
        parts.Add($"- Resolved ({WinnerSide} wins)");
      else
        parts.Add($"- Pending");

      return string.Join(" ", parts);
    }

    /// <summary>
    /// Checks if conflict can be auto-resolved.
    /// </summary>
    public bool CanAutoResolve() {
      // Failed status or Manual strategy blocks auto resolution, as does reaching 3 attempts.
      return ResolutionAttempts < 3 && ResolutionStrategy != "Manual" && Status != "Failed";
    }
  }
}

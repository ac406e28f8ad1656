namespace EvmeVan.Data.Entities {
    /// <summary>
    /// Represents state of a room being presented in.
    /// Tracks which presentation is currently active and when the timer started.
    /// </summary>
    public class RoomState {
        /// <summary>
        /// Room computer name - foreign key to Device.ComputerName
        /// For BINARY(16), this may be the ComputerCode in hex format
        /// </summary>
        public string RoomCode { get; set; } = null!;
        
        /// <summary>Event code - foreign key to Event.EventCode</summary>
        public string? EventCode { get; set; }
        
        /// <summary>
        /// Current presentation/item ID being shown (Presentation or Activity)
        /// </summary>
        public string? CurrentPresentationId { get; set; }
        
        /// <summary>
        /// Current speaker ID if specified separately from presentation
        /// </summary>
        public string? CurrentSpeakerId { get; set; }
        
        /// <summary>
        /// When the session started (NULL if not started)
        /// </summary>
        public DateTime? SessionStartedUtc { get; set; }
        
        /// <summary>
        /// When the timer was last (re)started (for countdown display)
        /// </summary>
        public DateTime? TimerStartUtc { get; set; }
        
        /// <summary>
        /// Timer duration in seconds (e.g., 600 for 10 minutes)
        /// NULL means no timer
        /// </summary>
        public int? TimerDurationSeconds { get; set; }
        
        /// <summary>
        /// Record of when this state was last updated
        /// </summary>
        public DateTime LastUpdatedUtc { get; set; } = DateTime.UtcNow;
        
        /// <summary>
        /// The computer code of the server that made this change (for sync purposes)
        /// </summary>
        public string? UpdatedByServerCode { get; set; }

        /// <summary>
        /// Clear the current presentation (reset room to blank)
        /// </summary>
        public void ClearCurrent() {
            // Clears every per-presentation field and the timer together, so no countdown is left
            // running on a blank room.
            CurrentPresentationId = null;
            CurrentSpeakerId = null;
            SessionStartedUtc = null;
            TimerStartUtc = null;
            TimerDurationSeconds = null;
            LastUpdatedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Start or restart the timer with a given duration
        /// </summary>
        public void StartTimer(int durationSeconds) {
            // Overwrites any running timer, so a call is both start and restart.
            TimerStartUtc = DateTime.UtcNow;
            TimerDurationSeconds = durationSeconds;
            LastUpdatedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Stop the timer without clearing presentation
        /// </summary>
        public void StopTimer() {
            // Presentation and session start are kept; only the countdown is dropped.
            TimerStartUtc = null;
            TimerDurationSeconds = null;
            LastUpdatedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Get seconds elapsed since the timer started (null if no timer started)
        /// </summary>
        public int? GetElapsedSeconds() {
            if (TimerStartUtc == null)
                return null;

            // Truncates toward zero, so 9.9 s reads 9. If the clock is behind TimerStartUtc the
            // result can be negative.
            return (int)(DateTime.UtcNow - TimerStartUtc.Value).TotalSeconds;
        }

        /// <summary>
        /// Get remaining seconds on the timer (null if no timer active)
        /// </summary>
        public int? GetRemainingSeconds() {
            // Both fields are needed; a start time with no duration means no countdown.
            if (TimerStartUtc == null || TimerDurationSeconds == null)
                return null;
            
            var elapsed = GetElapsedSeconds().GetValueOrDefault();
            var remaining = TimerDurationSeconds.Value - elapsed;
            // Clamped at 0: a 600 s timer started 650 s ago returns 0, not -50.
            return Math.Max(0, remaining);
        }

        /// <summary>
        /// Check if timer has expired
        /// </summary>
        public bool IsTimerExpired() {
            var remaining = GetRemainingSeconds();
            // Null (no timer) counts as not expired.
            return remaining.HasValue && remaining.Value <= 0;
        }
    }
}

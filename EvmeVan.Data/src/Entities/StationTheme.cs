namespace EvmeVan.Data.Entities {
    /// <summary>
    /// Maps to the 'StationTheme' table. A queued "apply theme" / "clear theme"
    /// command targeted at one client display station.
    ///
    /// When an operator picks a theme while driving a specific station, Present
    /// writes one row here. The targeted Client already holds a long-lived
    /// api.external.room.connect, so it drains any undelivered rows for its own
    /// ComputerName, streams them back in real time, and restyles - no polling.
    /// The row is kept; DeliveredAtUnixUTC marks it drained, and undelivered rows
    /// are replayed when the Client reconnects.
    ///
    /// StationId is the client's live ComputerName. Pushes only reach stations
    /// that are connected right now; an offline station picks up its theme on the
    /// next connect because rows stay undelivered until the Client drains them.
    /// </summary>
    public class StationTheme {
        /// <summary>Row identifier. A GUID, assigned on first sync.</summary>
        public string? Id { get; set; }

        /// <summary>The target Client's ComputerName.</summary>
        public string? StationId { get; set; }

        /// <summary>"apply" or "clear".</summary>
        public string? Kind { get; set; }

        /// <summary>The ClientTheme JSON to apply; null for "clear".</summary>
        public string? ThemeJson { get; set; }

        /// <summary>Unix UTC moment the operator queued this command.</summary>
        public long QueuedAtUnixUTC { get; set; }

        /// <summary>Unix UTC moment the target station drained it; null while undelivered.</summary>
        public long? DeliveredAtUnixUTC { get; set; }
    }
}

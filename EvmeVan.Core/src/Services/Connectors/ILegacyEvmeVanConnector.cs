namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Reads EvmeVan Legacy App's events-as-a-service API
/// (GET /api/v1/events) and imports events/participants/files.
/// Payloads are uniform EvmeVan JSON, parsed with the shared
/// entity-JSON mapper ("evmevan" DTO registry entries).
/// </summary>
public interface ILegacyEvmeVanConnector
{
    /// <summary>Paginated summary listing for the import wizard browser.</summary>
    Task<LegacyEventSummary[]> BrowseEventsAsync(string? search, int skip, int take, CancellationToken ct = default);

    /// <summary>
    /// Import the given legacy events (by legacy id) into the configured
    /// CloudPlanner connector, mapping into CloudPlanner* tables directly.
    /// dryRun = parse + validate only, no writes.
    /// </summary>
    Task<LegacyImportResult> ImportEventsAsync(string[] legacyEventIds, bool dryRun, CancellationToken ct = default);

    /// <summary>Wizard variant: Update (merge, default) or Replace (wipe first),
    /// with per-event progress callback.</summary>
    Task<LegacyImportResult> ImportEventsAsync(string[] legacyEventIds, bool dryRun, LegacyImportMode mode,
        Func<LegacyImportProgress, Task>? onProgress, CancellationToken ct = default);
}

/// <summary>Update = merge (never deletes). Replace = wipe the event's CloudPlanner* content, then insert fresh.</summary>
public enum LegacyImportMode { Update, Replace }

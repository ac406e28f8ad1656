/*
 * Declares a per-station theme queue: a theme is queued as JSON under a station and a kind, read
 * back as pending per station, then marked delivered by id.
 */
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for station theme operations.
/// </summary>
public interface IStationThemeRepository
{
    Task QueueAsync(string stationId, string kind, string themeJson, CancellationToken ct = default);
    Task<IReadOnlyList<StationTheme>> GetPendingByStationAsync(string stationId, CancellationToken ct = default);
    Task<bool> MarkDeliveredAsync(string id, CancellationToken ct = default);
}

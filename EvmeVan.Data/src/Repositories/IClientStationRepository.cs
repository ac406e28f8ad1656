using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Heartbeat store for stations, with cutoffs given in Unix seconds.
/// </summary>
public interface IClientStationRepository
{
    /// <summary>INSERT or UPDATE a station heartbeat.</summary>
    Task UpsertHeartbeatAsync(ClientStation station, CancellationToken ct = default);

    /// <summary>Returns stations seen since <paramref name="sinceUnixUtc"/>.</summary>
    Task<IReadOnlyList<ClientStation>> GetSeenSinceAsync(long sinceUnixUtc, CancellationToken ct = default);

    /// <summary>Deletes stations last seen before <paramref name="cutoffUnixUtc"/>.</summary>
    Task<int> PurgeOlderThanAsync(long cutoffUnixUtc, CancellationToken ct = default);
}

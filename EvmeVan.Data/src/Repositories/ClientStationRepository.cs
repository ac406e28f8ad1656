/*
 * Tracks LAN client stations by Id. Each heartbeat inserts or refreshes a row, readers list
 * stations seen at or after a Unix timestamp, and a purge deletes stations last seen before a
 * cutoff. Every call opens and disposes its own connection from the factory.
 */
using EvmeVan.Data.Entities;
using Dapper;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Dapper-based implementation of IClientStationRepository.
/// Handles LAN client station heartbeat and last-seen tracking.
/// </summary>
public class ClientStationRepository : IClientStationRepository
{
    private readonly DatabaseFactory _dbFactory;

    public ClientStationRepository(DatabaseFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// This is an upsert keyed on Id, which needs a unique constraint on Id for ON CONFLICT(Id). A
    /// new Id inserts the whole row. An existing Id overwrites the descriptive fields and
    /// LastSeenUnixUTC but leaves FirstSeenUnixUTC as it was, so the first-seen time comes from the
    /// first heartbeat.
    /// </summary>
    public async Task UpsertHeartbeatAsync(ClientStation station, CancellationToken ct = default)
    {
        using var connection = _dbFactory.CreateConnection();

        await connection.ExecuteAsync(
            @"
            INSERT INTO ClientStations
                (Id, EventCode, StationName, Mode, RoomCode, MachineName, LanIp,
                 ClientVersion, HubUrl, FirstSeenUnixUTC, LastSeenUnixUTC,
                 FileStateJson, FileStateAtUnixUTC)
            VALUES
                (@Id, @EventCode, @StationName, @Mode, @RoomCode, @MachineName, @LanIp,
                 @ClientVersion, @HubUrl, @FirstSeenUnixUTC, @LastSeenUnixUTC,
                 @FileStateJson, @FileStateAtUnixUTC)
            ON CONFLICT(Id) DO UPDATE SET
                EventCode = excluded.EventCode,
                StationName = excluded.StationName,
                Mode = excluded.Mode,
                RoomCode = excluded.RoomCode,
                MachineName = excluded.MachineName,
                LanIp = excluded.LanIp,
                ClientVersion = excluded.ClientVersion,
                HubUrl = excluded.HubUrl,
                LastSeenUnixUTC = excluded.LastSeenUnixUTC,
                -- File state only advances when the station reports it:
                -- a heartbeat without a report must not erase the last one.
                FileStateJson = COALESCE(excluded.FileStateJson, ClientStations.FileStateJson),
                FileStateAtUnixUTC = COALESCE(excluded.FileStateAtUnixUTC, ClientStations.FileStateAtUnixUTC)",
            station);
    }

    /// <summary>
    /// The bound is inclusive and results are most recently seen first. With since 1000, stations
    /// last seen at 1000 and 1500 come back as 1500 then 1000, and one seen at 999 is left out.
    /// </summary>
    public async Task<IReadOnlyList<ClientStation>> GetSeenSinceAsync(
        long sinceUnixUtc,
        CancellationToken ct = default)
    {
        using var connection = _dbFactory.CreateConnection();

        var result = await connection.QueryAsync<ClientStation>(
            @"SELECT * FROM ClientStations
              WHERE LastSeenUnixUTC >= @Since
              ORDER BY LastSeenUnixUTC DESC",
            new { Since = sinceUnixUtc });

        return result.ToList();
    }

    /// <summary>
    /// Only rows strictly older than the cutoff are deleted, so a station last seen exactly at the
    /// cutoff survives; returns the number of rows removed.
    /// </summary>
    public async Task<int> PurgeOlderThanAsync(long cutoffUnixUtc, CancellationToken ct = default)
    {
        using var connection = _dbFactory.CreateConnection();

        return await connection.ExecuteAsync(
            @"DELETE FROM ClientStations WHERE LastSeenUnixUTC < @Cutoff",
            new { Cutoff = cutoffUnixUtc });
    }
}

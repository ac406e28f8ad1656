/*
 * Keeps a per-station queue of theme JSON payloads, with one row per station and kind, and tracks
 * times as Unix seconds. QueueAsync inserts or replaces a payload and clears its delivered mark.
 * GetPendingByStationAsync lists the rows not yet delivered, and MarkDeliveredAsync stamps one row
 * by Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class StationThemeRepository : IStationThemeRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public StationThemeRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task QueueAsync(string stationId, string kind, string themeJson, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // On a (StationId, Kind) conflict, the existing row keeps its Id and gets the new
            // JSON, a new queued time and a null delivered time, so it shows as pending again. The
            // freshly generated GUID is used only when a new row is inserted. Kind is lowercased,
            // so 'Dark' and 'dark' map to the same row.
            await conn.ExecuteAsync(@"
            INSERT INTO StationThemes (Id, StationId, Kind, ThemeJson, QueuedAtUnixUTC, DeliveredAtUnixUTC)
            VALUES (@Id, @StationId, @Kind, @ThemeJson, @Now, NULL)
            ON CONFLICT(StationId, Kind) DO UPDATE SET
                ThemeJson = excluded.ThemeJson,
                QueuedAtUnixUTC = excluded.QueuedAtUnixUTC,
                DeliveredAtUnixUTC = NULL",
                new
                {
                    Id = Guid.NewGuid().ToString(),
                    StationId = stationId,
                    Kind = kind.ToLowerInvariant(),
                    ThemeJson = themeJson,
                    Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                });
        }

        public async Task<IReadOnlyList<StationTheme>> GetPendingByStationAsync(string stationId, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            // Only rows with no delivered time are returned, sorted by Kind; an unknown station
            // yields an empty list.
            var rows = await conn.QueryAsync<StationTheme>(@"SELECT * FROM StationThemes
              WHERE StationId = @StationId AND DeliveredAtUnixUTC IS NULL
              ORDER BY Kind", new { StationId = stationId });
            return rows.ToList();
        }

        public async Task<bool> MarkDeliveredAsync(string id, CancellationToken ct = default)
        {
            using var conn = _dbFactory.CreateConnection();
            var n = await conn.ExecuteAsync(
                "UPDATE StationThemes SET DeliveredAtUnixUTC = @Now WHERE Id = @Id",
                new { Id = id, Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            // False when no row has this Id.
            return n > 0;
        }
    }
}

/*
 * Reads and writes client release records in the ClientVersion table and logs downloads of them in
 * ClientDownloadLog, using Dapper. Each method opens its own connection from the shared
 * DatabaseFactory and disposes it when it returns. Single-row lookups return null when nothing
 * matches, and list methods put the newest release first by ReleasedDateUtc. Timestamps are
 * written as round-trip "o" strings and IsActive as 1 or 0, the forms the queries compare against.
 * RecordDownloadAsync turns a version id into its platform, version and channel before logging,
 * and GetDownloadStatisticsAsync joins back on those same three columns to count downloads per
 * release.
 */
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

public class ClientVersionRepository : IClientVersionRepository
{
    /// <summary>
    /// Each method asks this factory for a new connection, so no connection or transaction spans
    /// two calls.
    /// </summary>
    private readonly DatabaseFactory _dbFactory;

    public ClientVersionRepository(DatabaseFactory dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Only rows stored with IsActive = 1 can match; null means no active release exists for this
    /// platform and channel pair.
    /// </summary>
    public async Task<ClientVersion?> GetLatestActiveVersionAsync(string platform, string channel, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // Matching rows are sorted newest release first and only the first is kept, so an older
        // active release is never returned while a newer one exists.
        var sql = @"
            SELECT * FROM ClientVersion
            WHERE Platform = @Platform
              AND Channel = @Channel
              AND IsActive = 1
            ORDER BY ReleasedDateUtc DESC
            LIMIT 1";

        return await connection.QueryFirstOrDefaultAsync<ClientVersion>(sql, new { Platform = platform, Channel = channel });
    }

    public async Task<ClientVersion?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var sql = "SELECT * FROM ClientVersion WHERE Id = @Id";
        return await connection.QueryFirstOrDefaultAsync<ClientVersion>(sql, new { Id = id });
    }

    /// <summary>
    /// Filters on platform and version only, not channel. If the same version string exists in more
    /// than one channel, the query has no ORDER BY, so which row comes back is not fixed.
    /// </summary>
    public async Task<ClientVersion?> GetByPlatformAndVersionAsync(string platform, string version, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        var sql = @"
            SELECT * FROM ClientVersion
            WHERE Platform = @Platform
              AND Version = @Version";

        return await connection.QueryFirstOrDefaultAsync<ClientVersion>(sql, new { Platform = platform, Version = version });
    }

    public async Task<List<ClientVersion>> GetAllAsync(string? platform = null, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        string sql;
        object parameters;

        // A null, empty or whitespace platform means no filter, so every release across all
        // platforms is returned.
        if (string.IsNullOrWhiteSpace(platform))
        {
            sql = @"
                SELECT * FROM ClientVersion
                ORDER BY ReleasedDateUtc DESC";
            parameters = new { };
        }
        else
        {
            sql = @"
                SELECT * FROM ClientVersion
                WHERE Platform = @Platform
                ORDER BY ReleasedDateUtc DESC";
            parameters = new { Platform = platform };
        }

        var results = await connection.QueryAsync<ClientVersion>(sql, parameters);
        return results.ToList();
    }

    public async Task<List<ClientVersion>> GetVersionHistoryAsync(string platform, string? channel = null, int limit = 50, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        string sql;
        object parameters;

        // A blank channel widens the history to all channels of the platform; in both branches
        // limit caps the row count after sorting newest first, so limit 50 returns the 50 most
        // recent releases.
        if (string.IsNullOrWhiteSpace(channel))
        {
            sql = @"
                SELECT * FROM ClientVersion
                WHERE Platform = @Platform
                ORDER BY ReleasedDateUtc DESC
                LIMIT @Limit";
            parameters = new { Platform = platform, Limit = limit };
        }
        else
        {
            sql = @"
                SELECT * FROM ClientVersion
                WHERE Platform = @Platform
                  AND Channel = @Channel
                ORDER BY ReleasedDateUtc DESC
                LIMIT @Limit";
            parameters = new { Platform = platform, Channel = channel, Limit = limit };
        }

        var results = await connection.QueryAsync<ClientVersion>(sql, parameters);
        return results.ToList();
    }

    public async Task<List<ClientVersionDownloadStatistics>> GetDownloadStatisticsAsync(
        string? platform = null,
        string? channel = null,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // Each filter fragment is added together with its parameter, so the WHERE clause only
        // names parameters that exist. Only these fixed fragments are spliced into the SQL; the
        // caller's values travel as parameters.
        var filters = new List<string>();
        var parameters = new Dictionary<string, object?>
        {
            ["Limit"] = limit
        };

        if (!string.IsNullOrWhiteSpace(platform))
        {
            filters.Add("cv.Platform = @Platform");
            parameters["Platform"] = platform;
        }

        if (!string.IsNullOrWhiteSpace(channel))
        {
            filters.Add("cv.Channel = @Channel");
            parameters["Channel"] = channel;
        }

        // With platform "windows" and no channel this yields "WHERE cv.Platform = @Platform"; with
        // neither filter it is empty and every version is counted.
        var whereClause = filters.Any() ? $"WHERE {string.Join(" AND ", filters)}" : "";

        // The LEFT JOIN keeps releases with no log rows: COUNT(cdl.Id) counts only matched log
        // rows, so those get 0, and their first and last download times come back null. Log rows
        // match on platform, version and channel, not on the version id. The results are sorted
        // most downloaded first before limit is applied.
        var sql = $@"
            SELECT
                cv.Id as VersionId,
                cv.Version,
                cv.Platform,
                cv.Channel,
                cv.IsActive,
                COUNT(cdl.Id) as DownloadCount,
                MIN(cdl.DownloadedAtUtc) as FirstDownloadedAtUtc,
                MAX(cdl.DownloadedAtUtc) as LastDownloadedAtUtc
            FROM ClientVersion cv
            LEFT JOIN ClientDownloadLog cdl
                ON cv.Platform = cdl.Platform AND cv.Version = cdl.Version AND cv.Channel = cdl.Channel
            {whereClause}
            GROUP BY cv.Id, cv.Version, cv.Platform, cv.Channel, cv.IsActive
            ORDER BY COUNT(cdl.Id) DESC
            LIMIT @Limit";

        var results = await connection.QueryAsync<ClientVersionDownloadStatistics>(sql, parameters);
        return results.ToList();
    }

    public async Task RecordDownloadAsync(
        string versionId,
        string? clientIpAddress = null,
        string? userAgent = null,
        CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // Resolves the id to the three columns the download log is keyed by; the log row stores
        // those values rather than the id.
        var version = await connection.QueryFirstOrDefaultAsync<(string Platform, string Version, string Channel)?>(
            @"
            SELECT Platform, Version, Channel FROM ClientVersion WHERE Id = @Id",
            new { Id = versionId });

        // An unknown id is ignored silently: no row is written and no error is raised.
        if (version == null)
        {
            return;
        }

        var sql = @"
            INSERT INTO ClientDownloadLog (
                Id, Platform, Version, Channel, DownloadedAtUtc, ClientIpAddress, UserAgent
            ) VALUES (
                @Id, @Platform, @Version, @Channel, @DownloadedAtUtc, @ClientIpAddress, @UserAgent
            )";

        // Each log row gets a fresh GUID string as its id and the current UTC time in round-trip
        // format.
        var parameters = new
        {
            Id = Guid.NewGuid().ToString(),
            Platform = version.Value.Platform,
            Version = version.Value.Version,
            Channel = version.Value.Channel,
            DownloadedAtUtc = DateTime.UtcNow.ToString("o"),
            ClientIpAddress = clientIpAddress,
            UserAgent = userAgent
        };

        await connection.ExecuteAsync(sql, parameters);
    }

    public async Task CreateAsync(ClientVersion entity, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        var sql = @"
            INSERT INTO ClientVersion (
                Id, Platform, Version, Sha256Hash, FilePath, FileSizeBytes,
                ReleasedDateUtc, ReleaseNotes, IsActive, Channel, BlobUrl, UploadedAtUtc,
                CreatedAtUtc, UpdatedAtUtc
            ) VALUES (
                @Id, @Platform, @Version, @Sha256Hash, @FilePath, @FileSizeBytes,
                @ReleasedDateUtc, @ReleaseNotes, @IsActive, @Channel, @BlobUrl, @UploadedAtUtc,
                @CreatedAtUtc, @UpdatedAtUtc
            )";

        // Channel falls back to "release" when it is null or blank, and UploadedAtUtc stays null
        // when unset. CreatedAtUtc and UpdatedAtUtc are stored exactly as the entity holds them,
        // not stamped here.
        var parameters = new
        {
            Id = entity.Id,
            Platform = entity.Platform,
            Version = entity.Version,
            Sha256Hash = entity.Sha256Hash,
            FilePath = entity.FilePath,
            FileSizeBytes = entity.FileSizeBytes,
            ReleasedDateUtc = entity.ReleasedDateUtc.ToString("o"),
            ReleaseNotes = entity.ReleaseNotes,
            IsActive = entity.IsActive ? 1 : 0,
            Channel = string.IsNullOrWhiteSpace(entity.Channel) ? "release" : entity.Channel,
            BlobUrl = entity.BlobUrl,
            UploadedAtUtc = entity.UploadedAtUtc?.ToString("o"),
            CreatedAtUtc = entity.CreatedAtUtc.ToString("o"),
            UpdatedAtUtc = entity.UpdatedAtUtc.ToString("o")
        };

        await connection.ExecuteAsync(sql, parameters);
    }

    public async Task UpdateAsync(ClientVersion entity, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();

        // Channel, BlobUrl, UploadedAtUtc and CreatedAtUtc are not in the SET list, so an update
        // keeps their stored values. UpdatedAtUtc is set to the current time instead of being read
        // from the entity, and an unknown Id changes no row.
        var sql = @"
            UPDATE ClientVersion
            SET Platform = @Platform,
                Version = @Version,
                Sha256Hash = @Sha256Hash,
                FilePath = @FilePath,
                FileSizeBytes = @FileSizeBytes,
                ReleasedDateUtc = @ReleasedDateUtc,
                ReleaseNotes = @ReleaseNotes,
                IsActive = @IsActive,
                UpdatedAtUtc = @UpdatedAtUtc
            WHERE Id = @Id";

        var parameters = new
        {
            Id = entity.Id,
            Platform = entity.Platform,
            Version = entity.Version,
            Sha256Hash = entity.Sha256Hash,
            FilePath = entity.FilePath,
            FileSizeBytes = entity.FileSizeBytes,
            ReleasedDateUtc = entity.ReleasedDateUtc.ToString("o"),
            ReleaseNotes = entity.ReleaseNotes,
            IsActive = entity.IsActive ? 1 : 0,
            UpdatedAtUtc = DateTime.UtcNow.ToString("o")
        };

        await connection.ExecuteAsync(sql, parameters);
    }

    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        using var connection = _dbFactory.CreateConnection();
        // An id that matches no row deletes nothing and raises no error.
        var sql = "DELETE FROM ClientVersion WHERE Id = @Id";
        await connection.ExecuteAsync(sql, new { Id = id });
    }
}

/*
 * Reads and writes two tables through Dapper using SQLite-style date functions.
 * ServerVersionTracking holds the current state of each server code, and ServerVersionHistory is a
 * log of deployments per server. Every method opens its own connection from the factory and
 * disposes it when the method ends, so calls share nothing but the database. UpsertAsync refreshes
 * a server's row and its LastReportedUtc. UpdateOnlineStatusAsync later flips rows to offline once
 * that timestamp ages past a threshold. RecordDeploymentAsync retires the previous active history
 * row and inserts the new one in a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Repository for managing server version tracking and deployment history
    /// </summary>
    public class ServerVersionTrackingRepository : IServerVersionTrackingRepository
    {
        /// <summary>
        /// Source of connections. Each method calls CreateConnection once, and UpsertAsync gets a
        /// second one through GetByServerCodeAsync.
        /// </summary>
        private readonly DatabaseFactory _dbFactory;

        public ServerVersionTrackingRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory;
        }

        #region ServerVersionTracking

        public async Task<ServerVersionTracking?> GetByServerCodeAsync(
            string serverCode,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM ServerVersionTracking
            WHERE ServerCode = @ServerCode";

            // Yields null when no row has this server code; if several rows share it, the first
            // one the database returns is used.
            return await connection.QueryFirstOrDefaultAsync<ServerVersionTracking>(sql, new { ServerCode = serverCode });
        }

        public async Task<List<ServerVersionTracking>> GetAllAsync(
            bool includeOffline = true,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            string sql;
            // When true, every row is returned; when false, rows are filtered only on the stored
            // IsOnline flag, with no time check, unlike GetOnlineServersAsync.
            if (includeOffline)
            {
                sql = @"
                SELECT * FROM ServerVersionTracking
                ORDER BY ServerCode ASC";
            }
            else
            {
                sql = @"
                SELECT * FROM ServerVersionTracking
                WHERE IsOnline = 1
                ORDER BY ServerCode ASC";
            }

            var result = await connection.QueryAsync<ServerVersionTracking>(sql);
            return result.ToList();
        }

        public async Task<List<ServerVersionTracking>> GetByChannelAsync(
            string channel,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM ServerVersionTracking
            WHERE Channel = @Channel
            ORDER BY ServerCode ASC";

            var result = await connection.QueryAsync<ServerVersionTracking>(sql, new { Channel = channel });
            return result.ToList();
        }

        public async Task<List<ServerVersionTracking>> GetOnlineServersAsync(
            int offlineThresholdMinutes = 10,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // A row must be flagged online and must have reported within the threshold. The
            // concatenation builds a modifier such as '-10 minutes', so with the default a row
            // still flagged online but last reported 11 minutes ago is left out. Wrapping the
            // column in datetime() puts both sides of the comparison in the same text format.
            const string sql = @"
            SELECT * FROM ServerVersionTracking
            WHERE IsOnline = 1
              AND datetime(LastReportedUtc) >= datetime('now', '-' || @ThresholdMinutes || ' minutes')
            ORDER BY ServerCode ASC";

            var result = await connection.QueryAsync<ServerVersionTracking>(
                sql,
                new { ThresholdMinutes = offlineThresholdMinutes });

            return result.ToList();
        }

        public async Task<List<ServerVersionTracking>> GetByVersionAsync(
            string version,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            SELECT * FROM ServerVersionTracking
            WHERE Version = @Version
            ORDER BY ServerCode ASC";

            var result = await connection.QueryAsync<ServerVersionTracking>(sql, new { Version = version });
            return result.ToList();
        }

        /// <summary>
        /// Mutates the passed entity: Id and timestamps are overwritten before the write, so the
        /// caller sees the stored values afterward. IsOnline and the version fields are written
        /// exactly as the caller supplied them.
        /// </summary>
        public async Task UpsertAsync(
            ServerVersionTracking entity,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // One timestamp feeds every field set below, so CreatedAtUtc, UpdatedAtUtc and
            // LastReportedUtc are equal on a fresh insert.
            var now = DateTime.UtcNow;

            // Check if record exists
            var existing = await GetByServerCodeAsync(entity.ServerCode, cancellationToken);

            // The lookup decides the branch. A new server code gets a fresh GUID Id, while a known
            // one keeps its stored Id so the UPDATE matches on Id.
            if (existing == null)
            {
                // Insert new record
                entity.Id = Guid.NewGuid().ToString();
                entity.CreatedAtUtc = now;
                entity.UpdatedAtUtc = now;
                entity.LastReportedUtc = now;

                const string insertSql = @"
                INSERT INTO ServerVersionTracking (
                    Id, ServerCode, Version, CommitHash, BuildDate, Channel,
                    ImageTag, ImageReference, LastReportedUtc, IsOnline,
                    CreatedAtUtc, UpdatedAtUtc
                ) VALUES (
                    @Id, @ServerCode, @Version, @CommitHash, @BuildDate, @Channel,
                    @ImageTag, @ImageReference, @LastReportedUtc, @IsOnline,
                    @CreatedAtUtc, @UpdatedAtUtc
                )";

                await connection.ExecuteAsync(insertSql, entity);
            }
            else
            {
                // Update existing record
                entity.Id = existing.Id;
                // Carried over so the entity shows the original creation time; the UPDATE
                // statement never writes CreatedAtUtc.
                entity.CreatedAtUtc = existing.CreatedAtUtc;
                entity.UpdatedAtUtc = now;
                entity.LastReportedUtc = now;

                const string updateSql = @"
                UPDATE ServerVersionTracking
                SET Version = @Version,
                    CommitHash = @CommitHash,
                    BuildDate = @BuildDate,
                    Channel = @Channel,
                    ImageTag = @ImageTag,
                    ImageReference = @ImageReference,
                    LastReportedUtc = @LastReportedUtc,
                    IsOnline = @IsOnline,
                    UpdatedAtUtc = @UpdatedAtUtc
                WHERE Id = @Id";

                await connection.ExecuteAsync(updateSql, entity);
            }
        }

        /// <summary>
        /// Sets IsOnline to 0 on rows whose LastReportedUtc is older than the threshold and returns
        /// how many rows changed. With the default of 10, a row last reported 12 minutes ago flips,
        /// and one reported 8 minutes ago stays online. The IsOnline = 1 condition keeps
        /// already-offline rows out of the count and leaves their UpdatedAtUtc untouched. Here
        /// UpdatedAtUtc comes from the database clock via datetime('now'), not from
        /// DateTime.UtcNow.
        /// </summary>
        public async Task<int> UpdateOnlineStatusAsync(
            int offlineThresholdMinutes = 10,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            const string sql = @"
            UPDATE ServerVersionTracking
            SET IsOnline = 0,
                UpdatedAtUtc = datetime('now')
            WHERE datetime(LastReportedUtc) < datetime('now', '-' || @ThresholdMinutes || ' minutes')
              AND IsOnline = 1";

            return await connection.ExecuteAsync(
                sql,
                new { ThresholdMinutes = offlineThresholdMinutes });
        }

        public async Task DeleteAsync(
            string serverCode,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Removes the current-state row only; this statement does not touch
            // ServerVersionHistory rows for the same server code.
            const string sql = @"
            DELETE FROM ServerVersionTracking
            WHERE ServerCode = @ServerCode";

            await connection.ExecuteAsync(sql, new { ServerCode = serverCode });
        }

        #endregion

        #region ServerVersionHistory

        public async Task<List<ServerVersionHistory>> GetHistoryByServerCodeAsync(
            string serverCode,
            int limit = 20,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Newest deployments come first, and LIMIT caps the count, so the default returns at
            // most the 20 most recent entries for this server.
            const string sql = @"
            SELECT * FROM ServerVersionHistory
            WHERE ServerCode = @ServerCode
            ORDER BY DeployedAtUtc DESC
            LIMIT @Limit";

            var result = await connection.QueryAsync<ServerVersionHistory>(
                sql,
                new { ServerCode = serverCode, Limit = limit });

            return result.ToList();
        }

        public async Task<List<ServerVersionHistory>> GetAllHistoryAsync(
            int limit = 50,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Same newest-first ordering, across all servers, capped at the limit.
            const string sql = @"
            SELECT * FROM ServerVersionHistory
            ORDER BY DeployedAtUtc DESC
            LIMIT @Limit";

            var result = await connection.QueryAsync<ServerVersionHistory>(sql, new { Limit = limit });
            return result.ToList();
        }

        /// <summary>
        /// Both statements share one transaction, so either the previous active row is retired and
        /// the new row inserted, or neither happens. After commit, the inserted row is the only row
        /// for this server code flagged IsActive in the transaction's view. The passed entity is
        /// mutated with its new Id and deployment fields.
        /// </summary>
        public async Task RecordDeploymentAsync(
            ServerVersionHistory entity,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();
            using var transaction = connection.BeginTransaction();

            try
            {
                // Mark previous active version as replaced
                const string updatePreviousSql = @"
                UPDATE ServerVersionHistory
                SET IsActive = 0,
                    ReplacedAtUtc = @ReplacedAtUtc
                WHERE ServerCode = @ServerCode
                  AND IsActive = 1";

                // ReplacedAtUtc here and DeployedAtUtc below come from separate DateTime.UtcNow
                // reads, so they can differ by a few ticks.
                await connection.ExecuteAsync(
                    updatePreviousSql,
                    new
                    {
                        ServerCode = entity.ServerCode,
                        ReplacedAtUtc = DateTime.UtcNow
                    },
                    transaction);

                // Insert new deployment record
                entity.Id = Guid.NewGuid().ToString();
                // These fields are set whatever the caller passed in, so a new deployment always
                // starts active and not replaced.
                entity.DeployedAtUtc = DateTime.UtcNow;
                entity.IsActive = true;
                entity.ReplacedAtUtc = null;

                const string insertSql = @"
                INSERT INTO ServerVersionHistory (
                    Id, ServerCode, Version, CommitHash, BuildDate, Channel,
                    ImageTag, DeployedAtUtc, ReplacedAtUtc, IsActive,
                    DeploymentMethod, DeploymentNotes
                ) VALUES (
                    @Id, @ServerCode, @Version, @CommitHash, @BuildDate, @Channel,
                    @ImageTag, @DeployedAtUtc, @ReplacedAtUtc, @IsActive,
                    @DeploymentMethod, @DeploymentNotes
                )";

                await connection.ExecuteAsync(insertSql, entity, transaction);

                transaction.Commit();
            }
            catch
            {
                // A failure in either statement undoes both, and the original exception then
                // propagates to the caller.
                transaction.Rollback();
                throw;
            }
        }

        public async Task<ServerVersionHistory?> GetActiveHistoryAsync(
            string serverCode,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // If more than one row is still flagged active, ordering by DeployedAtUtc with LIMIT 1
            // picks the newest; the method returns null if none is active.
            const string sql = @"
            SELECT * FROM ServerVersionHistory
            WHERE ServerCode = @ServerCode
              AND IsActive = 1
            ORDER BY DeployedAtUtc DESC
            LIMIT 1";

            return await connection.QueryFirstOrDefaultAsync<ServerVersionHistory>(sql, new { ServerCode = serverCode });
        }

        #endregion
    }
}

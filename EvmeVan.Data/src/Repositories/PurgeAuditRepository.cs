/*
 * Adds rows to the PurgeAudits table and reads them back newest first. Each method opens and
 * disposes its own connection from DatabaseFactory.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    public class PurgeAuditRepository : IPurgeAuditRepository
    {
        private readonly DatabaseFactory _dbFactory;

        public PurgeAuditRepository(DatabaseFactory dbFactory)
        {
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task InsertAsync(PurgeAudit audit, CancellationToken ct = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            INSERT INTO PurgeAudits
                (Id, EntityType, EntityIds, EventCodes, TotalRowsDestroyed, BlastRadiusJson,
                 ConfirmationText, RequestedBy, ServerCode, BackupPath, PurgedAtUnixUTC, PurgedAt)
            VALUES
                (@Id, @EntityType, @EntityIds, @EventCodes, @TotalRowsDestroyed, @BlastRadiusJson,
                 @ConfirmationText, @RequestedBy, @ServerCode, @BackupPath, @PurgedAtUnixUTC, @PurgedAt)";

            // Dapper maps each @ parameter from the audit object's property of the same name.
            await connection.ExecuteAsync(sql, audit);
        }

        public async Task<IEnumerable<PurgeAudit>> GetRecentAsync(int limit = 100, CancellationToken ct = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Newest entries come first by PurgedAtUnixUTC. Limit caps the number of rows
            // returned, and 100 is the default.
            var sql = @"
            SELECT * FROM PurgeAudits
            ORDER BY PurgedAtUnixUTC DESC
            LIMIT @Limit";

            return await connection.QueryAsync<PurgeAudit>(sql, new { Limit = limit });
        }
    }
}

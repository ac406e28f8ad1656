/*
 * Reads and writes rows of the People table with Dapper, opening a new connection from the shared
 * DatabaseFactory in each method and disposing it when that method returns. Most reads count a row
 * as live when Deleted is NULL or 0. DeleteAsync sets Deleted to 1, so the person drops out of
 * those reads, while HardDeleteAsync removes the row. Event lookups join People to
 * ItemParticipants and require both rows to be live. The id, email and operator-pin existence
 * checks and GetMaxInternalCodeAsync are separate queries that run apart from the inserts and
 * updates.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Data.Entities;
using Dapper;

namespace EvmeVan.Data.Repositories
{
    public class PersonRepository : IPersonRepository
    {
        /// <summary>
        /// The only state the repository holds; no connection is cached, because every method makes
        /// and disposes its own.
        /// </summary>
        private readonly DatabaseFactory _dbFactory;

        public PersonRepository(DatabaseFactory dbFactory)
        {
            // A null factory fails here at construction, not later at the first query.
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        public async Task<Person?> GetByIdAsync(string id, CancellationToken cancellationToken = default, bool includeDeleted = false)
        {
            using var connection = _dbFactory.CreateConnection();

            // includeDeleted only chooses between two queries. It returns null when no row
            // matches, or when the only match is soft-deleted and includeDeleted is false.
            var sql = includeDeleted
                ? "SELECT * FROM People WHERE Id = @Id"
                : "SELECT * FROM People WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)";

            return await connection.QueryFirstOrDefaultAsync<Person>(sql, new { Id = id });
        }

        public async Task<Person?> GetByEmailAsync(string email, CancellationToken cancellationToken = default, bool includeDeleted = false)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM People
            WHERE LOWER(Email) = LOWER(@Email)";

            if (!includeDeleted)
            {
                sql += @"
              AND (Deleted IS NULL OR Deleted = 0)";
            }

            return await connection.QueryFirstOrDefaultAsync<Person>(sql, new { Email = email });
        }

        public async Task<IEnumerable<Person>> GetByEventIdAsync(string eventId, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // DISTINCT keeps a person who has several ItemParticipants rows for the same item from
            // being returned more than once. A row is returned only when both the person and the
            // participant link are live.
            var sql = @"
            SELECT DISTINCT p.* FROM People p
            INNER JOIN ItemParticipants ip ON ip.ParticipantId = p.Id
            WHERE ip.ItemId = @EventId
              AND (p.Deleted IS NULL OR p.Deleted = 0)
              AND (ip.Deleted IS NULL OR ip.Deleted = 0)
            ORDER BY p.LastName, p.FirstName";

            return await connection.QueryAsync<Person>(sql, new { EventId = eventId });
        }

        public async Task<IEnumerable<Person>> GetByEventCodeMembershipAsync(string eventCode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // This matches GetByEventIdAsync except that it keys on the participant row's
            // EventCode instead of its ItemId.
            var sql = @"
            SELECT DISTINCT p.* FROM People p
            INNER JOIN ItemParticipants ip ON ip.ParticipantId = p.Id
            WHERE ip.EventCode = @EventCode
              AND (ip.Deleted IS NULL OR ip.Deleted = 0)
              AND (p.Deleted IS NULL OR p.Deleted = 0)
            ORDER BY p.LastName, p.FirstName";

            return await connection.QueryAsync<Person>(sql, new { EventCode = eventCode });
        }

        public async Task<IEnumerable<Person>> GetByRoleAsync(int role, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM People
            WHERE Role = @Role
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY LastName, FirstName";

            return await connection.QueryAsync<Person>(sql, new { Role = role });
        }

        public async Task<IEnumerable<Person>> SearchByNameAsync(string searchTerm, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM People
            WHERE (Deleted IS NULL OR Deleted = 0)
              AND (LastName LIKE @SearchTerm OR FirstName LIKE @SearchTerm OR Email LIKE @SearchTerm)
            ORDER BY LastName, FirstName";

            // The term is wrapped in % on both sides, so "ann" matches "Hannah" or "Joanna" in the
            // last name, first name or email. A % or _ inside the term keeps its LIKE wildcard
            // meaning.
            return await connection.QueryAsync<Person>(sql, new { SearchTerm = $"%{searchTerm}%" });
        }

        public async Task<IEnumerable<Person>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM People
            WHERE (Deleted IS NULL OR Deleted = 0)
            ORDER BY LastName, FirstName";

            return await connection.QueryAsync<Person>(sql);
        }

        public async Task<IEnumerable<Person>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Unlike GetAllAsync, this has no Deleted filter, so soft-deleted people are listed
            // alongside live ones in the same name order.
            var sql = "SELECT * FROM People ORDER BY LastName, FirstName";

            return await connection.QueryAsync<Person>(sql);
        }

        public async Task<Person> CreateAsync(Person person, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // The statement writes every column from the person object, Id included. Nothing here
            // generates an id or code, so the caller fills them in. The same instance is returned.
            var sql = @"
            INSERT INTO People (
                Id, InternalCode, InternalCodeStr, EntityType, EntityTypeName,
                ExternalId, ExternalId2, ExternalId3, ExternalId4, ExternalId5,
                InternalBarcode, ExternalBarcode,
                Title, LastName, LastNameClean, Initials, FirstName,
                Biography, PhotoServerFilePath, PhotoLocalFilePath, PhotoWebUri,
                Email, Email2, Email3, Mobile,
                Town, Country, CountryCode, Organisation,
                Role, RoleName,
                LocalLogin, LocalPassword, WebPassword, OperatorPin,
                Deleted,
                CreatedAtUnixUTC, CreatedAt, CreatedBy,
                ModifiedAtUnixUTC, ModifiedAt, ModifiedBy,
                ImportedId
            ) VALUES (
                @Id, @InternalCode, @InternalCodeStr, @EntityType, @EntityTypeName,
                @ExternalId, @ExternalId2, @ExternalId3, @ExternalId4, @ExternalId5,
                @InternalBarcode, @ExternalBarcode,
                @Title, @LastName, @LastNameClean, @Initials, @FirstName,
                @Biography, @PhotoServerFilePath, @PhotoLocalFilePath, @PhotoWebUri,
                @Email, @Email2, @Email3, @Mobile,
                @Town, @Country, @CountryCode, @Organisation,
                @Role, @RoleName,
                @LocalLogin, @LocalPassword, @WebPassword, @OperatorPin,
                @Deleted,
                @CreatedAtUnixUTC, @CreatedAt, @CreatedBy,
                @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy,
                @ImportedId
            )";

            await connection.ExecuteAsync(sql, person);
            return person;
        }

        public async Task<Person> UpdateAsync(Person person, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Id, InternalCodeStr and the Created columns are not in the SET list, so an update
            // never changes them. When no row has the given Id, nothing changes and the person is
            // still returned.
            var sql = @"
            UPDATE People SET
                InternalCode = @InternalCode,
                EntityType = @EntityType,
                EntityTypeName = @EntityTypeName,
                ExternalId = @ExternalId,
                ExternalId2 = @ExternalId2,
                ExternalId3 = @ExternalId3,
                ExternalId4 = @ExternalId4,
                ExternalId5 = @ExternalId5,
                InternalBarcode = @InternalBarcode,
                ExternalBarcode = @ExternalBarcode,
                Title = @Title,
                LastName = @LastName,
                LastNameClean = @LastNameClean,
                Initials = @Initials,
                FirstName = @FirstName,
                Biography = @Biography,
                PhotoServerFilePath = @PhotoServerFilePath,
                PhotoLocalFilePath = @PhotoLocalFilePath,
                PhotoWebUri = @PhotoWebUri,
                Email = @Email,
                Email2 = @Email2,
                Email3 = @Email3,
                Mobile = @Mobile,
                Town = @Town,
                Country = @Country,
                CountryCode = @CountryCode,
                Organisation = @Organisation,
                Role = @Role,
                RoleName = @RoleName,
                LocalLogin = @LocalLogin,
                LocalPassword = @LocalPassword,
                WebPassword = @WebPassword,
                OperatorPin = @OperatorPin,
                Deleted = @Deleted,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                ModifiedBy = @ModifiedBy,
                ImportedId = @ImportedId
            WHERE Id = @Id";

            await connection.ExecuteAsync(sql, person);
            return person;
        }

        public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // This soft delete sets Deleted and ModifiedAtUnixUTC in Unix seconds. It returns true
            // when a row with the id exists, even one that is already deleted, because the WHERE
            // clause does not check Deleted.
            var sql = @"
            UPDATE People
            SET Deleted = 1,
                ModifiedAtUnixUTC = @Timestamp
            WHERE Id = @Id";

            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var affected = await connection.ExecuteAsync(sql, new { Id = id, Timestamp = timestamp });

            return affected > 0;
        }

        public async Task<bool> HardDeleteAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();

            // Removes the row whatever its Deleted value. It returns false only when no row has
            // the id.
            var sql = "DELETE FROM People WHERE Id = @Id";
            var affected = await connection.ExecuteAsync(sql, new { Id = id });

            return affected > 0;
        }

        public async Task<bool> ExistsAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();

            // Counts only live rows, so a soft-deleted id reports false even though GetByIdAsync
            // with includeDeleted can still load it.
            var sql = "SELECT COUNT(1) FROM People WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)";
            var count = await connection.ExecuteScalarAsync<int>(sql, new { Id = id });

            return count > 0;
        }

        public async Task<bool> EmailExistsAsync(string email, string? excludeId = null, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            string sql;
            // A separate query is needed for the null case: in SQL, Id != NULL is never true, so
            // one shared query would always count zero. With an excludeId, a person's own row is
            // skipped, so keeping their email unchanged does not count as a clash.
            if (excludeId == null)
            {
                sql = "SELECT COUNT(1) FROM People WHERE LOWER(Email) = LOWER(@Email) AND (Deleted IS NULL OR Deleted = 0)";
            }
            else
            {
                sql = "SELECT COUNT(1) FROM People WHERE LOWER(Email) = LOWER(@Email) AND Id != @ExcludeId AND (Deleted IS NULL OR Deleted = 0)";
            }

            var count = await connection.ExecuteScalarAsync<int>(sql, new { Email = email, ExcludeId = excludeId });
            return count > 0;
        }

        public async Task<int> GetMaxInternalCodeAsync(CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // There is no Deleted filter, so soft-deleted rows still count. COALESCE returns 0 for
            // an empty table. For codes 3 and 7, with 7 deleted, the result is still 7.
            var sql = "SELECT COALESCE(MAX(InternalCode), 0) FROM People";
            return await connection.ExecuteScalarAsync<int>(sql);
        }

        public async Task<int> GetCountAsync(CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = "SELECT COUNT(*) FROM People WHERE (Deleted IS NULL OR Deleted = 0)";
            return await connection.ExecuteScalarAsync<int>(sql);
        }

        public async Task<Person?> FindByOperatorPinAsync(string pin, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // Only rows whose Role is 1 or 2 qualify. If several live rows share the pin, LIMIT 1
            // returns one of them with no ordering applied.
            var sql = @"
            SELECT * FROM People
            WHERE OperatorPin = @Pin
              AND Role IN (1, 2)
              AND (Deleted IS NULL OR Deleted = 0)
            LIMIT 1";

            return await connection.QueryFirstOrDefaultAsync<Person>(sql, new { Pin = pin });
        }

        public async Task<bool> OperatorPinExistsAsync(string pin, string? excludeId = null, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            string sql;
            // The excludeId works as in EmailExistsAsync. This check does not apply the Role
            // filter used by FindByOperatorPinAsync.
            if (excludeId == null)
            {
                sql = "SELECT COUNT(1) FROM People WHERE OperatorPin = @Pin AND (Deleted IS NULL OR Deleted = 0)";
            }
            else
            {
                sql = "SELECT COUNT(1) FROM People WHERE OperatorPin = @Pin AND Id != @ExcludeId AND (Deleted IS NULL OR Deleted = 0)";
            }

            var count = await connection.ExecuteScalarAsync<int>(sql, new { Pin = pin, ExcludeId = excludeId });
            return count > 0;
        }

        public async Task<Person?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // InternalBarcode is cast to text so it can be compared with the string argument: a
            // stored 12345 matches "12345". When one row matches on internal and another on
            // external barcode, LIMIT 1 picks either one.
            var sql = @"
            SELECT * FROM People
            WHERE (
                (InternalBarcode IS NOT NULL AND CAST(InternalBarcode AS TEXT) = @Barcode)
                OR
                (ExternalBarcode IS NOT NULL AND ExternalBarcode = @Barcode)
            )
            AND (Deleted IS NULL OR Deleted = 0)
            LIMIT 1";

            return await connection.QueryFirstOrDefaultAsync<Person>(sql, new { Barcode = barcode });
        }

        public async Task<Person?> FindByEventBarcodeAsync(string eventCode, string barcode, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // The match is on the participant link for the event, not the person's own barcodes.
            // The CASE ranks internal matches 0 and external matches 1. So if person A's link has
            // external "X1" and person B's link has internal "X1", B is returned.
            var sql = @"
            SELECT p.* FROM People p
            INNER JOIN ItemParticipants ip ON ip.ParticipantId = p.Id
            WHERE ip.EventCode = @EventCode
              AND (ip.InternalBarcode = @Barcode OR ip.ExternalBarcode = @Barcode)
              AND (ip.Deleted IS NULL OR ip.Deleted = 0)
              AND (p.Deleted IS NULL OR p.Deleted = 0)
            ORDER BY CASE WHEN ip.InternalBarcode = @Barcode THEN 0 ELSE 1 END
            LIMIT 1";

            return await connection.QueryFirstOrDefaultAsync<Person>(sql, new { EventCode = eventCode, Barcode = barcode });
        }
    }
}

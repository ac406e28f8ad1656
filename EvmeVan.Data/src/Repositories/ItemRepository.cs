/*
 * Reads and writes rows of the Items table as Item entities through Dapper. Each method creates
 * its own connection from the injected DatabaseFactory and disposes it when the method returns, so
 * calls share no connection or transaction. Deletion is normally soft: DeleteAsync sets Deleted to
 * 1, and most reads treat a Deleted value of NULL or 0 as live and hide every other row. Several
 * overloads that add a CancellationToken (GetByEventCodeAsync without includeDeleted,
 * GetByParentIdAsync, UpdateAsync, DeleteAsync) hand the work to the shorter overload of the same
 * name. CreateAsync reuses InsertAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dapper;

using EvmeVan.Data.Entities;
using EvmeVan.Data;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Results of SELECT * are mapped by Dapper onto Item properties by column name, so a column
    /// with no matching property is ignored and a property with no matching column keeps its
    /// default value.
    /// </summary>
    public class ItemRepository : IItemRepository
    {
        /// <summary>
        /// Source of a fresh connection for every call; the repository never stores a connection
        /// between calls.
        /// </summary>
        private readonly DatabaseFactory _dbFactory;

        public ItemRepository(DatabaseFactory dbFactory)
        {
            // Fails at construction with ArgumentNullException rather than later at the first
            // query.
            _dbFactory = dbFactory ?? throw new ArgumentNullException(nameof(dbFactory));
        }

        /// <summary>
        /// Yields null when no row has this Id, and also when the only match is soft-deleted and
        /// includeDeleted is false. Id is the key that the update and delete methods below match
        /// on.
        /// </summary>
        public async Task<Item?> GetByIdAsync(string id, CancellationToken cancellationToken = default, bool includeDeleted = false)
        {
            using var connection = _dbFactory.CreateConnection();

            // The two statements differ only in the soft-delete filter; a NULL Deleted counts as
            // live, so rows that never had the flag set still appear.
            var sql = includeDeleted
                ? "SELECT * FROM Items WHERE Id = @Id"
                : "SELECT * FROM Items WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)";

            return await connection.QueryFirstOrDefaultAsync<Item>(sql, new { Id = id });
        }

        /// <summary>
        /// Always hides soft-deleted rows. Rows are sorted by start time, with InternalCode
        /// breaking ties: two items starting at the same second with codes 7 and 3 come back as 3,
        /// then 7.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByEventCodeAsync(string eventCode)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY StartDateTimeUnixUTC, InternalCode",
                new { EventCode = eventCode });
        }

        /// <summary>
        /// Same filter and ordering as GetByEventCodeAsync, narrowed to one EntityType value; both
        /// conditions must match.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByEventCodeAndEntityTypeAsync(string eventCode, int entityType)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode
              AND EntityType = @EntityType
              AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY StartDateTimeUnixUTC, InternalCode",
                new { EventCode = eventCode, EntityType = entityType });
        }

        /// <summary>
        /// Returns the live rows whose ParentId equals parentId, sorted by start time and then
        /// InternalCode.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByParentIdAsync(string parentId)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE ParentId = @ParentId AND (Deleted IS NULL OR Deleted = 0)
            ORDER BY StartDateTimeUnixUTC, InternalCode",
                new { ParentId = parentId });
        }

        /// <summary>
        /// QueryFirstOrDefault returns only the first row. The statement has no ORDER BY, so if
        /// several live rows share the same EventCode and InternalCode, SQL leaves unspecified
        /// which one is returned. Null when none match.
        /// </summary>
        public async Task<Item?> GetByEventCodeAndInternalCodeAsync(string eventCode, int internalCode)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryFirstOrDefaultAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode
              AND InternalCode = @InternalCode
              AND (Deleted IS NULL OR Deleted = 0)",
                new { EventCode = eventCode, InternalCode = internalCode });
        }

        /// <summary>
        /// Sorted by start time only, so rows with equal start times have no defined order among
        /// themselves.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByRoomIdAsync(string roomId, bool includeDeleted = false)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = includeDeleted
                ? "SELECT * FROM Items WHERE RoomId = @RoomId ORDER BY StartDateTimeUnixUTC"
                : "SELECT * FROM Items WHERE RoomId = @RoomId AND (Deleted IS NULL OR Deleted = 0) ORDER BY StartDateTimeUnixUTC";

            return await connection.QueryAsync<Item>(sql, new { RoomId = roomId });
        }

        /// <summary>
        /// Unlike the other list queries, this one sorts by the Order column first and uses
        /// InternalCode to break ties.
        /// </summary>
        public async Task<IEnumerable<Item>> GetBySessionIdAsync(string sessionId, bool includeDeleted = false)
        {
            using var connection = _dbFactory.CreateConnection();

            // Order is a reserved SQL word, so the column name is wrapped in double quotes as a
            // delimited identifier; the backslash escapes produce those quotes inside the C#
            // string.
            var sql = includeDeleted
                ? "SELECT * FROM Items WHERE SessionId = @SessionId ORDER BY \"Order\", InternalCode"
                : "SELECT * FROM Items WHERE SessionId = @SessionId AND (Deleted IS NULL OR Deleted = 0) ORDER BY \"Order\", InternalCode";

            return await connection.QueryAsync<Item>(sql, new { SessionId = sessionId });
        }

        /// <summary>
        /// Both bounds are inclusive. With startDateUnix 1000 and endDateUnix 2000, items starting
        /// at 1000 and at 2000 are both returned. Rows without a start time are excluded.
        /// GetCountByEntityTypeAndDateRangeAsync instead leaves out the end bound.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByDateRangeAsync(string eventCode, long startDateUnix, long endDateUnix)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode
              AND (Deleted IS NULL OR Deleted = 0)
              AND StartDateTimeUnixUTC IS NOT NULL
              AND StartDateTimeUnixUTC >= @StartDateUnix
              AND StartDateTimeUnixUTC <= @EndDateUnix
            ORDER BY StartDateTimeUnixUTC",
                new { EventCode = eventCode, StartDateUnix = startDateUnix, EndDateUnix = endDateUnix });
        }

        /// <summary>
        /// The statement writes item.Id as given and creates no key itself, so the caller must set
        /// Id first. The return value is that same Id, read back from the entity.
        /// </summary>
        public async Task<string> InsertAsync(Item item)
        {
            using var connection = _dbFactory.CreateConnection();

            // The column list and the VALUES list are positional and must stay in the same order.
            // Each @name is filled from the Item property of the same name, so a new column needs
            // a matching property and an entry in both lists.
            await connection.ExecuteAsync(@"
            INSERT INTO Items (
                Id, InternalCode, InternalCodeStr, EventCode, EntityType, EntityTypeName,
                ExternalId, ExternalId2, ExternalId3, ExternalId4, ExternalId5,
                ParentId, ParentType, ParentTypeName, RoomId, SessionId, SpeakerId, ComputerName,
                Title, StartDateTimeUnixUTC, EndDateTimeUnixUTC, TimeZone, StartDateTimeOffset, EndDateTimeOffset,
                StartDate, StartTime, EndTime, Cancelled, IsActive,
                ModeratorLine1Title, ModeratorLine2Title, ModeratorLine3Title,
                Theme, Topic, Type, SubTitle, Description, Speciality, Collaboration, Sponsor,
                NumOfClicks, NumOfRatings, Rating, Colour1, Colour2,
                ServerDirectoryFilePath, LocalDirectoryFilePath, AbstractText,
                TimerShowTimer, TimerTimeInSeconds, TimerEndPresentation, TimerEndPresentationDelayInSeconds, TimerShowSpeakerName,
                HasConflict, ShowSpeakerConflictsOnPresent, ConflictTitle, ConflictText,
                Record, RecordAuthorisation, RecordAuthorisation2,
                IsLiveStreamed, LiveStreamingPlatform, LiveStreamingUri, LiveStreamingNotes,
                Publish, PublishAuthorisation, HasAudio, HasVideo, IsPlug,
                ""Order"", Platform, PlatformName, Format, FormatName, Status, StatusName,
                SlideCount, Language, HasInterpretation, InterpretationLanguages,
                UsePresenterMode, IsVideoCall, VideoCallPlatform, VideoCallUri, VideoCallNotes,
                HasVoting, VotingPlatform, VotingUrl, VotingNotes,
                OverrideSpeakerName, LastValidationAt, LastValidationBy,
                PresentationFileWebUri, ThumbnailWebUri, AbstractFileWebUri, WebLinkUri, AudioFileWebUri,
                Deleted, CreatedAtUnixUTC, CreatedAt, CreatedBy, ModifiedAtUnixUTC, ModifiedAt, ModifiedBy, ImportedId
            ) VALUES (
                @Id, @InternalCode, @InternalCodeStr, @EventCode, @EntityType, @EntityTypeName,
                @ExternalId, @ExternalId2, @ExternalId3, @ExternalId4, @ExternalId5,
                @ParentId, @ParentType, @ParentTypeName, @RoomId, @SessionId, @SpeakerId, @ComputerName,
                @Title, @StartDateTimeUnixUTC, @EndDateTimeUnixUTC, @TimeZone, @StartDateTimeOffset, @EndDateTimeOffset,
                @StartDate, @StartTime, @EndTime, @Cancelled, @IsActive,
                @ModeratorLine1Title, @ModeratorLine2Title, @ModeratorLine3Title,
                @Theme, @Topic, @Type, @SubTitle, @Description, @Speciality, @Collaboration, @Sponsor,
                @NumOfClicks, @NumOfRatings, @Rating, @Colour1, @Colour2,
                @ServerDirectoryFilePath, @LocalDirectoryFilePath, @AbstractText,
                @TimerShowTimer, @TimerTimeInSeconds, @TimerEndPresentation, @TimerEndPresentationDelayInSeconds, @TimerShowSpeakerName,
                @HasConflict, @ShowSpeakerConflictsOnPresent, @ConflictTitle, @ConflictText,
                @Record, @RecordAuthorisation, @RecordAuthorisation2,
                @IsLiveStreamed, @LiveStreamingPlatform, @LiveStreamingUri, @LiveStreamingNotes,
                @Publish, @PublishAuthorisation, @HasAudio, @HasVideo, @IsPlug,
                @Order, @Platform, @PlatformName, @Format, @FormatName, @Status, @StatusName,
                @SlideCount, @Language, @HasInterpretation, @InterpretationLanguages,
                @UsePresenterMode, @IsVideoCall, @VideoCallPlatform, @VideoCallUri, @VideoCallNotes,
                @HasVoting, @VotingPlatform, @VotingUrl, @VotingNotes,
                @OverrideSpeakerName, @LastValidationAt, @LastValidationBy,
                @PresentationFileWebUri, @ThumbnailWebUri, @AbstractFileWebUri, @WebLinkUri, @AudioFileWebUri,
                @Deleted, @CreatedAtUnixUTC, @CreatedAt, @CreatedBy, @ModifiedAtUnixUTC, @ModifiedAt, @ModifiedBy, @ImportedId
            )", item);

            return item.Id;
        }

        /// <summary>
        /// Overwrites every column except Id and the Created fields, which keep their inserted
        /// values. The WHERE clause ignores Deleted, so soft-deleted rows can be updated, and
        /// writing Deleted from the entity can restore or hide a row.
        /// </summary>
        public async Task<bool> UpdateAsync(Item item)
        {
            using var connection = _dbFactory.CreateConnection();

            var rowsAffected = await connection.ExecuteAsync(@"
            UPDATE Items SET
                InternalCode = @InternalCode,
                InternalCodeStr = @InternalCodeStr,
                EventCode = @EventCode,
                EntityType = @EntityType,
                EntityTypeName = @EntityTypeName,
                ExternalId = @ExternalId,
                ExternalId2 = @ExternalId2,
                ExternalId3 = @ExternalId3,
                ExternalId4 = @ExternalId4,
                ExternalId5 = @ExternalId5,
                ParentId = @ParentId,
                ParentType = @ParentType,
                ParentTypeName = @ParentTypeName,
                RoomId = @RoomId,
                SessionId = @SessionId,
                SpeakerId = @SpeakerId,
                ComputerName = @ComputerName,
                Title = @Title,
                StartDateTimeUnixUTC = @StartDateTimeUnixUTC,
                EndDateTimeUnixUTC = @EndDateTimeUnixUTC,
                TimeZone = @TimeZone,
                StartDateTimeOffset = @StartDateTimeOffset,
                EndDateTimeOffset = @EndDateTimeOffset,
                StartDate = @StartDate,
                StartTime = @StartTime,
                EndTime = @EndTime,
                Cancelled = @Cancelled,
                IsActive = @IsActive,
                ModeratorLine1Title = @ModeratorLine1Title,
                ModeratorLine2Title = @ModeratorLine2Title,
                ModeratorLine3Title = @ModeratorLine3Title,
                Theme = @Theme,
                Topic = @Topic,
                Type = @Type,
                SubTitle = @SubTitle,
                Description = @Description,
                Speciality = @Speciality,
                Collaboration = @Collaboration,
                Sponsor = @Sponsor,
                NumOfClicks = @NumOfClicks,
                NumOfRatings = @NumOfRatings,
                Rating = @Rating,
                Colour1 = @Colour1,
                Colour2 = @Colour2,
                ServerDirectoryFilePath = @ServerDirectoryFilePath,
                LocalDirectoryFilePath = @LocalDirectoryFilePath,
                AbstractText = @AbstractText,
                TimerShowTimer = @TimerShowTimer,
                TimerTimeInSeconds = @TimerTimeInSeconds,
                TimerEndPresentation = @TimerEndPresentation,
                TimerEndPresentationDelayInSeconds = @TimerEndPresentationDelayInSeconds,
                TimerShowSpeakerName = @TimerShowSpeakerName,
                HasConflict = @HasConflict,
                ShowSpeakerConflictsOnPresent = @ShowSpeakerConflictsOnPresent,
                ConflictTitle = @ConflictTitle,
                ConflictText = @ConflictText,
                Record = @Record,
                RecordAuthorisation = @RecordAuthorisation,
                RecordAuthorisation2 = @RecordAuthorisation2,
                IsLiveStreamed = @IsLiveStreamed,
                LiveStreamingPlatform = @LiveStreamingPlatform,
                LiveStreamingUri = @LiveStreamingUri,
                LiveStreamingNotes = @LiveStreamingNotes,
                Publish = @Publish,
                PublishAuthorisation = @PublishAuthorisation,
                HasAudio = @HasAudio,
                HasVideo = @HasVideo,
                IsPlug = @IsPlug,
                ""Order"" = @Order,
                Platform = @Platform,
                PlatformName = @PlatformName,
                Format = @Format,
                FormatName = @FormatName,
                Status = @Status,
                StatusName = @StatusName,
                SlideCount = @SlideCount,
                Language = @Language,
                HasInterpretation = @HasInterpretation,
                InterpretationLanguages = @InterpretationLanguages,
                UsePresenterMode = @UsePresenterMode,
                IsVideoCall = @IsVideoCall,
                VideoCallPlatform = @VideoCallPlatform,
                VideoCallUri = @VideoCallUri,
                VideoCallNotes = @VideoCallNotes,
                HasVoting = @HasVoting,
                VotingPlatform = @VotingPlatform,
                VotingUrl = @VotingUrl,
                VotingNotes = @VotingNotes,
                OverrideSpeakerName = @OverrideSpeakerName,
                LastValidationAt = @LastValidationAt,
                LastValidationBy = @LastValidationBy,
                PresentationFileWebUri = @PresentationFileWebUri,
                ThumbnailWebUri = @ThumbnailWebUri,
                AbstractFileWebUri = @AbstractFileWebUri,
                WebLinkUri = @WebLinkUri,
                AudioFileWebUri = @AudioFileWebUri,
                Deleted = @Deleted,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC,
                ModifiedAt = @ModifiedAt,
                ModifiedBy = @ModifiedBy,
                ImportedId = @ImportedId
            WHERE Id = @Id", item);

            // False means no row had this Id. A matched row counts as affected even when its
            // values did not change.
            return rowsAffected > 0;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with Deleted set to 1, so the default-filtered
        /// reads no longer return it, while includeDeleted reads and
        /// GetMaxInternalCodeAsync(eventCode, entityType) still see it.
        /// </summary>
        public async Task<bool> DeleteAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();

            // Only the Unix-seconds timestamp is refreshed; ModifiedAt and ModifiedBy keep their
            // previous values.
            var rowsAffected = await connection.ExecuteAsync(@"
            UPDATE Items
            SET Deleted = 1,
                ModifiedAtUnixUTC = @ModifiedAtUnixUTC
            WHERE Id = @Id",
                new { Id = id, ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });

            // The WHERE clause does not check Deleted, so deleting a row that is already
            // soft-deleted still returns true.
            return rowsAffected > 0;
        }

        /// <summary>
        /// Physically removes the row whatever its Deleted value; afterwards no read, including the
        /// includeDeleted ones, can return it.
        /// </summary>
        public async Task<bool> HardDeleteAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();

            var rowsAffected = await connection.ExecuteAsync(
                "DELETE FROM Items WHERE Id = @Id",
                new { Id = id });

            return rowsAffected > 0;
        }

        public async Task<bool> ExistsAsync(string id)
        {
            using var connection = _dbFactory.CreateConnection();
            // COUNT always yields exactly one row, so QuerySingleAsync cannot fail for an empty
            // result; a soft-deleted Id gives 0 and false.
            var count = await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(1)
            FROM Items
            WHERE Id = @Id AND (Deleted IS NULL OR Deleted = 0)",
                new { Id = id });
            return count > 0;
        }

        /// <summary>
        /// Counts live rows of every entity type in the event.
        /// </summary>
        public async Task<int> GetCountByEventCodeAsync(string eventCode)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QuerySingleAsync<int>(@"
            SELECT COUNT(*)
            FROM Items
            WHERE EventCode = @EventCode AND (Deleted IS NULL OR Deleted = 0)",
                new { EventCode = eventCode });
        }

        /// <summary>
        /// The term is wrapped in % on both sides, so it matches anywhere in Title: "key" matches
        /// "Keynote". Any % or _ inside searchTerm also acts as a LIKE wildcard, and an empty term
        /// becomes "%%", which matches every non-null title.
        /// </summary>
        public async Task<IEnumerable<Item>> SearchByTitleAsync(string eventCode, string searchTerm)
        {
            using var connection = _dbFactory.CreateConnection();
            return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode
              AND (Deleted IS NULL OR Deleted = 0)
              AND Title LIKE @SearchTerm
            ORDER BY Title",
                new { EventCode = eventCode, SearchTerm = $"%{searchTerm}%" });
        }

        /// <summary>
        /// Spans all events. Rows are grouped by event, then entity type, then InternalCode.
        /// </summary>
        public async Task<IEnumerable<Item>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM Items
            WHERE (Deleted IS NULL OR Deleted = 0)
            ORDER BY EventCode, EntityType, InternalCode";

            return await connection.QueryAsync<Item>(sql);
        }
        /// <summary>
        /// The SQL is built only from fixed fragments; entityType still travels as a parameter.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByEntityTypeAsync(
         int entityType,
         bool includeDeleted = false,
         CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT * FROM Items
            WHERE EntityType = @EntityType";

            // The filter must be appended before the ORDER BY fragment below, because SQL does not
            // allow a WHERE condition after ORDER BY.
            if (!includeDeleted)
            {
                sql += " AND (Deleted IS NULL OR Deleted = 0)";
            }

            sql += " ORDER BY EventCode, InternalCode";

            var param = new { EntityType = entityType };

            return await connection.QueryAsync<Item>(sql, param);
        }

        /// <summary>
        /// Counts live rows of this type across all events, whether active or not.
        /// </summary>
        public async Task<int> GetCountByEntityTypeAsync(int entityType, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT COUNT(*)
            FROM Items
            WHERE EntityType = @EntityType AND (Deleted IS NULL OR Deleted = 0)";

            var param = new { EntityType = entityType };

            return await connection.QuerySingleAsync<int>(sql, param);
        }

        /// <summary>
        /// Rows must be active and live. An IsActive value of NULL or 0 is not counted.
        /// </summary>
        public async Task<int> GetActiveCountByEntityTypeAsync(int entityType, CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT COUNT(*)
            FROM Items
            WHERE EntityType = @EntityType
              AND IsActive = 1
              AND (Deleted IS NULL OR Deleted = 0)";

            var param = new { EntityType = entityType };

            return await connection.QuerySingleAsync<int>(sql, param);
        }

        /// <summary>
        /// Counts live rows of one entity type whose start time falls in the half-open range from
        /// startUnix up to but not including endUnix. Consecutive ranges such as 0 to 86400 and
        /// 86400 to 172800 never count the same row twice.
        /// </summary>
        public async Task<int> GetCountByEntityTypeAndDateRangeAsync(
            int entityType,
            long startUnix,
            long endUnix,
            string? eventCode = null,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            // When eventCode is null, the @EventCode IS NULL test is true for every row, so all
            // events are counted; otherwise only that event's rows are. Rows without a start time
            // fail both range comparisons and are not counted.
            var sql = @"
            SELECT COUNT(*)
            FROM Items
            WHERE EntityType = @EntityType
              AND StartDateTimeUnixUTC >= @StartUnix
              AND StartDateTimeUnixUTC < @EndUnix
              AND (@EventCode IS NULL OR EventCode = @EventCode)
              AND (Deleted IS NULL OR Deleted = 0)";

            var param = new
            {
                EntityType = entityType,
                StartUnix = startUnix,
                EndUnix = endUnix,
                EventCode = eventCode
            };

            return await connection.QuerySingleAsync<int>(sql, param);
        }

        /// <summary>
        /// Returns the highest InternalCode for the event and type, or 0 when there are none, so
        /// adding 1 gives 1 for the first item. Soft-deleted rows are included, so a deleted item
        /// with code 12 keeps the result at 12 or higher.
        /// </summary>
        public async Task<int> GetMaxInternalCodeAsync(
            string eventCode,
            int entityType,
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT COALESCE(MAX(InternalCode), 0)
            FROM Items
            WHERE EventCode = @EventCode AND EntityType = @EntityType";

            var param = new
            {
                EventCode = eventCode,
                EntityType = entityType
            };

            return await connection.QuerySingleAsync<int>(sql, param);
        }

        /// <summary>
        /// Inserts through InsertAsync and hands back the caller's instance; nothing generated by
        /// the database is read back into it.
        /// </summary>
        public async Task<Item> CreateAsync(Item item, CancellationToken cancellationToken = default)
        {
            await InsertAsync(item); 
            return item; // Just return it as-is since we already have it
        }

        /// <summary>
        /// With includeDeleted false, the call with only eventCode binds to the one-parameter
        /// overload, because C# overload resolution prefers a candidate that needs no default
        /// arguments; that overload applies the soft-delete filter. With includeDeleted true, the
        /// query here drops the filter but keeps the same ordering.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByEventCodeAsync(
            string eventCode,
            CancellationToken cancellationToken = default,
            bool includeDeleted = false)
        {
            // If includeDeleted, use the query directly
            if (includeDeleted)
            {
                using var connection = _dbFactory.CreateConnection();
                return await connection.QueryAsync<Item>(@"
            SELECT * FROM Items
            WHERE EventCode = @EventCode
            ORDER BY StartDateTimeUnixUTC, InternalCode",
                    new { EventCode = eventCode });
            }

            // Otherwise use the existing simpler method
            return await GetByEventCodeAsync(eventCode);
        }
        /// <summary>
        /// The single-argument call binds to the one-parameter overload, for the same
        /// overload-resolution reason, so the result and ordering are identical.
        /// </summary>
        public async Task<IEnumerable<Item>> GetByParentIdAsync(
         string parentId,
         CancellationToken cancellationToken = default)
        {
            return await GetByParentIdAsync(parentId);
        }

        /// <summary>
        /// Calls the bool-returning UpdateAsync and discards its result, so the same item is
        /// returned even when no row matched its Id.
        /// </summary>
        public async Task<Item> UpdateAsync(Item item, CancellationToken cancellationToken = default)
        {
            await UpdateAsync(item);
            return item;
        }

        /// <summary>
        /// Forwards to the one-parameter DeleteAsync, so this is also a soft delete with the same
        /// true or false meaning.
        /// </summary>
        public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
        {
            return await DeleteAsync(id);
        }

        /// <summary>
        /// Unlike the overload taking eventCode and entityType, this one spans all events and types
        /// and skips soft-deleted rows. ExecuteScalarAsync reads the first column of the first row,
        /// and COALESCE turns an empty table into 0.
        /// </summary>
        public async Task<int> GetMaxInternalCodeAsync(
            CancellationToken cancellationToken = default)
        {
            using var connection = _dbFactory.CreateConnection();

            var sql = @"
            SELECT COALESCE(MAX(InternalCode), 0)
            FROM Items
            WHERE (Deleted IS NULL OR Deleted = 0)";

            return await connection.ExecuteScalarAsync<int>(sql);
        }

    }
}

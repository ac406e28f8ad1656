/*
 * Converts between the generic Item storage entity and PosterDto for items stamped as posters, and
 * applies DTO edits onto an existing Item. ToDto refuses any Item whose EntityType is not Poster,
 * while ToEntity always stamps Poster, so entities it builds pass that check. Integer flags on the
 * entity become bools on the DTO and back, numeric codes become enum values, and Unix times get
 * DateTimeOffset companions. ToDto leaves session title, room name and speaker name null and the
 * speaker and author lists empty. EnrichWithRelatedData fills these from data looked up elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Mapping
{
    /// <summary>
    /// Mapper between Item entity and PosterDto (EntityType=5)
    /// </summary>
    public static class PosterMapper
    {
        /// <summary>
        /// Convert Item entity to PosterDto
        /// </summary>
        public static PosterDto ToDto(this Item entity)
        {
            // Null is rejected first. The EntityType check below then makes every other Item kind
            // fail with an ArgumentException that reports the stored EntityType, so a sequence
            // holding mixed kinds cannot be mapped through here.
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Validate EntityType
            if (entity.EntityType != (int)Enums.EntityType.Poster)
                throw new ArgumentException($"Entity is not a Poster type. EntityType: {entity.EntityType}", nameof(entity));

            // Title becomes an empty string when null, so the DTO title is never null.
            // PlatformName and StatusName prefer the stored name and fall back to the name of the
            // converted enum value; FormatName has no such fallback. NumOfClicks and NumOfRatings
            // turn null into 0, so a stored null comes back as 0 after a round trip through
            // UpdateEntity or ToEntity. ThumbnailWebUri, LiveStreamingPlatform and
            // LiveStreamingUri are numbers on the entity and become their string form here.
            var dto = new PosterDto
            {
                // Identity
                Id = entity.Id,
                InternalCode = entity.InternalCode,
                InternalCodeStr = entity.InternalCodeStr,
                EventCode = entity.EventCode,
                ExternalId = entity.ExternalId,

                // Session Relationships
                SessionId = entity.SessionId,
                SessionTitle = null, // Populated via join
                RoomId = entity.RoomId,
                RoomName = null, // Populated via join

                // Presentation
                Title = entity.Title ?? string.Empty,
                SubTitle = entity.SubTitle,
                Description = entity.Description,
                AbstractText = entity.AbstractText,
                StartDateTimeUnixUTC = entity.StartDateTimeUnixUTC,
                EndDateTimeUnixUTC = entity.EndDateTimeUnixUTC,
                StartDateTime = entity.StartDateTimeUnixUTC.UnixToDateTimeOffset(),
                EndDateTime = entity.EndDateTimeUnixUTC.UnixToDateTimeOffset(),
                Platform = entity.Platform.IntToPlatform(),
                PlatformName = entity.PlatformName ?? entity.Platform.IntToPlatform().GetEnumName(),
                Format = entity.Format.IntToFileFormat(),
                FormatName = entity.FormatName,
                Status = entity.Status.IntToPresentationStatus(),
                StatusName = entity.StatusName ?? entity.Status.IntToPresentationStatus().GetEnumName(),
                PresentationFileWebUri = entity.PresentationFileWebUri,
                AbstractFileWebUri = entity.AbstractFileWebUri,
                ThumbnailWebUri = entity.ThumbnailWebUri?.ToString(),
                SlideCount = entity.SlideCount,

                // Speaker (populated from SpeakerId/OverrideSpeakerName)
                SpeakerId = entity.SpeakerId,
                SpeakerName = null, // Populated in service layer
                Speakers = new List<PersonDto>(),
                Authors = new List<PersonDto>(),
                OverrideSpeakerName = entity.OverrideSpeakerName,

                // Session Categorization
                Theme = entity.Theme,
                Topic = entity.Topic,
                Type = entity.Type,
                Speciality = entity.Speciality,

                // Language
                Language = entity.Language,
                HasInterpretation = entity.HasInterpretation.IntToBool(),
                InterpretationLanguages = entity.InterpretationLanguages,

                // Presentation Mode
                UsePresenterMode = entity.UsePresenterMode.IntToBool(),
                IsCancelled = entity.Cancelled.IntToBool(),
                IsActive = entity.IsActive.IntToBool(),
                Order = entity.Order,

                // Timer Configuration
                TimerShowTimer = entity.TimerShowTimer.IntToBool(),
                TimerTimeInSeconds = entity.TimerTimeInSeconds,
                TimerEndPresentation = entity.TimerEndPresentation.IntToBool(),
                TimerEndPresentationDelayInSeconds = entity.TimerEndPresentationDelayInSeconds,
                TimerShowSpeakerName = entity.TimerShowSpeakerName.IntToBool(),

                // Computer Assignment
                ComputerName = entity.ComputerName,

                // Conflict Detection
                HasConflict = entity.HasConflict.IntToBool(),
                ShowSpeakerConflictsOnPresent = entity.ShowSpeakerConflictsOnPresent.IntToBool(),
                ConflictTitle = entity.ConflictTitle,
                ConflictText = entity.ConflictText,

                // Recording & Streaming
                Record = entity.Record.IntToBool(),
                RecordAuthorisation = entity.RecordAuthorisation.IntToBool(),
                IsLiveStreamed = entity.IsLiveStreamed.IntToBool(),
                LiveStreamingPlatform = entity.LiveStreamingPlatform?.ToString(),
                LiveStreamingUri = entity.LiveStreamingUri?.ToString(),

                // Publishing & Media
                Publish = entity.Publish.IntToBool(),
                PublishAuthorisation = entity.PublishAuthorisation.IntToBool(),
                HasAudio = entity.HasAudio.IntToBool(),
                HasVideo = entity.HasVideo.IntToBool(),

                // Video Conference
                IsVideoCall = entity.IsVideoCall.IntToBool(),
                VideoCallPlatform = entity.VideoCallPlatform,
                VideoCallUri = entity.VideoCallUri,

                // Voting & Interaction
                HasVoting = entity.HasVoting.IntToBool(),
                VotingPlatform = entity.VotingPlatform,
                VotingUrl = entity.VotingUrl,
                NumOfClicks = entity.NumOfClicks ?? 0,
                NumOfRatings = entity.NumOfRatings ?? 0,
                Rating = entity.Rating,

                // Operational Status
                LastValidationAt = entity.LastValidationAt.UnixToDateTimeOffset(),
                LastValidationBy = entity.LastValidationBy,

                // Audit Fields
                IsDeleted = entity.Deleted.IntToBool(),
                CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
                ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
                CreatedAt = MappingExtensions.UnixToDateTimeOffset(entity.CreatedAtUnixUTC) ?? DateTimeOffset.UtcNow,
                ModifiedAt = MappingExtensions.UnixToDateTimeOffset(entity.ModifiedAtUnixUTC) ?? DateTimeOffset.UtcNow,
                CreatedBy = entity.CreatedBy,
                ModifiedBy = entity.ModifiedBy
            };

            return dto;
        }

        /// <summary>
        /// Convert collection of Item entities to collection of PosterDtos
        /// </summary>
        public static IEnumerable<PosterDto> ToDto(this IEnumerable<Item> entities)
        {
            // Null input yields an empty sequence. Mapping is deferred, so an Item of another kind
            // or a null element throws only when the result is enumerated, which may be far from
            // this call. Calling ToList on the result brings such an error to the caller at once.
            if (entities == null) return Enumerable.Empty<PosterDto>();
            return entities.Select(ToDto);
        }

        /// <summary>
        /// Convert PosterDto to Item entity
        /// </summary>
        public static Item ToEntity(this PosterDto dto, string? currentUser = null)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // One clock read serves both the creation fallback and the modified time, so a new
            // poster without a creation time gets equal created and modified values.
            var currentTimestamp = MappingExtensions.GetCurrentUnixTimestamp();

            // A blank Id gets a new GUID string, and EntityType is forced to Poster. Start and end
            // take the DTO's Unix value when it is set and only otherwise convert the
            // DateTimeOffset. If both are set and disagree, the Unix value wins: with
            // StartDateTimeUnixUTC 1000, StartDateTime is ignored. Format stays null when the DTO
            // has none, while Platform and Status are always converted. The thumbnail and
            // live-streaming strings go through SafeParseInt because the entity holds them as
            // numbers. Creation time is kept only when above 0, and modified time is always now.
            var entity = new Item
            {
                // Identity
                Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
                InternalCode = dto.InternalCode,
                InternalCodeStr = dto.InternalCodeStr,
                EventCode = dto.EventCode,
                EntityType = (int)EntityType.Poster,
                EntityTypeName = Enums.EntityType.Poster.ToString(),
                ExternalId = dto.ExternalId,

                // Session Relationships
                SessionId = dto.SessionId,
                RoomId = dto.RoomId,

                // Presentation
                Title = dto.Title,
                SubTitle = dto.SubTitle,
                Description = dto.Description,
                AbstractText = dto.AbstractText,
                StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.StartDateTime),
                EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.EndDateTime),
                Platform = MappingExtensions.EnumToInt(dto.Platform),
                PlatformName = dto.PlatformName,
                Format = dto.Format.HasValue ? MappingExtensions.EnumToInt(dto.Format.Value) : (int?)null,
                FormatName = dto.FormatName,
                Status = MappingExtensions.EnumToInt(dto.Status),
                StatusName = dto.StatusName,
                PresentationFileWebUri = dto.PresentationFileWebUri,
                AbstractFileWebUri = dto.AbstractFileWebUri,
                ThumbnailWebUri = MappingExtensions.SafeParseInt(dto.ThumbnailWebUri),
                SlideCount = dto.SlideCount,

                // Speaker (primary speaker from SpeakerId)
                SpeakerId = dto.SpeakerId,
                OverrideSpeakerName = dto.OverrideSpeakerName,

                // Session Categorization
                Theme = dto.Theme,
                Topic = dto.Topic,
                Type = dto.Type,
                Speciality = dto.Speciality,

                // Language
                Language = dto.Language,
                HasInterpretation = dto.HasInterpretation.BoolToInt(),
                InterpretationLanguages = dto.InterpretationLanguages,

                // Presentation Mode
                UsePresenterMode = dto.UsePresenterMode.BoolToInt(),
                Cancelled = dto.IsCancelled.BoolToInt(),
                IsActive = dto.IsActive.BoolToInt(),
                Order = dto.Order,

                // Timer Configuration
                TimerShowTimer = dto.TimerShowTimer.BoolToInt(),
                TimerTimeInSeconds = dto.TimerTimeInSeconds,
                TimerEndPresentation = dto.TimerEndPresentation.BoolToInt(),
                TimerEndPresentationDelayInSeconds = dto.TimerEndPresentationDelayInSeconds,
                TimerShowSpeakerName = dto.TimerShowSpeakerName.BoolToInt(),

                // Computer Assignment
                ComputerName = dto.ComputerName,

                // Conflict Detection
                HasConflict = dto.HasConflict.BoolToInt(),
                ShowSpeakerConflictsOnPresent = dto.ShowSpeakerConflictsOnPresent.BoolToInt(),
                ConflictTitle = dto.ConflictTitle,
                ConflictText = dto.ConflictText,

                // Recording & Streaming
                Record = dto.Record.BoolToInt(),
                RecordAuthorisation = dto.RecordAuthorisation.BoolToInt(),
                IsLiveStreamed = dto.IsLiveStreamed.BoolToInt(),
                LiveStreamingPlatform = MappingExtensions.SafeParseInt(dto.LiveStreamingPlatform),
                LiveStreamingUri = MappingExtensions.SafeParseInt(dto.LiveStreamingUri),

                // Publishing & Media
                Publish = dto.Publish.BoolToInt(),
                PublishAuthorisation = dto.PublishAuthorisation.BoolToInt(),
                HasAudio = dto.HasAudio.BoolToInt(),
                HasVideo = dto.HasVideo.BoolToInt(),

                // Video Conference
                IsVideoCall = dto.IsVideoCall.BoolToInt(),
                VideoCallPlatform = dto.VideoCallPlatform,
                VideoCallUri = dto.VideoCallUri,

                // Voting & Interaction
                HasVoting = dto.HasVoting.BoolToInt(),
                VotingPlatform = dto.VotingPlatform,
                VotingUrl = dto.VotingUrl,
                NumOfClicks = dto.NumOfClicks,
                NumOfRatings = dto.NumOfRatings,
                Rating = dto.Rating,

                // Operational Status
                LastValidationAt = MappingExtensions.DateTimeOffsetToUnix(dto.LastValidationAt),
                LastValidationBy = dto.LastValidationBy,

                // Audit Fields
                Deleted = dto.IsDeleted.BoolToInt(),
                CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : currentTimestamp,
                ModifiedAtUnixUTC = currentTimestamp,
                CreatedBy = dto.CreatedBy ?? currentUser,
                ModifiedBy = currentUser
            };

            return entity;
        }

        /// <summary>
        /// Update existing Item entity from PosterDto
        /// </summary>
        public static void UpdateEntity(Item entity, PosterDto dto, string? currentUser = null, bool preserveTimestamp = false)
        {
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // Update context

            entity.EventCode = dto.EventCode;
            // EventCode above and ExternalId are overwritten. Id, InternalCode, EntityType,
            // CreatedAtUnixUTC and CreatedBy are never touched here, so this method cannot change
            // an item's key or turn it into another kind.
            entity.ExternalId = dto.ExternalId;

            // Only update InternalCodeStr if provided (allows external systems to set custom codes)
            // If dto.InternalCodeStr is null/empty, preserve existing value
            if (!string.IsNullOrWhiteSpace(dto.InternalCodeStr))
            {
                entity.InternalCodeStr = dto.InternalCodeStr;
            }

            // Update session relationships and presentation
            entity.SessionId = dto.SessionId;
            entity.RoomId = dto.RoomId;
            // Title is copied without the empty-string fallback that ToDto applies, so a null
            // title in the DTO is stored as null.
            entity.Title = dto.Title;
            entity.SubTitle = dto.SubTitle;
            entity.Description = dto.Description;
            entity.AbstractText = dto.AbstractText;
            // Same precedence as ToEntity: the Unix field wins over the DateTimeOffset when both
            // are set.
            entity.StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.StartDateTime);
            entity.EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.EndDateTime);
            entity.Platform = MappingExtensions.EnumToInt(dto.Platform);
            entity.PlatformName = dto.PlatformName;
            // A missing Format clears the stored format rather than keeping the old one. The same
            // holds for every field in this method, since all are overwritten, nulls included.
            entity.Format = dto.Format.HasValue ? MappingExtensions.EnumToInt(dto.Format.Value) : (int?)null;
            entity.FormatName = dto.FormatName;
            entity.Status = MappingExtensions.EnumToInt(dto.Status);
            entity.StatusName = dto.StatusName;
            entity.PresentationFileWebUri = dto.PresentationFileWebUri;
            entity.AbstractFileWebUri = dto.AbstractFileWebUri;
            // The DTO carries this as text; SafeParseInt turns it back into the entity's number,
            // the reverse of the ToString used in ToDto.
            entity.ThumbnailWebUri = MappingExtensions.SafeParseInt(dto.ThumbnailWebUri);
            entity.SlideCount = dto.SlideCount;

            // Update speaker (SpeakerId only)
            entity.SpeakerId = dto.SpeakerId;
            // Only the primary SpeakerId and the override name are stored; the Speakers and
            // Authors lists on the DTO are not written to the entity.
            entity.OverrideSpeakerName = dto.OverrideSpeakerName;

            // Update categorization
            entity.Theme = dto.Theme;
            entity.Topic = dto.Topic;
            entity.Type = dto.Type;
            entity.Speciality = dto.Speciality;

            // Update language fields
            entity.Language = dto.Language;
            entity.HasInterpretation = dto.HasInterpretation.BoolToInt();
            entity.InterpretationLanguages = dto.InterpretationLanguages;

            // Update presentation mode
            entity.UsePresenterMode = dto.UsePresenterMode.BoolToInt();
            entity.Cancelled = dto.IsCancelled.BoolToInt();
            entity.IsActive = dto.IsActive.BoolToInt();
            entity.Order = dto.Order;

            // Update timer
            entity.TimerShowTimer = dto.TimerShowTimer.BoolToInt();
            // Timer durations are copied with no range check, so a zero or negative value reaches
            // the entity unchanged.
            entity.TimerTimeInSeconds = dto.TimerTimeInSeconds;
            entity.TimerEndPresentation = dto.TimerEndPresentation.BoolToInt();
            entity.TimerEndPresentationDelayInSeconds = dto.TimerEndPresentationDelayInSeconds;
            entity.TimerShowSpeakerName = dto.TimerShowSpeakerName.BoolToInt();

            // Update computer assignment
            entity.ComputerName = dto.ComputerName;

            // Update conflict detection
            entity.HasConflict = dto.HasConflict.BoolToInt();
            entity.ShowSpeakerConflictsOnPresent = dto.ShowSpeakerConflictsOnPresent.BoolToInt();
            entity.ConflictTitle = dto.ConflictTitle;
            entity.ConflictText = dto.ConflictText;

            // Update recording & streaming
            entity.Record = dto.Record.BoolToInt();
            entity.RecordAuthorisation = dto.RecordAuthorisation.BoolToInt();
            entity.IsLiveStreamed = dto.IsLiveStreamed.BoolToInt();
            // As with the thumbnail, these two text values are parsed into the entity's numeric
            // columns.
            entity.LiveStreamingPlatform = MappingExtensions.SafeParseInt(dto.LiveStreamingPlatform);
            entity.LiveStreamingUri = MappingExtensions.SafeParseInt(dto.LiveStreamingUri);

            // Update publishing & media
            entity.Publish = dto.Publish.BoolToInt();
            entity.PublishAuthorisation = dto.PublishAuthorisation.BoolToInt();
            entity.HasAudio = dto.HasAudio.BoolToInt();
            entity.HasVideo = dto.HasVideo.BoolToInt();

            // Update video conference
            entity.IsVideoCall = dto.IsVideoCall.BoolToInt();
            entity.VideoCallPlatform = dto.VideoCallPlatform;
            entity.VideoCallUri = dto.VideoCallUri;

            // Update voting & interaction
            entity.HasVoting = dto.HasVoting.BoolToInt();
            entity.VotingPlatform = dto.VotingPlatform;
            entity.VotingUrl = dto.VotingUrl;
            // Counts are copied as they are, so a DTO produced by ToDto writes 0 where the entity
            // held null.
            entity.NumOfClicks = dto.NumOfClicks;
            entity.NumOfRatings = dto.NumOfRatings;
            entity.Rating = dto.Rating;

            // Update operational status
            entity.LastValidationAt = MappingExtensions.DateTimeOffsetToUnix(dto.LastValidationAt);
            entity.LastValidationBy = dto.LastValidationBy;

            // Update audit fields
            entity.Deleted = dto.IsDeleted.BoolToInt();
            // Keeps the DTO's modified time only when preserveTimestamp is true and that value is
            // above 0; otherwise it becomes now. ModifiedBy below takes currentUser even when it
            // is null.
            entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0 
                ? dto.ModifiedAtUnixUTC 
                : MappingExtensions.GetCurrentUnixTimestamp();
            entity.ModifiedBy = currentUser;
        }

        /// <summary>
        /// Enrich DTO with related data (session, room, speaker names)
        /// </summary>
        public static void EnrichWithRelatedData(this PosterDto dto, 
            string? sessionTitle = null,
            string? roomName = null,
            string? speakerName = null,
            List<PersonDto>? speakers = null,
            List<PersonDto>? authors = null)
        {
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // Each call replaces all five related fields, so an omitted argument resets its field
            // to null or to an empty list. Enriching in several partial calls therefore loses
            // earlier values. Null lists become new empty lists, so Speakers and Authors are never
            // null after this method.
            dto.SessionTitle = sessionTitle;
            dto.RoomName = roomName;
            dto.SpeakerName = speakerName;
            dto.Speakers = speakers ?? new List<PersonDto>();
            dto.Authors = authors ?? new List<PersonDto>();
        }
    }
}

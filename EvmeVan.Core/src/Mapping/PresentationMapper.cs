/*
 * Converts a presentation's stored Item row to PresentationDto and back. ToDto reads a single
 * Item, rejecting any other entity type, turns int flags into bools and Unix seconds into
 * DateTimeOffset values, and leaves the session, room and speaker fields empty.
 * EnrichWithRelatedData fills those fields afterwards from values the caller has already looked
 * up. ToEntity builds a new row with EntityType forced to Presentation, while UpdateEntity writes
 * a DTO onto an existing row in place. Both write paths make the session the parent and stamp the
 * modification time and the user.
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
    /// Mapper between Item entity and PresentationDto (EntityType=4). Plain static methods, not
    /// extensions: PosterMapper already extends Item with ToDto, and callers import both.
    /// </summary>
    public static class PresentationMapper
    {
        /// <summary>
        /// Convert Item entity to PresentationDto
        /// </summary>
        public static PresentationDto ToDto(Item entity)
        {
            // A null row is a caller error and throws at once. A row of another kind, such as a
            // poster (EntityType.Poster), is rejected by the type check below instead of being
            // half-mapped.
            if (entity == null) throw new ArgumentNullException(nameof(entity));

            // Validate EntityType
            if (entity.EntityType != (int)Enums.EntityType.Presentation)
                throw new ArgumentException($"Entity is not a Presentation type. EntityType: {entity.EntityType}", nameof(entity));

            // SessionTitle, RoomName, SpeakerName, SpeakerPhotoUri, Speakers and Authors start
            // empty, and EnrichWithRelatedData fills them.
            var dto = new PresentationDto
            {
                // Identity
                Id = entity.Id,
                InternalCode = entity.InternalCode,
                InternalCodeStr = entity.InternalCodeStr,
                EventCode = entity.EventCode,
                ExternalId = entity.ExternalId,
                ExternalId2 = entity.ExternalId2,
                ExternalId3 = entity.ExternalId3,
                ExternalId4 = entity.ExternalId4,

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

                SpeakerId = entity.SpeakerId,
                SpeakerName = null, // Populated in service layer
                SpeakerPhotoUri = null, // Populated in service layer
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

            // The DTO is built from the row alone, with no lookups. Derived values fall back
            // rather than fail: a null Title becomes an empty string, null NumOfClicks and
            // NumOfRatings become 0, a missing PlatformName or StatusName takes the enum's name,
            // and a CreatedAt or ModifiedAt that cannot be converted becomes the current time.
            return dto;
        }

        /// <summary>
        /// Convert collection of Item entities to collection of PresentationDtos
        /// </summary>
        public static IEnumerable<PresentationDto> ToDto(IEnumerable<Item> entities)
        {
            // Unlike the single-row overload, a null collection yields an empty sequence instead
            // of throwing.
            if (entities == null) return Enumerable.Empty<PresentationDto>();
            // Select is deferred, so each row is mapped only when the result is enumerated. A
            // non-presentation row therefore throws its ArgumentException during enumeration, not
            // when this method returns. The ToDto method group binds to the Item overload above.
            return entities.Select(ToDto);
        }

        /// <summary>
        /// Convert PresentationDto to Item entity
        /// </summary>
        public static Item ToEntity(PresentationDto dto, string? currentUser = null)
        {
            // A null DTO throws. Every other missing value falls back to a default in the
            // initializer below.
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // The clock is read once, so a new row whose DTO has no positive CreatedAtUnixUTC gets
            // the same value in CreatedAtUnixUTC and ModifiedAtUnixUTC. For example, a DTO with
            // CreatedAtUnixUTC 0 gives both fields this one timestamp.
            var currentTimestamp = MappingExtensions.GetCurrentUnixTimestamp();

            // EntityType is always set to Presentation here. A stored Unix start or end time
            // wins, and the DateTimeOffset form is converted only when it is null.
            var entity = new Item
            {
                // Identity
                Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
                InternalCode = dto.InternalCode,
                InternalCodeStr = dto.InternalCodeStr,
                EventCode = dto.EventCode,
                EntityType = (int)EntityType.Presentation,
                EntityTypeName = Enums.EntityType.Presentation.ToString(),
                ExternalId = dto.ExternalId,
                ExternalId2 = dto.ExternalId2,
                ExternalId3 = dto.ExternalId3,
                ExternalId4 = dto.ExternalId4,

                // Session Relationships: the session is also the parent, as SessionService sets both
                SessionId = dto.SessionId,
                ParentId = dto.SessionId,
                ParentType = string.IsNullOrWhiteSpace(dto.SessionId) ? null : (int)EntityType.Session,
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
                LastValidationAt = dto.LastValidationAt?.ToUnixTimeSeconds(),
                LastValidationBy = dto.LastValidationBy,

                // Audit Fields
                Deleted = dto.IsDeleted.BoolToInt(),
                CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : currentTimestamp,
                ModifiedAtUnixUTC = currentTimestamp,
                CreatedBy = dto.CreatedBy ?? currentUser,
                ModifiedBy = currentUser
            };

            // The row is always new. A blank Id gets a fresh GUID string, CreatedBy falls back to
            // currentUser only when the DTO has none, and ModifiedBy is always currentUser, so it
            // is null when no user is passed.
            return entity;
        }

        /// <summary>
        /// Update existing Item entity from PresentationDto
        /// </summary>
        public static void UpdateEntity(Item entity, PresentationDto dto, string? currentUser = null, bool preserveTimestamp = false)
        {
            // The row is changed in place, and nothing is returned.
            if (entity == null) throw new ArgumentNullException(nameof(entity));
            // UpdateEntity never writes Id, EntityType, EntityTypeName, InternalCode,
            // CreatedAtUnixUTC or CreatedBy, so the stored identity and creation audit survive any
            // update.
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // EventCode and the four external ids are copied as they stand, so a null in the DTO
            // clears the stored value. This differs from InternalCodeStr below.
            entity.EventCode = dto.EventCode;
            entity.ExternalId = dto.ExternalId;
            entity.ExternalId2 = dto.ExternalId2;
            entity.ExternalId3 = dto.ExternalId3;
            entity.ExternalId4 = dto.ExternalId4;

            // A blank code keeps the stored value instead of clearing it.
            if (!string.IsNullOrWhiteSpace(dto.InternalCodeStr))
            {
                // Only a non-blank code replaces the stored one.
                entity.InternalCodeStr = dto.InternalCodeStr;
            }

            // The session and the parent move together, as in ToEntity, so a row's ParentId always
            // equals its SessionId after an update.
            entity.SessionId = dto.SessionId;
            entity.ParentId = dto.SessionId;
            // A blank SessionId clears ParentType to null, while ParentId still takes the blank
            // value. For example, SessionId "" gives ParentId "" and ParentType null.
            entity.ParentType = string.IsNullOrWhiteSpace(dto.SessionId) ? null : (int)EntityType.Session;
            entity.RoomId = dto.RoomId;
            // Title is copied as it stands. A DTO that came from ToDto never carries a null title,
            // because ToDto maps a null title to an empty string.
            entity.Title = dto.Title;
            entity.SubTitle = dto.SubTitle;
            entity.Description = dto.Description;
            entity.AbstractText = dto.AbstractText;
            // The Unix field takes priority over the DateTimeOffset field.
            entity.StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.StartDateTime);
            // When both forms are set and disagree, the Unix value wins. A DTO that still holds
            // the old Unix end time keeps that time even if EndDateTime was changed.
            entity.EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(dto.EndDateTime);
            entity.Platform = MappingExtensions.EnumToInt(dto.Platform);
            entity.PlatformName = dto.PlatformName;
            // A null Format stays null on the row rather than becoming the enum's zero value.
            entity.Format = dto.Format.HasValue ? MappingExtensions.EnumToInt(dto.Format.Value) : (int?)null;
            entity.FormatName = dto.FormatName;
            // Status and Platform are stored as ints, and ToDto converts them back with
            // IntToPresentationStatus and IntToPlatform.
            entity.Status = MappingExtensions.EnumToInt(dto.Status);
            entity.StatusName = dto.StatusName;
            entity.PresentationFileWebUri = dto.PresentationFileWebUri;
            entity.AbstractFileWebUri = dto.AbstractFileWebUri;
            entity.ThumbnailWebUri = MappingExtensions.SafeParseInt(dto.ThumbnailWebUri);
            entity.SlideCount = dto.SlideCount;

            // Update speaker
            entity.SpeakerId = dto.SpeakerId;
            // The override name is stored apart from SpeakerId. The speaker's display name itself
            // is never written to the row.
            entity.OverrideSpeakerName = dto.OverrideSpeakerName;

            // Update categorization
            entity.Theme = dto.Theme;
            entity.Topic = dto.Topic;
            entity.Type = dto.Type;
            entity.Speciality = dto.Speciality;

            // Update language fields
            entity.Language = dto.Language;
            // Each bool flag is stored as an int through BoolToInt, and ToDto reverses the
            // conversion with IntToBool.
            entity.HasInterpretation = dto.HasInterpretation.BoolToInt();
            entity.InterpretationLanguages = dto.InterpretationLanguages;

            // Update presentation mode
            entity.UsePresenterMode = dto.UsePresenterMode.BoolToInt();
            entity.Cancelled = dto.IsCancelled.BoolToInt();
            entity.IsActive = dto.IsActive.BoolToInt();
            // Order is copied as it stands, with no renumbering of the session's other
            // presentations.
            entity.Order = dto.Order;

            // Update timer
            entity.TimerShowTimer = dto.TimerShowTimer.BoolToInt();
            entity.TimerTimeInSeconds = dto.TimerTimeInSeconds;
            entity.TimerEndPresentation = dto.TimerEndPresentation.BoolToInt();
            // Timer seconds are copied unchecked, so a zero or negative delay reaches the row as
            // given.
            entity.TimerEndPresentationDelayInSeconds = dto.TimerEndPresentationDelayInSeconds;
            entity.TimerShowSpeakerName = dto.TimerShowSpeakerName.BoolToInt();

            // Update computer assignment
            entity.ComputerName = dto.ComputerName;

            // Update conflict detection
            entity.HasConflict = dto.HasConflict.BoolToInt();
            entity.ShowSpeakerConflictsOnPresent = dto.ShowSpeakerConflictsOnPresent.BoolToInt();
            entity.ConflictTitle = dto.ConflictTitle;
            // Conflict title and text are copied independently of HasConflict, so they can remain
            // set while the flag is false.
            entity.ConflictText = dto.ConflictText;

            // Update recording & streaming
            entity.Record = dto.Record.BoolToInt();
            entity.RecordAuthorisation = dto.RecordAuthorisation.BoolToInt();
            entity.IsLiveStreamed = dto.IsLiveStreamed.BoolToInt();
            entity.LiveStreamingPlatform = MappingExtensions.SafeParseInt(dto.LiveStreamingPlatform);
            entity.LiveStreamingUri = MappingExtensions.SafeParseInt(dto.LiveStreamingUri);

            // Update publishing & media
            entity.Publish = dto.Publish.BoolToInt();
            // Publish and its authorisation are separate flags, and each is written from its own
            // DTO value.
            entity.PublishAuthorisation = dto.PublishAuthorisation.BoolToInt();
            entity.HasAudio = dto.HasAudio.BoolToInt();
            entity.HasVideo = dto.HasVideo.BoolToInt();

            // Update video conference
            entity.IsVideoCall = dto.IsVideoCall.BoolToInt();
            // Video call platform and URI are copied as strings, independently of IsVideoCall.
            entity.VideoCallPlatform = dto.VideoCallPlatform;
            entity.VideoCallUri = dto.VideoCallUri;

            // Update voting & interaction
            entity.HasVoting = dto.HasVoting.BoolToInt();
            entity.VotingPlatform = dto.VotingPlatform;
            entity.VotingUrl = dto.VotingUrl;
            // Counts are copied as they stand. Because ToDto maps null counts to 0, a row read and
            // written back stores 0 where it held null.
            entity.NumOfClicks = dto.NumOfClicks;
            entity.NumOfRatings = dto.NumOfRatings;
            entity.Rating = dto.Rating;

            // Update operational status
            entity.LastValidationAt = dto.LastValidationAt?.ToUnixTimeSeconds();
            // The validation time just above is stored as whole Unix seconds, so any fraction of a
            // second is lost, and a null time stays null.
            entity.LastValidationBy = dto.LastValidationBy;

            // Update audit fields
            entity.Deleted = dto.IsDeleted.BoolToInt();
            // A positive DTO time is kept only when preserveTimestamp is set.
            entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0 
                ? dto.ModifiedAtUnixUTC 
                : MappingExtensions.GetCurrentUnixTimestamp();
            // ModifiedBy is overwritten even with a null currentUser, while CreatedBy is left
            // untouched.
            entity.ModifiedBy = currentUser;
        }

        /// <summary>
        /// Enrich DTO with related data (session, room, speaker names)
        /// </summary>
        public static void EnrichWithRelatedData(PresentationDto dto,
            string? sessionTitle = null,
            string? roomName = null,
            string? speakerName = null,
            string? speakerPhotoUri = null,
            List<PersonDto>? speakers = null,
            List<PersonDto>? authors = null)
        {
            // Only a null DTO throws. Every argument left out clears its field.
            if (dto == null) throw new ArgumentNullException(nameof(dto));

            // Every field is overwritten, so calling this method with only some arguments sets the
            // omitted names to null, even if they were filled before.
            dto.SessionTitle = sessionTitle;
            dto.RoomName = roomName;
            dto.SpeakerName = speakerName;
            dto.SpeakerPhotoUri = speakerPhotoUri;
            // A null list becomes a new empty list, so Speakers and Authors are never null after
            // this call. A list that is passed in is assigned by reference, so the DTO and the
            // caller share the same list instance.
            dto.Speakers = speakers ?? new List<PersonDto>();
            dto.Authors = authors ?? new List<PersonDto>();
        }
    }
}

using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

using EvmeVan.Data.Entities;

using System;
using System.Collections.Generic;
using System.Linq;


namespace EvmeVan.Core.Mapping;

/// <summary>
/// Mapper for Event entities.
/// Converts between EventDto (API) and Item entity (Database) with EntityType = Event.
/// 
/// IMPORTANT: Events are stored as Item entities with EntityType = Event (1).
/// This mapper handles the translation between the unified Item model and
/// the Event-specific DTO used by the API layer.
/// </summary>
public static class EventMapper
{
    /// <summary>
    /// Maps an Item entity to an EventDto.
    /// Entity must have EntityType = Event.
    /// </summary>
    public static EventDto ToDto(Item entity)
    {
        // Only Event rows (EntityType = Event) may be mapped; any other item type is rejected
        // rather than half-mapped.
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        if (entity.EntityType != (int)EntityType.Event)
            throw new ArgumentException(
                $"Entity is not an Event type. EntityType: {entity.EntityType}",
                nameof(entity));

        // Missing or non-positive timestamps become the current time in the date fields but 0 in
        // the Unix fields, so the two forms of one date can disagree.
        var dto = new EventDto
        {
            Id = entity.Id,
            InternalCode = entity.InternalCode,
            EventCode = entity.EventCode,
            ExternalId = entity.ExternalId,
            ExternalId2 = entity.ExternalId2,
            ExternalId3 = entity.ExternalId3,
            ExternalId4 = entity.ExternalId4,

            Title = entity.Title ?? string.Empty,
            Description = entity.Description,
            SubTitle = entity.SubTitle,

            // Unix dates
            StartDateTimeUnixUTC = entity.StartDateTimeUnixUTC ?? 0,
            EndDateTimeUnixUTC = entity.EndDateTimeUnixUTC ?? 0,

            // Computed DateTimeOffset
            StartDate = MappingExtensions.UnixToDateTimeOffset(entity.StartDateTimeUnixUTC) ?? DateTimeOffset.UtcNow,
            EndDate = MappingExtensions.UnixToDateTimeOffset(entity.EndDateTimeUnixUTC) ?? DateTimeOffset.UtcNow,

            TimeZone = entity.TimeZone ?? "UTC",
            Location = entity.Description, // Location is taken from Description

            Theme = entity.Theme,
            Colour1 = entity.Colour1,
            Colour2 = entity.Colour2,

            IsActive = MappingExtensions.IntToBool(entity.IsActive),
            Deleted = MappingExtensions.IntToBool(entity.Deleted),

            // Counts start at 0; see EnrichWithCounts
            RoomCount = 0,
            SessionCount = 0,
            PresentationCount = 0,
            ParticipantCount = 0,

            Organisation = entity.Collaboration,
            Sponsor = entity.Sponsor,
            WebLinkUri = entity.WebLinkUri,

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
    /// Maps a collection of Item entities to EventDtos.
    /// </summary>
    public static IEnumerable<EventDto> ToDto(IEnumerable<Item> entities)
    {
        // A null collection yields an empty result rather than throwing; the mapping itself is
        // lazy and runs on enumeration.
        if (entities == null)
            return Enumerable.Empty<EventDto>();

        return entities.Select(ToDto);
    }

    /// <summary>
    /// Maps an EventDto to an Item entity.
    /// Always sets EntityType = Event.
    /// </summary>
    public static Item ToEntity(EventDto dto, string? currentUser = null)
    {
        if (dto == null)
            throw new ArgumentNullException(nameof(dto));

        // One timestamp is read and reused so the created and modified times of a new item match
        // exactly.
        var now = MappingExtensions.GetCurrentUnixTimestamp();

        // InternalCode is set only here; UpdateEntity leaves it unchanged.
        return new Item
        {
            Id = string.IsNullOrWhiteSpace(dto.Id)
                ? MappingExtensions.NewGuidString()
                : dto.Id,

            InternalCode = dto.InternalCode,
            EventCode = dto.EventCode,
            EntityType = (int)EvmeVan.Core.Enums.EntityType.Event,
            EntityTypeName = EvmeVan.Core.Enums.EntityType.Event.ToString(),

            ExternalId = dto.ExternalId,
            ExternalId2 = dto.ExternalId2,
            ExternalId3 = dto.ExternalId3,
            ExternalId4 = dto.ExternalId4,

            Title = dto.Title,
            SubTitle = dto.SubTitle,
            Description = dto.Description,

            // Convert DateTimeOffset to Unix
            StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC > 0
                ? dto.StartDateTimeUnixUTC
                : MappingExtensions.DateTimeOffsetToUnix(dto.StartDate),
            EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC > 0
                ? dto.EndDateTimeUnixUTC
                : MappingExtensions.DateTimeOffsetToUnix(dto.EndDate),

            TimeZone = dto.TimeZone,

            Theme = dto.Theme,
            Colour1 = dto.Colour1,
            Colour2 = dto.Colour2,

            IsActive = MappingExtensions.BoolToInt(dto.IsActive),
            Deleted = MappingExtensions.BoolToInt(dto.Deleted),

            Collaboration = dto.Organisation,
            Sponsor = dto.Sponsor,
            WebLinkUri = dto.WebLinkUri,

            CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : now,
            ModifiedAtUnixUTC = now,

            CreatedBy = dto.CreatedBy ?? currentUser,
            ModifiedBy = currentUser
        };
    }

    /// <summary>
    /// Updates an existing Item entity with values from an EventDto.
    /// Useful for update operations to preserve EF Core change tracking.
    /// CreatedAt and original created by are not updated.
    /// </summary>
    public static void UpdateEntity(
        Item entity,
        EventDto dto,
        string? currentUser = null,
        bool preserveTimestamp = false)
    {
        if (entity == null)
            throw new ArgumentNullException(nameof(entity));

        if (dto == null)
            throw new ArgumentNullException(nameof(dto));

        var now = MappingExtensions.GetCurrentUnixTimestamp();

        // Note: Id and EntityType are not updated
        // EntityType must remain 1 (Event) - callers should not change this

        entity.EventCode = dto.EventCode;
        // Every field is overwritten, so a null in the DTO clears the stored value; callers must
        // send a complete DTO.
        entity.ExternalId = dto.ExternalId;
        entity.ExternalId2 = dto.ExternalId2;
        entity.ExternalId3 = dto.ExternalId3;
        entity.ExternalId4 = dto.ExternalId4;

        entity.Title = dto.Title;
        entity.SubTitle = dto.SubTitle;
        entity.Description = dto.Description;

        // Convert DateTimeOffset to Unix
        entity.StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC > 0
            ? dto.StartDateTimeUnixUTC
            : MappingExtensions.DateTimeOffsetToUnix(dto.StartDate);
        entity.EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC > 0
            ? dto.EndDateTimeUnixUTC
            : MappingExtensions.DateTimeOffsetToUnix(dto.EndDate);

        entity.TimeZone = dto.TimeZone;

        entity.Theme = dto.Theme;
        entity.Colour1 = dto.Colour1;
        entity.Colour2 = dto.Colour2;

        entity.IsActive = MappingExtensions.BoolToInt(dto.IsActive);
        entity.Deleted = MappingExtensions.BoolToInt(dto.Deleted);

        entity.Collaboration = dto.Organisation;
        entity.Sponsor = dto.Sponsor;
        entity.WebLinkUri = dto.WebLinkUri;

        // The DTO's modified time is kept only when the caller asks and it is positive; otherwise
        // it is now.
        entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0
            ? dto.ModifiedAtUnixUTC
            : now;

        // A null current user clears ModifiedBy.
        entity.ModifiedBy = currentUser;

        // Note: EntityType is NOT updated - must remain as Event
    }

    /// <summary>
    /// Enriches an EventDto with count properties from query results.
    /// Used when querying events with aggregated counts.
    /// </summary>
    public static void EnrichWithCounts(
        EventDto dto,
        int roomCount,
        int sessionCount,
        int presentationCount,
        int participantCount)
    {
        if (dto == null)
            throw new ArgumentNullException(nameof(dto));

        // The counts are written as given, with no check for negatives.
        dto.RoomCount = roomCount;
        dto.SessionCount = sessionCount;
        dto.PresentationCount = presentationCount;
        dto.ParticipantCount = participantCount;
    }
}

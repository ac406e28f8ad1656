/*
 * Maps Session DTOs onto generic Item rows whose EntityType marks them as sessions. On the row,
 * booleans are 0/1 integers. ToDto refuses any Item of another type and turns the integers into
 * bools. It leaves RoomName and PresentationCount empty, so the caller fills them afterwards with
 * EnrichWithRelatedData. ToEntity builds a new row from the DTO and stamps the Session type.
 * UpdateEntity changes an existing row in place and leaves its identity, type, event code and
 * creation data alone. ToMinimalDto is a short read that skips the type check.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Mapping;

/// <summary>
/// Maps Session entities (Item with EntityType=3) to SessionDto (DTO) and vice versa.
/// 
/// NOTE: Sessions are stored as generic items with EntityType=3.
/// This mapper bridges the gap between the unified entity model and the domain-specific DTO.
/// All timestamps are Unix seconds (Integer). Booleans are Integer 0/1 in DB; DTOs use bool.
/// </summary>
public static class SessionMapper
{
	public static SessionDto ToDto(Item entity)
	{
		if (entity is null) throw new ArgumentNullException(nameof(entity));
		// This guard stops other entity types stored in the same table from being read as
		// sessions.
		if (entity.EntityType != (int)EntityType.Session)
			throw new ArgumentException($"Entity is not a Session type. EntityType: {entity.EntityType}", nameof(entity));

		// Title becomes an empty string when the row has none. The start and end DateTimeOffset
		// values are derived from the Unix columns and can be null.
		return new SessionDto
		{
			Id = entity.Id,
			InternalCode = entity.InternalCode,
			InternalCodeStr = entity.InternalCodeStr,
			EventCode = entity.EventCode,
			ExternalId = entity.ExternalId,
			ExternalId2 = entity.ExternalId2,
			ExternalId3 = entity.ExternalId3,
			ExternalId4 = entity.ExternalId4,
			ParentId = entity.ParentId,

			Title = entity.Title ?? string.Empty,
			SubTitle = entity.SubTitle,
			StartDateTimeUnixUTC = entity.StartDateTimeUnixUTC,
			EndDateTimeUnixUTC = entity.EndDateTimeUnixUTC,
			StartDateTime = entity.StartDateTimeUnixUTC.UnixToDateTimeOffset(),
			EndDateTime = entity.EndDateTimeUnixUTC.UnixToDateTimeOffset(),
			RoomId = entity.RoomId,
			RoomName = null, // Populate via repository join
			Theme = entity.Theme,
			Description = entity.Description,
			ModeratorLine1Title = entity.ModeratorLine1Title,
			ModeratorLine2Title = entity.ModeratorLine2Title,
			ModeratorLine3Title = entity.ModeratorLine3Title,
			Type = entity.Type,
			Topic = entity.Topic,
			Speciality = entity.Speciality,
			Sponsor = entity.Sponsor,
			IsCancelled = entity.Cancelled.IntToBool(),
			IsActive = entity.IsActive.IntToBool(),
			Order = entity.Order,
			Colour1 = entity.Colour1,
			Colour2 = entity.Colour2,

			PresentationCount = 0, // Populate via repository join
			IsDeleted = entity.Deleted.IntToBool(),
			CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
			ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
			CreatedAt = entity.CreatedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
			ModifiedAt = entity.ModifiedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
			CreatedBy = entity.CreatedBy,
			ModifiedBy = entity.ModifiedBy
		};
	}

	public static IEnumerable<SessionDto> ToDto(IEnumerable<Item> entities)
	{
		if (entities is null) return Enumerable.Empty<SessionDto>();
		// Deferred: the type check and any exception from it happen only during enumeration.
		return entities.Select(ToDto);
	}

	/// <summary>
	/// The eventCode argument, not dto.EventCode, decides the row's event.
	/// </summary>
	public static Item ToEntity(SessionDto dto, string eventCode, string? currentUser = null)
	{
		if (dto is null) throw new ArgumentNullException(nameof(dto));

		// One timestamp serves as the modification time and, when the DTO has no positive creation
		// time, as the creation time too.
		var now = MappingExtensions.GetCurrentUnixTimestamp();

		// For start and end, a raw Unix value in the DTO wins. For example, StartDateTimeUnixUTC
		// null with StartDateTime set stores the converted DateTimeOffset. CreatedBy falls back to
		// currentUser, while ModifiedBy is always currentUser, even when that is null.
		var entity = new Item
		{
			Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
			InternalCode = dto.InternalCode,
			InternalCodeStr = dto.InternalCodeStr,
			EventCode = eventCode,
			EntityType = (int)EntityType.Session,
			EntityTypeName = EntityType.Session.ToString(),
			ExternalId = dto.ExternalId,
			ExternalId2 = dto.ExternalId2,
			ExternalId3 = dto.ExternalId3,
			ExternalId4 = dto.ExternalId4,
			ParentId = dto.ParentId,
			Title = dto.Title,
			SubTitle = dto.SubTitle,
			StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC ?? dto.StartDateTime.DateTimeOffsetToUnix(),
			EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC ?? dto.EndDateTime.DateTimeOffsetToUnix(),
			RoomId = dto.RoomId,
			Theme = dto.Theme,
			Description = dto.Description,
			ModeratorLine1Title = dto.ModeratorLine1Title,
			ModeratorLine2Title = dto.ModeratorLine2Title,
			ModeratorLine3Title = dto.ModeratorLine3Title,
			Type = dto.Type,
			Topic = dto.Topic,
			Speciality = dto.Speciality,
			Sponsor = dto.Sponsor,
			Cancelled = dto.IsCancelled.BoolToInt(),
			IsActive = dto.IsActive.BoolToInt(),
			Order = dto.Order,
			Colour1 = dto.Colour1,
			Colour2 = dto.Colour2,
			Deleted = dto.IsDeleted.BoolToInt(),
			CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : now,
			ModifiedAtUnixUTC = now,
			CreatedBy = dto.CreatedBy ?? currentUser,
			ModifiedBy = currentUser
		};

		return entity;
	}

	public static void UpdateEntity(Item entity, SessionDto dto, string? currentUser = null, bool preserveTimestamp = false)
	{
		if (entity is null) throw new ArgumentNullException(nameof(entity));
		if (dto is null) throw new ArgumentNullException(nameof(dto));

		// Update fields (ID and EventCode should not change)
		entity.ExternalId = dto.ExternalId;
		// Id, EventCode, EntityType, InternalCode, both creation fields and CreatedBy are never
		// assigned here.
		entity.ExternalId2 = dto.ExternalId2;
		entity.ExternalId3 = dto.ExternalId3;
		entity.ExternalId4 = dto.ExternalId4;
		// InternalCode is server-assigned and immutable — never overwrite with 0 (unassigned)
		if (!string.IsNullOrWhiteSpace(dto.InternalCodeStr))
			entity.InternalCodeStr = dto.InternalCodeStr;
		entity.ParentId = dto.ParentId;
		entity.Title = dto.Title;
		entity.SubTitle = dto.SubTitle;
		// As in ToEntity, a Unix value in the DTO takes precedence over the DateTimeOffset.
		entity.StartDateTimeUnixUTC = dto.StartDateTimeUnixUTC ?? dto.StartDateTime.DateTimeOffsetToUnix();
		entity.EndDateTimeUnixUTC = dto.EndDateTimeUnixUTC ?? dto.EndDateTime.DateTimeOffsetToUnix();
		entity.RoomId = dto.RoomId;
		entity.Theme = dto.Theme;
		entity.Description = dto.Description;
		entity.ModeratorLine1Title = dto.ModeratorLine1Title;
		entity.ModeratorLine2Title = dto.ModeratorLine2Title;
		entity.ModeratorLine3Title = dto.ModeratorLine3Title;
		entity.Type = dto.Type;
		entity.Topic = dto.Topic;
		entity.Speciality = dto.Speciality;
		entity.Sponsor = dto.Sponsor;
		entity.Cancelled = dto.IsCancelled.BoolToInt();
		entity.IsActive = dto.IsActive.BoolToInt();
		entity.Order = dto.Order;
		entity.Colour1 = dto.Colour1;
		entity.Colour2 = dto.Colour2;
		entity.Deleted = dto.IsDeleted.BoolToInt();
		// The incoming modification time is kept only if preserveTimestamp is set and that time is
		// positive. For example, preserveTimestamp true with ModifiedAtUnixUTC 0 still stamps the
		// current time.
		entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0
			? dto.ModifiedAtUnixUTC
			: MappingExtensions.GetCurrentUnixTimestamp();
		// ModifiedBy is overwritten even when currentUser is null.
		entity.ModifiedBy = currentUser;
	}

	/// <summary>
	/// Both values are always overwritten. Calling this with no optional arguments resets RoomName
	/// to null and PresentationCount to 0.
	/// </summary>
	public static void EnrichWithRelatedData(SessionDto dto, string? roomName = null, int presentationCount = 0)
	{
		if (dto is null) throw new ArgumentNullException(nameof(dto));
		dto.RoomName = roomName;
		dto.PresentationCount = presentationCount;
	}

	/// <summary>
	/// Unlike ToDto, this accepts an Item of any EntityType. Only identity, title, times and room
	/// are filled; the other DTO fields keep their defaults.
	/// </summary>
	public static SessionDto ToMinimalDto(Item entity)
	{
		if (entity is null) throw new ArgumentNullException(nameof(entity));

		return new SessionDto
		{
			Id = entity.Id,
			EventCode = entity.EventCode,
			InternalCode = entity.InternalCode,
			Title = entity.Title ?? string.Empty,
			StartDateTime = entity.StartDateTimeUnixUTC.UnixToDateTimeOffset(),
			EndDateTime = entity.EndDateTimeUnixUTC.UnixToDateTimeOffset(),
			RoomId = entity.RoomId,
			CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
			ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
			CreatedAt = entity.CreatedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
			ModifiedAt = entity.ModifiedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow
		};
	}
}

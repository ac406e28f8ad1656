using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Mapping;

/// <summary>
/// Maps Room entities (Item with EntityType=2) to RoomDto and back.
/// 
/// NOTE: Rooms are stored as generic items with EntityType=2. The item has no capacity or
/// location column: Capacity is kept in NumOfClicks (RoomService filters on it), and Location is
/// read from Description, as EventMapper does for events.
/// </summary>
public static class RoomMapper
{
	/// <summary>
	/// Accepts only items whose EntityType is Room. Sessions start empty; see EnrichWithSessions.
	/// </summary>
	public static RoomDto ToDto(Item entity)
	{
		if (entity is null) throw new ArgumentNullException(nameof(entity));
		if (entity.EntityType != (int)EntityType.Room)
			throw new ArgumentException($"Entity is not a Room type. EntityType: {entity.EntityType}", nameof(entity));

		return new RoomDto
		{
			Id = entity.Id,
			InternalCode = entity.InternalCode,
			InternalCodeStr = entity.InternalCodeStr,
			EventCode = entity.EventCode,
			ExternalId = entity.ExternalId,
			ExternalId2 = entity.ExternalId2,
			ExternalId3 = entity.ExternalId3,
			ExternalId4 = entity.ExternalId4,

			Title = entity.Title ?? string.Empty,
			Description = entity.Description,
			Location = entity.Description, // Location is taken from Description
			Capacity = entity.NumOfClicks, // Capacity is stored in NumOfClicks
			ComputerName = entity.ComputerName,
			SessionCount = 0, // Populate via EnrichWithSessions
			IsActive = entity.IsActive.IntToBool(),
			Order = entity.Order,
			Colour1 = entity.Colour1,
			Colour2 = entity.Colour2,

			IsDeleted = entity.Deleted.IntToBool(),
			CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
			ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
			CreatedAt = entity.CreatedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
			ModifiedAt = entity.ModifiedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
			CreatedBy = entity.CreatedBy,
			ModifiedBy = entity.ModifiedBy
		};
	}

	public static IEnumerable<RoomDto> ToDto(IEnumerable<Item> entities)
	{
		if (entities is null) return Enumerable.Empty<RoomDto>();
		return entities.Select(ToDto);
	}

	/// <summary>
	/// Always sets EntityType = Room; created and modified times share one reading of the clock.
	/// </summary>
	public static Item ToEntity(RoomDto dto, string? currentUser = null)
	{
		if (dto is null) throw new ArgumentNullException(nameof(dto));

		var now = MappingExtensions.GetCurrentUnixTimestamp();

		return new Item
		{
			Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
			InternalCode = dto.InternalCode,
			InternalCodeStr = dto.InternalCodeStr,
			EventCode = dto.EventCode,
			EntityType = (int)EntityType.Room,
			EntityTypeName = EntityType.Room.ToString(),
			ExternalId = dto.ExternalId,
			ExternalId2 = dto.ExternalId2,
			ExternalId3 = dto.ExternalId3,
			ExternalId4 = dto.ExternalId4,
			Title = dto.Title,
			Description = dto.Description,
			NumOfClicks = dto.Capacity,
			ComputerName = dto.ComputerName,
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
	}

	/// <summary>
	/// Updates a room in place; Id, EventCode, EntityType, InternalCode and creation fields are
	/// never changed.
	/// </summary>
	public static void UpdateEntity(Item entity, RoomDto dto, string? currentUser = null, bool preserveTimestamp = false)
	{
		if (entity is null) throw new ArgumentNullException(nameof(entity));
		if (dto is null) throw new ArgumentNullException(nameof(dto));

		entity.ExternalId = dto.ExternalId;
		entity.ExternalId2 = dto.ExternalId2;
		entity.ExternalId3 = dto.ExternalId3;
		entity.ExternalId4 = dto.ExternalId4;
		// InternalCode is server-assigned and immutable — a blank code keeps the stored one
		if (!string.IsNullOrWhiteSpace(dto.InternalCodeStr))
			entity.InternalCodeStr = dto.InternalCodeStr;
		entity.Title = dto.Title;
		entity.Description = dto.Description;
		entity.NumOfClicks = dto.Capacity;
		entity.ComputerName = dto.ComputerName;
		entity.IsActive = dto.IsActive.BoolToInt();
		entity.Order = dto.Order;
		entity.Colour1 = dto.Colour1;
		entity.Colour2 = dto.Colour2;
		entity.Deleted = dto.IsDeleted.BoolToInt();
		// With preserveTimestamp set and a positive incoming value, the sender's modification time
		// is kept (a change applied from sync); otherwise it is now.
		entity.ModifiedAtUnixUTC = preserveTimestamp && dto.ModifiedAtUnixUTC > 0
			? dto.ModifiedAtUnixUTC
			: MappingExtensions.GetCurrentUnixTimestamp();
		entity.ModifiedBy = currentUser;
	}

	/// <summary>
	/// Sets the room's sessions and their count as loaded now.
	/// </summary>
	public static void EnrichWithSessions(RoomDto dto, List<SessionDto>? sessions)
	{
		if (dto is null) throw new ArgumentNullException(nameof(dto));
		dto.Sessions = sessions ?? new List<SessionDto>();
		dto.SessionCount = dto.Sessions.Count;
	}
}

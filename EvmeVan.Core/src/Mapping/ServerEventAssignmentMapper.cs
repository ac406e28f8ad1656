/*
 * Converts server-to-event assignments between the stored row and the DTO. The row keeps
 * assignment, unassignment and last-sync times as ISO-8601 text, and creation and modification
 * times as Unix seconds; the DTO carries DateTimeOffset values. ToDto and ToMinimalDto read rows.
 * ToEntity builds a new row, and UpdateEntity overwrites an existing row in place. Every time
 * written goes through UTC and the same "yyyy-MM-ddTHH:mm:ss.fffZ" pattern, so an assignment at
 * 14:30 +02:00 is stored as 12:30:00.000 with a literal trailing Z.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Mapping;

/// <summary>
/// Maps ServerEventAssignment entities to ServerEventAssignmentDto (DTOs) and vice versa.
/// Source of truth is SQLite — timestamps are Iso8601String and Unix seconds; we populate DateTimeOffset
/// convenience properties when needed.
/// </summary>
public static class ServerEventAssignmentMapper
{
    public static ServerEventAssignmentDto ToDto(ServerEventAssignment entity)
    {
        if (entity is null) throw new ArgumentNullException(nameof(entity));

        // AssignedAt, CreatedAt and ModifiedAt fall back to the current time when their conversion
        // yields null, so the DTO never leaves them unset. UnassignedAt and LastSyncDateTime stay
        // null in that case. Both the raw Unix seconds and their DateTimeOffset copies are filled.
        return new ServerEventAssignmentDto
        {
            Id = entity.Id,
            ServerCode = entity.ServerCode,
            EventCode = entity.EventCode,
            Role = entity.Role,
            IsActive = entity.IsActive,
            CanCreateEntities = entity.CanCreateEntities,
            CanSyncEntities = entity.CanSyncEntities,
            CanDeleteEntities = entity.CanDeleteEntities,

            AssignedAt = entity.AssignedAt.Iso8601ToDateTimeOffset() ?? DateTimeOffset.UtcNow,
            AssignedBy = entity.AssignedBy,
            UnassignedAt = entity.UnassignedAt.Iso8601ToDateTimeOffset(),
            UnassignedBy = entity.UnassignedBy,
            LastSyncDateTime = entity.LastSyncDateTime.Iso8601ToDateTimeOffset(),
            LastSyncDirection = entity.LastSyncDirection,
            SyncStatus = entity.SyncStatus,

            CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
            ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,

            CreatedAt = entity.CreatedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
            ModifiedAt = entity.ModifiedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,

            Notes = entity.Notes
        };
    }

    public static IEnumerable<ServerEventAssignmentDto> ToDto(IEnumerable<ServerEventAssignment> entities)
    {
        // A null collection gives an empty sequence instead of throwing. A null element still
        // throws from ToDto, but only when the result is enumerated, because Select is deferred.
        if (entities is null) return Enumerable.Empty<ServerEventAssignmentDto>();
        return entities.Select(ToDto);
    }

    public static ServerEventAssignment ToEntity(
        ServerEventAssignmentDto dto,
        string? currentUser = null)
    {
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        // One clock reading feeds the Unix and text stamps, so a new row's stamps agree to the
        // second.
        var now = DateTimeOffset.UtcNow;
        var nowUnix = now.ToUnixTimeSeconds();
        var nowIso8601 = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        // A blank or whitespace Id gets a fresh GUID string. AssignedBy falls back to currentUser
        // only here; UpdateEntity copies the DTO value as is, even when it is null. Creation time
        // keeps the DTO's value when it is positive. For example, CreatedAtUnixUTC 0 gives the
        // same creation and modification stamps, both now. The modification stamps always take the
        // current time and ignore the DTO.
        var entity = new ServerEventAssignment
        {
            Id = string.IsNullOrWhiteSpace(dto.Id) ? MappingExtensions.NewGuidString() : dto.Id,
            ServerCode = dto.ServerCode,
            EventCode = dto.EventCode,
            Role = dto.Role,
            IsActive = dto.IsActive,
            CanCreateEntities = dto.CanCreateEntities,
            CanSyncEntities = dto.CanSyncEntities,
            CanDeleteEntities = dto.CanDeleteEntities,

            AssignedAt = dto.AssignedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            AssignedBy = dto.AssignedBy ?? currentUser,
            UnassignedAt = dto.UnassignedAt?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            UnassignedBy = dto.UnassignedBy,
            LastSyncDateTime = dto.LastSyncDateTime?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            LastSyncDirection = dto.LastSyncDirection,
            SyncStatus = dto.SyncStatus,

            CreatedAtUnixUTC = dto.CreatedAtUnixUTC > 0 ? dto.CreatedAtUnixUTC : nowUnix,
            CreatedAt = dto.CreatedAtUnixUTC > 0
                ? dto.CreatedAtUnixUTC.UnixToDateTimeOffset()?.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") ?? nowIso8601
                : nowIso8601,
            ModifiedAtUnixUTC = nowUnix,
            ModifiedAt = nowIso8601,

            Notes = dto.Notes
        };

        return entity;
    }

    public static void UpdateEntity(
        ServerEventAssignment entity,
        ServerEventAssignmentDto dto,
        string? currentUser = null)
    {
        if (entity is null) throw new ArgumentNullException(nameof(entity));
        if (dto is null) throw new ArgumentNullException(nameof(dto));

        var now = DateTimeOffset.UtcNow;
        var nowUnix = now.ToUnixTimeSeconds();

        // Id and both creation stamps are left untouched, so the row keeps its identity and
        // original creation time. Every other mapped field, including null ones, replaces the
        // stored value.
        entity.ServerCode = dto.ServerCode;
        entity.EventCode = dto.EventCode;
        entity.Role = dto.Role;
        entity.IsActive = dto.IsActive;
        entity.CanCreateEntities = dto.CanCreateEntities;
        entity.CanSyncEntities = dto.CanSyncEntities;
        entity.CanDeleteEntities = dto.CanDeleteEntities;
        entity.AssignedAt = dto.AssignedAt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        entity.AssignedBy = dto.AssignedBy;
        entity.UnassignedAt = dto.UnassignedAt?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        entity.UnassignedBy = dto.UnassignedBy;
        entity.LastSyncDateTime = dto.LastSyncDateTime?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        entity.LastSyncDirection = dto.LastSyncDirection;
        entity.SyncStatus = dto.SyncStatus;
        entity.Notes = dto.Notes;
        // The modification stamp always takes the current time, whatever ModifiedAtUnixUTC the DTO
        // carries.
        entity.ModifiedAtUnixUTC = nowUnix;
        entity.ModifiedAt = now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    /// <summary>
    /// This reduced read leaves AssignedBy, UnassignedAt, UnassignedBy, the last-sync fields and
    /// Notes at their DTO defaults. A caller that later passes the result to UpdateEntity would
    /// clear those columns.
    /// </summary>
    public static ServerEventAssignmentDto ToMinimalDto(ServerEventAssignment entity)
    {
        if (entity is null) throw new ArgumentNullException(nameof(entity));

        return new ServerEventAssignmentDto
        {
            Id = entity.Id,
            ServerCode = entity.ServerCode,
            EventCode = entity.EventCode,
            Role = entity.Role,
            IsActive = entity.IsActive,
            CanCreateEntities = entity.CanCreateEntities,
            CanSyncEntities = entity.CanSyncEntities,
            CanDeleteEntities = entity.CanDeleteEntities,
            AssignedAt = entity.AssignedAt.Iso8601ToDateTimeOffset() ?? DateTimeOffset.UtcNow,
            SyncStatus = entity.SyncStatus,
            CreatedAtUnixUTC = entity.CreatedAtUnixUTC,
            ModifiedAtUnixUTC = entity.ModifiedAtUnixUTC,
            CreatedAt = entity.CreatedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow,
            ModifiedAt = entity.ModifiedAtUnixUTC.UnixToDateTimeOffset() ?? DateTimeOffset.UtcNow
        };
    }
}

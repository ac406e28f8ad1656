using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Service interface for Room entity operations
/// </summary>
public interface IRoomService
{
    // Core CRUD Operations
    /// <summary>
    /// Get a room by its unique identifier
    /// </summary>
    Task<RoomDto?> GetByIdAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a room by its code (e.g. "1", "2", "S1").
    /// </summary>
    Task<RoomDto?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a room by its name
    /// </summary>
    Task<RoomDto?> GetByNameAsync(string roomName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all rooms
    /// </summary>
    Task<IEnumerable<RoomDto>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ALL rooms including soft-deleted ones (for Deleted tab)
    /// </summary>
    Task<IEnumerable<RoomDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get rooms by event ID
    /// </summary>
    Task<IEnumerable<RoomDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get rooms by building
    /// </summary>
    Task<IEnumerable<RoomDto>> GetByBuildingAsync(string building, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get rooms with minimum capacity
    /// </summary>
    Task<IEnumerable<RoomDto>> GetByMinCapacityAsync(int minCapacity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get available rooms for a specific time slot
    /// </summary>
    Task<IEnumerable<RoomDto>> GetAvailableRoomsAsync(long startTime, long endTime, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search rooms by a search term
    /// </summary>
    Task<IEnumerable<RoomDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new room
    /// </summary>
    Task<RoomDto> CreateAsync(RoomDto roomDto, CancellationToken cancellationToken = default, string syncSource = null);

    /// <summary>
    /// Create multiple rooms in batch
    /// </summary>
    Task<IEnumerable<RoomDto>> CreateBatchAsync(IEnumerable<RoomDto> rooms, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an existing room. <paramref name="syncApply"/> marks an update applied
    /// by the reconciliation worker.
    /// </summary>
    Task<RoomDto> UpdateAsync(RoomDto roomDto, CancellationToken cancellationToken = default, bool syncApply = false, string syncSource = null);

    /// <summary>
    /// Delete a room
    /// </summary>
    Task<bool> DeleteAsync(Guid roomId, CancellationToken cancellationToken = default, string syncSource = null, Func<string, Task> onProgress = null);

    /// <summary>Restore a soft-deleted room.</summary>
    Task<bool> UndeleteAsync(Guid roomId, CancellationToken cancellationToken = default, Func<string, Task> onProgress = null);

    // Room utilization and scheduling
    /// <summary>
    /// Get all sessions scheduled in a specific room
    /// </summary>
    Task<IEnumerable<SessionDto>> GetSessionsAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions for a room on a specific date
    /// </summary>
    Task<IEnumerable<SessionDto>> GetSessionsByDateAsync(Guid roomId, long date, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if room is available for a time slot
    /// </summary>
    Task<bool> IsAvailableAsync(Guid roomId, long startTime, long endTime, Guid? excludeSessionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current session in the room
    /// </summary>
    Task<SessionDto?> GetCurrentSessionAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get next scheduled session in the room
    /// </summary>
    Task<SessionDto?> GetNextSessionAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get utilization statistics for a room
    /// </summary>
    Task<Dictionary<string, object>> GetUtilizationStatisticsAsync(Guid roomId, long? startDate = null, long? endDate = null,
        CancellationToken cancellationToken = default);

    // --- Statistics & Reports ---

    /// <summary>
    /// Get total count of rooms
    /// </summary>
    Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign equipment to a room
    /// </summary>
    Task<RoomDto> AssignEquipmentAsync(Guid roomId, IEnumerable<string> equipment,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Import rooms from external source data
    /// </summary>
    Task<ImportResult> ImportAsync(IEnumerable<Dictionary<string, string>> sourceData, Guid eventId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate room data without saving
    /// </summary>
    Task<ValidationResult> ValidateAsync(RoomDto roomDto, bool isUpdate = false);
}

using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Session Service Interface - CRUD operations for sessions within events
/// </summary>
public interface ISessionService
{
    /// <summary>
    /// Get session by ID
    /// </summary>
    Task<SessionDto?> GetByIdAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get session by session code (unique within event)
    /// </summary>
    Task<SessionDto?> GetBySessionCodeAsync(string sessionCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all sessions
    /// </summary>
    Task<IEnumerable<SessionDto>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all sessions including deleted ones (for cloud sync)
    /// </summary>
    Task<IEnumerable<SessionDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions by event ID
    /// </summary>
    Task<IEnumerable<SessionDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions by room ID
    /// </summary>
    Task<IEnumerable<SessionDto>> GetByRoomAsync(Guid roomId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions by date
    /// </summary>
    Task<IEnumerable<SessionDto>> GetByDateAsync(long date, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get session count for a specific date (optionally filtered by event)
    /// </summary>
    Task<int> GetCountByDateAsync(long date, Guid? eventId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions by date range
    /// </summary>
    Task<IEnumerable<SessionDto>> GetByDateRangeAsync(long startDate, long endDate, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get current/live sessions (based on current time)
    /// </summary>
    Task<IEnumerable<SessionDto>> GetCurrentSessionsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get upcoming sessions (starting within specified minutes)
    /// </summary>
    Task<IEnumerable<SessionDto>> GetUpcomingSessionsAsync(int withinMinutes = 60, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get sessions by track
    /// </summary>
    Task<IEnumerable<SessionDto>> GetByTrackAsync(string track, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search sessions by title or session code
    /// </summary>
    Task<IEnumerable<SessionDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new session.
    /// syncSource: "Cloud" when called from SyncService.ApplySyncChangesAsync (inbound merge), null for local user actions.
    /// </summary>
    Task<SessionDto> CreateAsync(SessionDto sessionDto, CancellationToken cancellationToken = default, string? syncSource = null);

    /// <summary>
    /// Create sessions in batch
    /// </summary>
    Task<IEnumerable<SessionDto>> CreateBatchAsync(IEnumerable<SessionDto> sessions, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an existing session.
    /// syncApply/syncSource: set by ApplySingleChangeAsync (Apply Now) — see CreateAsync.
    /// </summary>
    Task<SessionDto> UpdateAsync(SessionDto sessionDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null);

    /// <summary>
    /// Delete a session by ID (hard delete). syncSource: see CreateAsync.
    /// </summary>
    Task<bool> DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null);

    /// <summary>
    /// Restore a soft-deleted session (cloud undelete via snapshot apply).
    /// </summary>
    Task<bool> UndeleteAsync(Guid sessionId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null);

    /// <summary>
    /// Check if session code exists (excluding specific session ID for updates)
    /// </summary>
    Task<bool> SessionCodeExistsAsync(string sessionCode, Guid? excludeSessionId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get presentations assigned to a session
    /// </summary>
    Task<IEnumerable<PresentationDto>> GetPresentationsAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Assign presentation to session
    /// </summary>
    Task<bool> AssignPresentationAsync(Guid sessionId, Guid presentationId, int? sequenceNumber = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove presentation from session
    /// </summary>
    Task<bool> RemovePresentationAsync(Guid sessionId, Guid presentationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reorder presentations within a session
    /// </summary>
    Task<bool> ReorderPresentationsAsync(Guid sessionId, Dictionary<Guid, int> presentationOrder, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check for scheduling conflicts (same room, overlapping time)
    /// </summary>
    Task<IEnumerable<SessionDto>> CheckSchedulingConflictsAsync(SessionDto sessionDto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get session count by event
    /// </summary>
    Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get session statistics by event
    /// </summary>
    Task<Dictionary<string, object>> GetStatisticsAsync(Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Import sessions from external data source
    /// </summary>
    Task<ImportResult> ImportAsync(IEnumerable<Dictionary<string, string?>> sourceData, Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Duplicate a session with new code
    /// </summary>
    Task<SessionDto> DuplicateAsync(Guid sourceSessionId, string newSessionCode, bool copyPresentations = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate session data
    /// </summary>
    Task<ValidationResult> ValidateAsync(SessionDto sessionDto, bool isUpdate = false);

    /// <summary>
    /// Get the moderator attendees of a session, sorted by LineNumber then Order
    /// (Cloud-wins). Session moderators live on ItemParticipant.
    /// </summary>
    Task<IEnumerable<SessionModeratorDto>> GetModeratorsAsync(string sessionId, CancellationToken ct = default);

    /// <summary>
    /// Add a person as moderator to a session (Cloud-wins: cloud-direct, no sync rows).
    /// </summary>
    Task<SessionModeratorDto> AddModeratorAsync(string sessionId, string personId,
        int lineNumber, int order, bool isPrimary, string? currentUser = null, CancellationToken ct = default);

    /// <summary>
    /// Remove a moderator from a session.
    /// </summary>
    Task<bool> RemoveModeratorAsync(string itemParticipantId, CancellationToken ct = default);
}

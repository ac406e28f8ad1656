using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for Server-Event Assignment management service
/// Handles the many-to-many relationship between servers and events
/// </summary>
public interface IServerEventAssignmentService
{
    // Query operations

    /// <summary>
    /// Get assignment by ID
    /// </summary>
    Task<ServerEventAssignmentDto?> GetByIdAsync(string assignmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments for a server
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetByServerCodeAsync(string serverCode, bool activeOnly = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments for an event
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetByEventCodeAsync(string eventCode, bool activeOnly = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignment for a specific server-event pair
    /// </summary>
    Task<ServerEventAssignmentDto?> GetByServerAndEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments of a server with a specific role
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetByServerCodeAndRoleAsync(string serverCode, string role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all servers with a specific role for an event
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetByEventCodeAndRoleAsync(string eventCode, string role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the primary server for an event
    /// </summary>
    Task<ServerEventAssignmentDto?> GetPrimaryServerForEventAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a server is assigned to an event
    /// </summary>
    Task<bool> IsServerAssignedToEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if a server can create entities for an event
    /// </summary>
    Task<bool> CanServerCreateEntitiesAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments that need sync
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetPendingSyncAssignmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments with sync conflicts
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetFailedSyncAssignmentsAsync(CancellationToken cancellationToken = default);

    // Command operations

    /// <summary>
    /// Assign a server to an event with specific role and permissions
    /// </summary>
    Task<ServerEventAssignmentDto> AssignServerToEventAsync(
        string serverCode,
        string eventCode,
        string role = "Primary",
        bool canCreate = true,
        bool canSync = true,
        bool canDelete = false,
        string? currentUser = null,
        string? notes = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new assignment
    /// </summary>
    Task<ServerEventAssignmentDto> CreateAsync(ServerEventAssignmentDto assignmentDto, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update an assignment
    /// </summary>
    Task<ServerEventAssignmentDto> UpdateAsync(ServerEventAssignmentDto assignmentDto, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove server from event (deactivate assignment)
    /// </summary>
    Task<bool> UnassignServerFromEventAsync(string serverCode, string eventCode, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivate an assignment
    /// </summary>
    Task<bool> DeactivateAsync(string assignmentId, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reactivate an assignment
    /// </summary>
    Task<bool> ReactivateAsync(string assignmentId, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Delete an assignment (soft delete)
    /// </summary>
    Task<bool> DeleteAsync(string assignmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove all assignments for a server (useful when decommissioning a server)
    /// </summary>
    Task<int> UnassignAllByServerCodeAsync(string serverCode, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove all assignments for an event (useful when decommissioning an event)
    /// </summary>
    Task<int> UnassignAllByEventCodeAsync(string eventCode, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update sync status of an assignment
    /// </summary>
    Task<bool> UpdateSyncStatusAsync(string assignmentId, string syncStatus, string? syncDirection = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Change the role of an assignment
    /// </summary>
    Task<ServerEventAssignmentDto> ChangeRoleAsync(string assignmentId, string newRole, string? currentUser = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update permissions for an assignment
    /// </summary>
    Task<ServerEventAssignmentDto> UpdatePermissionsAsync(string assignmentId, bool canCreate, bool canSync, bool canDelete, string? currentUser = null, CancellationToken cancellationToken = default);

    // Statistics and analytics

    /// <summary>
    /// Get count of active assignments for a server
    /// </summary>
    Task<int> GetActiveCountByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of active assignments for an event
    /// </summary>
    Task<int> GetActiveCountByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments (for admin purposes)
    /// </summary>
    Task<IEnumerable<ServerEventAssignmentDto>> GetAllAsync(CancellationToken cancellationToken = default);

    // Validation

    /// <summary>
    /// Validate assignment data
    /// </summary>
    Task<ValidationResult> ValidateAsync(ServerEventAssignmentDto assignmentDto, bool isUpdate = false);

    /// <summary>
    /// Ensure only one Primary server per event (enforces SINGLE_PRIMARY constraint)
    /// </summary>
    Task<bool> EnsureSinglePrimaryAsync(string eventCode, string newPrimaryServerCode, string? currentUser = null, CancellationToken cancellationToken = default);
}

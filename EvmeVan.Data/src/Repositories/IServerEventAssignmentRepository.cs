using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for ServerEventAssignment entity operations
/// </summary>
public interface IServerEventAssignmentRepository
{
    /// <summary>
    /// Get assignment by ID
    /// </summary>
    Task<ServerEventAssignment?> GetByIdAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments for a specific server
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all assignments for a specific event
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get active (non-deleted) assignments for a specific server
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetActiveByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get active (non-deleted) assignments for a specific event
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetActiveByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignment by server code and event code
    /// </summary>
    Task<ServerEventAssignment?> GetByServerAndEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments by role
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetByServerCodeAndRoleAsync(string serverCode, string role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments by role for an event
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetByEventCodeAndRoleAsync(string eventCode, string role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get primary assignment for an event
    /// </summary>
    Task<ServerEventAssignment?> GetPrimaryServerForEventAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if server is assigned to event and has active assignment
    /// </summary>
    Task<bool> IsServerAssignedToEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if server can create new entities for event (via assignment)
    /// </summary>
    Task<bool> CanServerCreateEntitiesAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments pending sync
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetPendingSyncAssignmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get assignments that failed to sync
    /// </summary>
    Task<IEnumerable<ServerEventAssignment>> GetFailedSyncAssignmentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Insert new assignment
    /// </summary>
    Task<string> InsertAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create new assignment (alias for InsertAsync)
    /// </summary>
    Task<ServerEventAssignment> CreateAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update existing assignment
    /// </summary>
    Task<ServerEventAssignment> UpdateAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivate assignment (set IsActive = false)
    /// </summary>
    Task<bool> DeactivateAsync(string id, string? unassignedBy = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reactivate assignment (set IsActive = true)
    /// </summary>
    Task<bool> ReactivateAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Hard delete assignment (permanently removes from database)
    /// </summary>
    Task<bool> HardDeleteAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivate all assignments for a server (e.g., when server is deleted)
    /// </summary>
    Task<int> DeactivateAllByServerCodeAsync(string serverCode, string? unassignedBy = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivate all assignments for an event (e.g., when event is deleted)
    /// </summary>
    Task<int> DeactivateAllByEventCodeAsync(string eventCode, string? unassignedBy = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update sync status for an assignment
    /// </summary>
    Task<bool> UpdateSyncStatusAsync(string id, string syncStatus, string? syncDirection = null, CancellationToken cancellationToken = default);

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
    Task<IEnumerable<ServerEventAssignment>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if assignment exists by ID
    /// </summary>
    Task<bool> ExistsAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upsert operation - insert or update assignment
    /// </summary>
    Task<string> UpsertAsync(ServerEventAssignment assignment, CancellationToken cancellationToken = default);
}

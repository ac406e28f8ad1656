using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for room state data access and control commands
/// </summary>
public interface IRoomStateRepository
{
    /// <summary>
    /// Get room state by room code
    /// </summary>
    /// <param name="roomCode">Room code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Room state, or null if not found</returns>
    Task<RoomState?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Upsert room state - updates if exists, inserts if not
    /// Used for tracking current room state locally
    /// </summary>
    /// <param name="roomState">Room state to upsert</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task UpsertAsync(RoomState roomState, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update current presentation and speaker for a room (Navigation command)
    /// </summary>
    /// <param name="roomCode">Room code</param>
    /// <param name="presentationId">Presentation ID (null to clear)</param>
    /// <param name="speakerId">Speaker ID (null to clear)</param>
    /// <param name="serverCode">Server code making the change</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task UpdateCurrentPresentationAsync(string roomCode, string? presentationId, string? speakerId, string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start timer for a room (Timer Start command)
    /// </summary>
    /// <param name="roomCode">Room code</param>
    /// <param name="durationSeconds">Timer duration in seconds</param>
    /// <param name="serverCode">Server code making the change</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StartTimerAsync(string roomCode, int durationSeconds, string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stop timer for a room (Timer Stop command)
    /// </summary>
    /// <param name="roomCode">Room code</param>
    /// <param name="serverCode">Server code making the change</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task StopTimerAsync(string roomCode, string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clear room state - reset to empty state
    /// </summary>
    /// <param name="roomCode">Room code</param>
    /// <param name="serverCode">Server code making the change</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ClearCurrentAsync(string roomCode, string serverCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all room states for an event
    /// </summary>
    /// <param name="eventCode">Event code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>All room states for the event</returns>
    Task<IEnumerable<RoomState>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default);
}

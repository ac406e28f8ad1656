using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services
{
    /// <summary>
    /// Service interface for RoomState entity operations.
    /// </summary>
    public interface IRoomStateService
    {
        /// <summary>
        /// Get room state by room code.
        /// </summary>
        Task<RoomState?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get or create room state for a room.
        /// </summary>
        Task<RoomState> GetOrCreateAsync(string roomCode, string eventCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Update current presentation for a room.
        /// </summary>
        Task<RoomState> UpdateCurrentPresentationAsync(
            string roomCode,
            string presentationId,
            string speakerId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Update current presentation for a room within an event.
        /// </summary>
        Task UpdateCurrentPresentationAsync(
            string roomCode,
            string presentationId,
            string speakerId,
            string eventCode,
            string serverCode,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Start timer for a room.
        /// </summary>
        Task<RoomState> StartTimerAsync(
            string roomCode,
            int durationSeconds,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Start timer for a room within an event.
        /// </summary>
        Task StartTimerAsync(
            string roomCode,
            int durationSeconds,
            string eventCode,
            string serverCode,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Stop timer for a room.
        /// </summary>
        Task<RoomState> StopTimerAsync(string roomCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Stop timer for a room within an event.
        /// </summary>
        Task StopTimerAsync(string roomCode, string eventCode, string serverCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Clear current presentation for a room.
        /// </summary>
        Task<RoomState> ClearCurrentAsync(string roomCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Clear current presentation for a room within an event.
        /// </summary>
        Task ClearCurrentAsync(string roomCode, string eventCode, string serverCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all room states for an event
        /// </summary>
        Task<IEnumerable<RoomState>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default);
    }
}

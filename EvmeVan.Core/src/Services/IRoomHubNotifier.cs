using System.Threading.Tasks;

namespace EvmeVan.Core.Services
{
    /// <summary>
    /// Pushes a room-state notification to hub clients.
    /// </summary>
    public interface IRoomHubNotifier
    {
        /// <summary>
        /// Takes both codes because the same room code can exist in more than one event.
        /// </summary>
        Task BroadcastRoomStateChangedAsync(string roomCode, string eventCode);
    }
}

using EvmeVan.Core.Services;
using Microsoft.AspNetCore.SignalR;

namespace EvmeVan.Server.Hubs;

/// <summary>
/// Sends "RoomStateChanged" (roomCode, eventCode) to the clients that joined the room's group.
/// </summary>
public class RoomHubNotifier : IRoomHubNotifier
{
    private readonly IHubContext<RoomHub> _hub;

    public RoomHubNotifier(IHubContext<RoomHub> hub) => _hub = hub;

    public Task BroadcastRoomStateChangedAsync(string roomCode, string eventCode)
        => _hub.Clients.Group(RoomHub.GroupOf(roomCode)).SendAsync("RoomStateChanged", roomCode, eventCode);
}

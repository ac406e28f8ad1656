using Microsoft.AspNetCore.SignalR;

namespace EvmeVan.Server.Hubs;

/// <summary>
/// Room displays connect here and join their room's group to hear of room-state changes.
/// </summary>
public class RoomHub : Hub
{
    public Task JoinRoom(string roomCode) => Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(roomCode));

    public Task LeaveRoom(string roomCode) => Groups.RemoveFromGroupAsync(Context.ConnectionId, GroupOf(roomCode));

    public static string GroupOf(string roomCode) => "room:" + roomCode;
}

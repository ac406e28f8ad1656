using Microsoft.AspNetCore.SignalR;

namespace EvmeVan.Server.Hubs;

/// <summary>
/// Clients and other servers connect here and join an event's group to hear of new changes.
/// </summary>
public class SyncHub : Hub
{
    public Task JoinEvent(string eventCode) => Groups.AddToGroupAsync(Context.ConnectionId, GroupOf(eventCode));

    public Task LeaveEvent(string eventCode) => Groups.RemoveFromGroupAsync(Context.ConnectionId, GroupOf(eventCode));

    public static string GroupOf(string eventCode) => "event:" + eventCode;
}

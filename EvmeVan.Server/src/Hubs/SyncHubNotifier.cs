/*
 * Pushes sync messages to SyncHub clients through the hub context. ChangesAvailable and SyncNow
 * are scoped by Target, ServerStatus always goes to every client, and the event code is also sent
 * as the message's first argument.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Services;
using Microsoft.AspNetCore.SignalR;

namespace EvmeVan.Server.Hubs;

/// <summary>
/// Sends sync notifications to an event's group, or to every client when no event code is given.
/// </summary>
public class SyncHubNotifier : ISyncHubNotifier
{
    private readonly IHubContext<SyncHub> _hub;

    public SyncHubNotifier(IHubContext<SyncHub> hub) => _hub = hub;

    public Task NotifyChangesAvailableAsync(string? eventCode, string entityType, string? sourceServerCode = null)
        => Target(eventCode).SendAsync("ChangesAvailable", eventCode, entityType, sourceServerCode);

    public Task BroadcastSyncNowAsync(string? eventCode = null)
        => Target(eventCode).SendAsync("SyncNow", eventCode);

    public Task BroadcastServerStatusAsync(ServerStatusDto status)
        => _hub.Clients.All.SendAsync("ServerStatus", status);

    /// <summary>
    /// A null, empty or whitespace code means all clients; otherwise the target is the group named
    /// by SyncHub.GroupOf, for example event:EV1.
    /// </summary>
    private IClientProxy Target(string? eventCode)
        => string.IsNullOrWhiteSpace(eventCode) ? _hub.Clients.All : _hub.Clients.Group(SyncHub.GroupOf(eventCode));
}

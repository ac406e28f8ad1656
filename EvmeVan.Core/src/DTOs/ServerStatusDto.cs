namespace EvmeVan.Core.DTOs;

/// <summary>
/// Heartbeat status of a server, as collected by IServerHeartbeatService.
/// </summary>
public class ServerStatusDto
{
}

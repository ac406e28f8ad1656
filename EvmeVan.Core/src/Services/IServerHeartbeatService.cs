using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Service for collecting and reporting server status for heartbeat monitoring
/// </summary>
public interface IServerHeartbeatService
{
    /// <summary>
    /// Collect current server status information
    /// </summary>
    Task<ServerStatusDto> CollectServerStatusAsync();

    /// <summary>
    /// Get the current LAN IP address (for Electron multicast)
    /// </summary>
    string GetLanIpAddress();

    /// <summary>
    /// Get the current WAN/Internet IP address (for cloud connectivity)
    /// </summary>
    Task<string> GetWanIpAddressAsync();
}

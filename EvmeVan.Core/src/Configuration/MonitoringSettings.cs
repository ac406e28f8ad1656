/*
 * Holds a SignalR connection string, a 30-second heartbeat and a 120-second offline threshold by
 * default.
 */
namespace EvmeVan.Core.Configuration;

public class MonitoringSettings
{
    public string? CloudSignalRConnectionString { get; set; }
    public int HeartbeatInterval { get; set; } = 30; // Seconds
    public int OfflineThreshold { get; set; } = 120; // Seconds
    public bool Enabled { get; set; } = true;
}

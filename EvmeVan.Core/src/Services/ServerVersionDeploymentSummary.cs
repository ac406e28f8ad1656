/*
 * Aggregate counts and lists describing the versions deployed across servers, including the most
 * common version, per-channel server counts and the servers that are outdated.
 */
namespace EvmeVan.Core.Services;

public class ServerVersionDeploymentSummary
{
    public int TotalServers { get; set; }
    public int OnlineServers { get; set; }
    public int OfflineServers { get; set; }
    public string MostCommonVersion { get; set; } = null!;
    public int ServersOnMostCommonVersion { get; set; }
    public List<string> DeployedVersions { get; set; } = new();
    public Dictionary<string, int> ServersByChannel { get; set; } = new();
    public List<ServerVersionInfo> OutdatedServers { get; set; } = new();
    public DateTime GeneratedAtUtc { get; set; }

}

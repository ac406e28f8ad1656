using EvmeVan.Client.Core.Configuration;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Single source of truth for which hub a client talks to. The configured online hub URL wins;
/// without one, the build's own branch decides between the production and development hubs.
/// </summary>
public static class UpdateHub
{
    public const string DevHubUrl = "https://hub-dev.example";
    public const string ProductionHubUrl = "https://hub.example";

    /// <summary>
    /// Returns the hub to use: the configured URL when present, otherwise the build's own
    /// deployment.
    /// </summary>
    public static string Resolve(string? onlineHubUrl) => Resolve(onlineHubUrl, ClientVersionInfo.Branch);

    public static string Resolve(string? onlineHubUrl, string? buildBranch)
    {
        if (string.IsNullOrWhiteSpace(onlineHubUrl))
        {
            // Only a build branch equal to "main" ignoring case gets production; null or any other
            // branch gets the development hub.
            return string.Equals(buildBranch, "main", StringComparison.OrdinalIgnoreCase)
                ? ProductionHubUrl
                : DevHubUrl;
        }

        // Trimmed so callers can append "/api/..." paths without a double slash.
        return onlineHubUrl.Trim().TrimEnd('/');
    }
}

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for connecting to the Hub (GraphQL API or Direct Database)
/// </summary>
public class ConnectorSettings
{
    /// <summary>
    /// API Key for authentication with the Hub
    /// </summary>
    public string? GraphQLApiKey { get; set; }

    /// <summary>
    /// Base URL for the Hub's GraphQL endpoint
    /// </summary>
    public string GraphQLBaseUrl { get; set; } = "https://graphql-hub.example/graphql";

    /// <summary>
    /// Default timezone for date/time conversions
    /// </summary>
    public string DefaultTimezone { get; set; } = "Europe/Paris";

    /// <summary>
    /// Connection timeout in seconds
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum retry attempts for failed requests
    /// </summary>
    public int MaxRetries { get; set; } = 2;
}

using System.Text.Json.Serialization;

namespace EvmeVan.Core.Services.Connectors;

// ==================== CONNECTOR CONFIG ====================

/// <summary>
/// Connection configuration for the SOAP-based external source.
///
/// Holds two credential sets — FullPull for full entity syncs and
/// IncrementalPull for delta syncs.
///
/// TableEndpoints maps entity alias → full URL for that entity's
/// table operation.
/// </summary>
public sealed class SoapConnectorConfig
{
    /// <summary>
    /// SOAP Login endpoint URL.
    /// </summary>
    [JsonPropertyName("authEndpoint")]
    public string AuthEndpoint { get; set; } = string.Empty;

    /// <summary>
    /// Credentials used for FULL pulls.
    /// </summary>
    [JsonPropertyName("fullPull")]
    public SoapCredentials? FullPull { get; set; }

    /// <summary>
    /// Credentials used for INCREMENTAL pulls.
    /// </summary>
    [JsonPropertyName("incrementalPull")]
    public SoapCredentials? IncrementalPull { get; set; }

    /// <summary>
    /// Named database/data-source to authenticate against.
    /// </summary>
    [JsonPropertyName("databaseName")]
    public string DatabaseName { get; set; } = string.Empty;

    /// <summary>
    /// Per-entity SOAP endpoint URLs.
    /// Key = SourceEntity alias (e.g. "Person Details")
    /// Value = full SOAP URL for that entity's table operation.
    /// </summary>
    [JsonPropertyName("tableEndpoints")]
    public Dictionary<string, string> TableEndpoints { get; set; }
        = new();
}

/// <summary>
/// The credentials are plain strings that serialise to JSON exactly as stored.
/// </summary>
public sealed class SoapCredentials
{
    [JsonPropertyName("username")]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("password")]
    public string Password { get; set; } = string.Empty;
}

/// <summary>
/// Thrown by SoapConnector when a SOAP response contains a fault
/// indicating the session key is invalid or expired.
/// </summary>
public sealed class SoapSessionExpiredException : Exception
{
    /// <summary>
    /// The raw fault text is kept apart from Message so callers can inspect it without the added
    /// prefix.
    /// </summary>
    public string FaultString { get; }

    public SoapSessionExpiredException(string faultString)
        : base($"SOAP session key expired or invalid. Fault: {faultString}")
        => FaultString = faultString;

    public SoapSessionExpiredException(string faultString, Exception innerException)
        : base($"SOAP session key expired or invalid. Fault: {faultString}", innerException)
        => FaultString = faultString;
}

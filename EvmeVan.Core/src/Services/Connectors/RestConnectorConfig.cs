/*
 * Holds REST connector settings as a behaviour-free data object whose properties bind to camelCase
 * JSON keys through System.Text.Json attributes; keys absent from the JSON keep the initializer
 * defaults.
 */
using System.Text.Json.Serialization;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>Mirrors the EF Core entity but lives in Core so the service needs no DB reference.</summary>
public sealed class RestConnectorConfig
{
    /// <summary>
    /// Starts as "ApiKey" when authType is absent; the credential strings that follow are all
    /// optional and nothing here checks that they match the chosen type.
    /// </summary>
    [JsonPropertyName("authType")] public string AuthType { get; set; } = "ApiKey";
    [JsonPropertyName("apiKeyHeader")] public string? ApiKeyHeader { get; set; }
    [JsonPropertyName("apiKeyValue")] public string? ApiKeyValue { get; set; }
    [JsonPropertyName("bearerToken")] public string? BearerToken { get; set; }
    [JsonPropertyName("basicAuthUsername")] public string? BasicAuthUsername { get; set; }
    [JsonPropertyName("basicAuthPassword")] public string? BasicAuthPassword { get; set; }
    [JsonPropertyName("oauth2TokenUrl")] public string? OAuth2TokenUrl { get; set; }
    [JsonPropertyName("oauth2ClientId")] public string? OAuth2ClientId { get; set; }
    [JsonPropertyName("oauth2ClientSecret")] public string? OAuth2ClientSecret { get; set; }
    [JsonPropertyName("oauth2Scope")] public string? OAuth2Scope { get; set; }
    /// <summary>
    /// An omitted key leaves an empty dictionary rather than null.
    /// </summary>
    [JsonPropertyName("entityEndpoints")] public Dictionary<string, string> EntityEndpoints { get; set; } = new();
    [JsonPropertyName("paginationStyle")] public string PaginationStyle { get; set; } = "none";
    [JsonPropertyName("pageParam")] public string? PageParam { get; set; }
    [JsonPropertyName("pageSizeParam")] public string? PageSizeParam { get; set; }
    [JsonPropertyName("cursorField")] public string? CursorField { get; set; }
    /// <summary>
    /// Defaults to 100 and is not range-checked here, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    [JsonPropertyName("pageSize")] public int PageSize { get; set; } = 100;
    [JsonPropertyName("dataPath")] public string DataPath { get; set; } = "data";
    [JsonPropertyName("totalCountPath")] public string? TotalCountPath { get; set; }
}

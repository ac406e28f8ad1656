using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Fetches raw string dictionaries from a REST endpoint.
/// Does not know anything about CloudPlanner entities.
/// </summary>
public interface IRestConnector
{
    /// <summary>
    /// Returns one string map per source record; queryParams may be null, and timezone defaults to
    /// UTC.
    /// </summary>
    Task<IEnumerable<Dictionary<string, string>>> FetchEntityAsync(
        string connectorId,
        string sourceEntity,
        EntityMappingConfig mapping,
        RestConnectorConfig config,
        Dictionary<string, string>? queryParams = null,
        string timezone = "UTC",
        CancellationToken ct = default);
}

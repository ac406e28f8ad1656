using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Fetches raw string dictionaries from a SOAP 1.1/1.2 endpoint.
/// Does not know anything about CloudPlanner entities.
/// </summary>
public interface ISoapConnector
{
    /// <summary>
    /// sessionKey authenticates the call; when fromDate is null, no start-date filter is passed.
    /// </summary>
    Task<IEnumerable<Dictionary<string, string>>> FetchEntityAsync(
        string connectorId,
        string sourceEntity,
        EntityMappingConfig mapping,
        SoapConnectorConfig config,
        string sessionKey,
        DateTimeOffset? fromDate,
        CancellationToken ct = default);
}

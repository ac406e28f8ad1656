/*
 * Declares fetching one source entity's rows as string-keyed string dictionaries, given a
 * connector id, a mapping config and query parameters; the timezone defaults to UTC.
 */
using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services.Connectors;

public interface IGraphQLConnector
{
    Task<IEnumerable<Dictionary<string, string>>> FetchEntityAsync(
        string connectorId,
        string sourceEntity,
        EntityMappingConfig mapping,
        Dictionary<string, string> queryParams,
        string timezone = "UTC",
        CancellationToken ct = default);
}

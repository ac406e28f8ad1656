using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Stores external connector definitions, tests whether they can be reached, and stages pulled rows
/// for an event.
/// </summary>
public interface IConnectorRegistryService
{
    /// <summary>
    /// Lists every registered connector.
    /// </summary>
    Task<IEnumerable<ConnectorDto>> GetAllAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns null when no connector has this id.
    /// </summary>
    Task<ConnectorDto?> GetByIdAsync(string id, CancellationToken ct = default);

    /// <summary>Connector(s) assigned to this event (primary first). Multi-connector capable.</summary>
    Task<IEnumerable<ConnectorDto>> GetByEventCodeAsync(string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Creates a connector and returns it as stored.
    /// </summary>
    Task<ConnectorDto> CreateAsync(ConnectorDto dto, CancellationToken ct = default);
    /// <summary>
    /// Updates an existing connector and returns it as stored.
    /// </summary>
    Task<ConnectorDto> UpdateAsync(ConnectorDto dto, CancellationToken ct = default);
    /// <summary>
    /// Returns false when nothing was deleted.
    /// </summary>
    Task<bool> DeleteAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Protocol-aware connectivity test.
    /// REST: HTTP GET to the endpoint. SOAP: HTTP GET to ?wsdl.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(string id, CancellationToken ct = default);

    /// <summary>
    /// Fetch all configured entity types from the external source and stage the
    /// mapped rows in dynamic/source/. Does NOT run conversion or write to
    /// CloudPlanner* tables.
    /// </summary>
    /// <param name="fullPull">Full one-time pull (date filters ignored);
    /// the connector's LastPullAt is NOT advanced. Default: delta pull.</param>
    Task<ImportResultDto> TriggerPullAsync(string id, string eventCode, bool fullPull = false, CancellationToken ct = default);
}

/*
 * Contract for calling a hub at a caller-supplied base URL. It can list events, subscribe or
 * unsubscribe a server code for an event code, and check an event code.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface ICloudHubClient
{
    /// <summary>
    /// The list result is nullable, which is distinct from an empty list.
    /// </summary>
    Task<List<EventDto>?> GetEventsAsync(string targetBaseUrl, CancellationToken cancellationToken = default);
    /// <summary>
    /// role defaults to "Primary".
    /// </summary>
    Task<bool> SubscribeToEventAsync(string targetBaseUrl, string serverCode, string eventCode, string role = "Primary", CancellationToken cancellationToken = default);
    Task<bool> UnsubscribeFromEventAsync(string targetBaseUrl, string serverCode, string eventCode, CancellationToken cancellationToken = default);
    Task<bool> CheckEventCodeAsync(string targetBaseUrl, string eventCode, CancellationToken cancellationToken = default);
}

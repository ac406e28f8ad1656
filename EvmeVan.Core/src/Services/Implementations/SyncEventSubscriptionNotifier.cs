using Microsoft.Extensions.Logging;
using EvmeVan.Core.Configuration;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Subscribes this server to an event on the cloud SyncHub named by AppSettings.CloudApiEndpoint.
/// Without a configured endpoint (or server identity) there is no hub to tell, and the call does
/// nothing; an unreachable hub is logged, and the periodic sync cycle remains the fallback.
/// </summary>
public class SyncEventSubscriptionNotifier : ISyncEventSubscriptionNotifier
{
    private readonly ICloudHubClient _cloudHubClient;
    private readonly AppSettings _appSettings;
    private readonly ILogger<SyncEventSubscriptionNotifier>? _logger;

    public SyncEventSubscriptionNotifier(
        ICloudHubClient cloudHubClient,
        AppSettings appSettings,
        ILogger<SyncEventSubscriptionNotifier>? logger = null)
    {
        _cloudHubClient = cloudHubClient ?? throw new ArgumentNullException(nameof(cloudHubClient));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _logger = logger;
    }

    public async Task EnsureSubscribedAsync(string eventCode, CancellationToken ct = default)
    {
        var endpoint = _appSettings.CloudApiEndpoint;
        var serverCode = _appSettings.ServerCode ?? _appSettings.ComputerName;
        if (string.IsNullOrWhiteSpace(endpoint) || string.IsNullOrWhiteSpace(serverCode) || string.IsNullOrWhiteSpace(eventCode))
        {
            return;
        }

        var subscribed = await _cloudHubClient.SubscribeToEventAsync(endpoint, serverCode, eventCode, cancellationToken: ct);
        if (!subscribed)
        {
            _logger?.LogWarning("Subscribing {ServerCode} to event {EventCode} at {Endpoint} failed; the periodic sync will retry",
                serverCode, eventCode, endpoint);
        }
    }
}

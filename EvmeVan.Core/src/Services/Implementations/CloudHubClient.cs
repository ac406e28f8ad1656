/*
 * Calls a remote hub's sync endpoints over HTTP to list events, subscribe or unsubscribe a server
 * for an event, and check whether an event code exists. Each call builds a client from the named
 * "CloudHub" factory entry, points it at the caller's base URL with a 10-second timeout, and sends
 * one request. Every failure becomes a null or false result instead of an exception. Exceptions,
 * including a cancelled token or an unparsable base URL, are logged as warnings, while a
 * non-success status is logged only by GetEventsAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services.Implementations;

public class CloudHubClient : ICloudHubClient
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the hub bind to the DTO's properties;
    /// only the event list is read with these options.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<CloudHubClient> _logger;

    public CloudHubClient(IHttpClientFactory httpClientFactory, ILogger<CloudHubClient> logger)
    {
        _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<List<EventDto>?> GetEventsAsync(string targetBaseUrl,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var client = CreateClient(targetBaseUrl);
            var response = await client.GetAsync("/api/sync/events", cancellationToken);

            // Null means either a non-success status here or an exception below, so the caller
            // cannot tell a refusing hub from an unreachable one; an empty list means the hub
            // answered with no events.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("GetEventsAsync: {BaseUrl} returned {Status}",
                    targetBaseUrl, response.StatusCode);
                return null;
            }

            // A response body that is the JSON literal null also comes back as null.
            return await response.Content.ReadFromJsonAsync<List<EventDto>>(_jsonOptions, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetEventsAsync: failed to reach {BaseUrl}", targetBaseUrl);
            return null;
        }
    }

    public async Task<bool> SubscribeToEventAsync(string targetBaseUrl, string serverCode, string eventCode,
        string role = "Primary",
        CancellationToken cancellationToken = default)
    {
        try
        {
            var client = CreateClient(targetBaseUrl);
            // The body is a JSON object with serverCode, eventCode and role, where role defaults
            // to "Primary"; a non-success status returns false without a log entry.
            var response = await client.PostAsJsonAsync("/api/sync/subscribe", new
            {
                serverCode,
                eventCode,
                role
            }, cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SubscribeToEventAsync: failed to reach {BaseUrl}", targetBaseUrl);
            return false;
        }
    }

    public async Task<bool> UnsubscribeFromEventAsync(string targetBaseUrl, string serverCode, string eventCode,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var client = CreateClient(targetBaseUrl);
            var response = await client.PostAsJsonAsync("/api/sync/unsubscribe", new
            {
                serverCode,
                eventCode
            }, cancellationToken);

            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "UnsubscribeFromEventAsync: failed to reach {BaseUrl}", targetBaseUrl);
            return false;
        }
    }

    public async Task<bool> CheckEventCodeAsync(string targetBaseUrl, string eventCode,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var client = CreateClient(targetBaseUrl);
            // Escaping keeps characters such as '&' or spaces inside the query value instead of
            // splitting the query string.
            var response =
                await client.GetAsync($"/api/sync/check-event-code?code={Uri.EscapeDataString(eventCode)}",
                    cancellationToken);

            if (!response.IsSuccessStatusCode)
                return false;

            var json = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // The reply must be an object with a boolean "exists" property, matched
            // case-sensitively. A missing property gives false, and a non-boolean value or a
            // non-object body throws inside the try, which also gives false.
            return json.TryGetProperty("exists", out var existsProp) && existsProp.GetBoolean();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CheckEventCodeAsync: failed to reach {BaseUrl}", targetBaseUrl);
            return false;
        }
    }

    private HttpClient CreateClient(string baseUrl)
    {
        var client = _httpClientFactory.CreateClient("CloudHub");
        // Trimming trailing slashes and adding one back leaves exactly one trailing slash whether
        // or not the caller's URL ends in '/'. A null or malformed URL throws here and is caught
        // by the calling method.
        client.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        client.Timeout = TimeSpan.FromSeconds(10);
        return client;
    }
}

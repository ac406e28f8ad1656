using System.Net.Http;
using System.Text;
using System.Xml.Linq;

namespace EvmeVan.Core.Services.Connectors;

/// <summary>
/// Acquires a session key from the SOAP /login endpoint and caches it for the duration
/// of a sync run. The session key is used as an HTTP header on every subsequent data call.
/// Call <see cref="InvalidateKey"/> to force a fresh login (e.g. on an auth error mid-run).
/// </summary>
public sealed class SoapAuthService
{
    private readonly HttpClient _http;
    private string? _cachedKey;

    public SoapAuthService(HttpClient http) => _http = http ?? throw new ArgumentNullException(nameof(http));

    /// <summary>
    /// Returns a cached session key or acquires a new one from the upstream /login endpoint.
    /// </summary>
    /// <param name="config">SOAP connector configuration (endpoints, database name, credentials).</param>
    /// <param name="fullPull">
    /// When <c>true</c> the login credentials from <see cref="SoapConnectorConfig.FullPull"/> are used
    /// and no from-date is sent.
    /// When <c>false</c> the credentials from <see cref="SoapConnectorConfig.IncrementalPull"/> are used
    /// together with <paramref name="fromDate"/>.
    /// </param>
    /// <param name="fromDate">Start date sent on an incremental pull; ignored on a full pull.</param>
    public async Task<string> GetKeyAsync(
        SoapConnectorConfig config,
        bool fullPull,
        DateTimeOffset? fromDate = default,
        CancellationToken ct = default)
    {
        // The cached key is returned whatever config, fullPull or fromDate is passed, so a switch
        // between full and incremental pull needs InvalidateKey or ForceNewKeyAsync first.
        if (_cachedKey is not null) return _cachedKey;
        _cachedKey = await AcquireKeyAsync(config, fullPull, fromDate, ct);
        return _cachedKey;
    }

    /// <summary>Clears any cached key and immediately fetches a fresh one.</summary>
    public async Task<string> ForceNewKeyAsync(
        SoapConnectorConfig config,
        bool fullPull,
        DateTimeOffset? fromDate = default,
        CancellationToken ct = default)
    {
        // Cleared first so that a failed login leaves no stale key behind for the next
        // GetKeyAsync.
        _cachedKey = null;
        _cachedKey = await AcquireKeyAsync(config, fullPull, fromDate, ct);
        return _cachedKey;
    }

    /// <summary>Marks the current cached key as stale so the next call re-authenticates.</summary>
    public void InvalidateKey() => _cachedKey = null;

    // ------------------------------------------------------------------
    // Private helpers
    // ------------------------------------------------------------------

    private async Task<string> AcquireKeyAsync(
        SoapConnectorConfig config,
        bool fullPull,
        DateTimeOffset? fromDate,
        CancellationToken ct)
    {
        // A null credential block for the chosen pull mode fails here, before any HTTP call is
        // made.
        var creds = (fullPull ? config.FullPull : config.IncrementalPull)
            ?? throw new InvalidOperationException(
                fullPull
                    ? "SoapConnectorConfig.FullPull credentials are not configured."
                    : "SoapConnectorConfig.IncrementalPull credentials are not configured.");

        var soapBody = BuildAuthSoapBody(
            databaseName: config.DatabaseName,
            username: creds.Username,
            password: creds.Password,
            fromDate: fullPull ? null : fromDate);

        using var request = new HttpRequestMessage(HttpMethod.Post, config.AuthEndpoint)
        {
            Content = new StringContent(soapBody, Encoding.UTF8, "text/xml")
        };
        // SOAP 1.1 auth action
        request.Headers.Add("SOAPAction", "\"Authenticate\"");

        using var response = await _http.SendAsync(request, ct);
        // A non-2xx status throws here, so no key is parsed from an error page and nothing is
        // cached.
        response.EnsureSuccessStatusCode();

        var responseXml = await response.Content.ReadAsStringAsync(ct);
        return ParseKeyFromResponse(responseXml);
    }

    /// <summary>
    /// Builds the SOAP envelope used to request a session key.
    /// The <c>fromDate</c> element is omitted when no date is given (full pull).
    /// </summary>
    private static string BuildAuthSoapBody(
        string databaseName,
        string username,
        string password,
        DateTimeOffset? fromDate)
    {
        // Only the date part is sent; 2024-03-05T23:30+02:00 becomes 2024-03-05 in its own offset,
        // with no conversion to UTC.
        var fromDateTag = fromDate.HasValue
            ? $"<fromDate>{fromDate.Value:yyyy-MM-dd}</fromDate>"
            : string.Empty;

        return
            $"""
            <?xml version="1.0" encoding="utf-8"?>
            <soap:Envelope xmlns:soap="http://schemas.xmlsoap.org/soap/envelope/"
                           xmlns:tns="http://europa.example.com/">
              <soap:Body>
                <tns:Authenticate>
                  <tns:databaseName>{XmlEscape(databaseName)}</tns:databaseName>
                  <tns:username>{XmlEscape(username)}</tns:username>
                  <tns:password>{XmlEscape(password)}</tns:password>
                  {fromDateTag}
                </tns:Authenticate>
              </soap:Body>
            </soap:Envelope>
            """;
    }

    /// <summary>
    /// Walks the SOAP response to find the first element whose local name ends with "Result".
    /// </summary>
    private static string ParseKeyFromResponse(string responseXml)
    {
        var doc = XDocument.Parse(responseXml);
        XNamespace soapNs = "http://schemas.xmlsoap.org/soap/envelope/";

        // The Body is looked up in the SOAP 1.1 envelope namespace; a SOAP 1.2 envelope would not
        // match and throws.
        var body = doc.Root?.Element(soapNs + "Body")
            ?? throw new InvalidOperationException("SOAP response is missing a Body element.");

        // Walk descendants to find a "Result" element.
        foreach (var el in body.Descendants())
        {
            // The first non-blank element in document order whose name ends in "Result" wins, so
            // the wrapping element, e.g. AuthenticateResponse, is skipped and an
            // AuthenticateResult inside it matches.
            if (el.Name.LocalName.EndsWith("Result", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(el.Value))
                return el.Value.Trim();
        }

        throw new InvalidOperationException(
            "Could not extract session key from SOAP auth response. " +
            $"Body: {body}");
    }

    /// <summary>
    /// "&amp;" must be replaced first; otherwise the "&amp;" in each entity added afterwards would
    /// be escaped again, e.g. "&lt;" would turn into "&amp;amp;lt;".
    /// </summary>
    private static string XmlEscape(string value) =>
        value
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");
}

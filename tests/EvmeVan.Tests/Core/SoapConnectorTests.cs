/*
 * Checks the SOAP auth service and connector against an HttpListener on a free loopback port. The
 * listener wraps each canned reply in a SOAP 1.1 envelope and records every request's SOAPAction
 * header and body. Each test sets _answer before calling. The recorded requests then show what was
 * sent, how many calls were made, and that failed preconditions made none.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Services.Connectors;

namespace EvmeVan.Tests.Core;

/// <summary>SOAP auth and table fetch against a loopback HttpListener answering SOAP 1.1 XML.</summary>
public class SoapConnectorTests : IDisposable
{
    private const string Envelope = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>{0}</soap:Body></soap:Envelope>";
    private readonly HttpListener _listener = new();
    private readonly HttpClient _http = new();
    private readonly string _base;
    /// <summary>
    /// The listener loop adds to this list and tests read it, so additions take a lock.
    /// </summary>
    private readonly List<(string Action, string Body)> _requests = [];
    /// <summary>
    /// Maps the SOAPAction header to a status code and a body fragment. Tests replace it before
    /// making calls.
    /// </summary>
    private Func<string, (int Status, string Body)> _answer = _ => (200, "");

    public SoapConnectorTests()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _base = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // The discarded task runs the serve loop until the listener closes.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            var action = ctx.Request.Headers["SOAPAction"] ?? "";
            lock (_requests) _requests.Add((action, body));
            var (status, reply) = _answer(action);
            // The reply fragment is placed inside soap:Body through string.Format.
            var bytes = Encoding.UTF8.GetBytes(string.Format(Envelope, reply));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml";
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _listener.Close();
        _http.Dispose();
    }

    /// <summary>
    /// DatabaseName and the full-pull password contain XML special characters, so tests can check
    /// they are escaped. Only "person" has a table endpoint.
    /// </summary>
    private SoapConnectorConfig Config() => new()
    {
        AuthEndpoint = _base + "login",
        DatabaseName = "conf&db",
        FullPull = new SoapCredentials { Username = "full", Password = "p<w" },
        IncrementalPull = new SoapCredentials { Username = "inc", Password = "pw" },
        TableEndpoints = { ["person"] = _base + "table" }
    };

    [Fact]
    public async Task Auth_key_is_cached_and_table_rows_come_back_mapped()
    {
        // The SOAPAction header value arrives with its surrounding quotes.
        _answer = action => action == "\"Authenticate\""
            ? (200, "<AuthenticateResponse><AuthenticateResult> KEY-1 </AuthenticateResult></AuthenticateResponse>")
            : (200, "<GetPersonResponse><rows><row><id>7</id><name><first>Ann</first></name><mail>a@x.org</mail></row>" +
                    "<row><id>8</id><name><first>Bo</first></name><mail></mail></row></rows></GetPersonResponse>");
        var auth = new SoapAuthService(_http);
        var config = Config();

        // An incremental pull sends the incremental username and a fromDate taken from the given
        // time, here 2024-03-05.
        var key = await auth.GetKeyAsync(config, fullPull: false, new DateTimeOffset(2024, 3, 5, 23, 30, 0, TimeSpan.FromHours(2)));
        // Asking again, even for a full pull, returns the cached key without a new request, as the
        // total of two requests shows.
        Assert.Equal("KEY-1", await auth.GetKeyAsync(config, fullPull: true));
        var mapping = new EntityMappingConfig { FieldMappings = [new FieldMappingRule { SourceField = "first", TargetField = "FirstName" }, new FieldMappingRule { SourceField = "mail", TargetField = "Email" }] };
        var rows = (await new SoapConnector(_http).FetchEntityAsync("c1", "person", mapping, config, key, null)).ToList();

        Assert.Equal("KEY-1", key);
        Assert.Equal(2, _requests.Count);
        Assert.Contains("<tns:username>inc</tns:username>", _requests[0].Body);
        Assert.Contains("<fromDate>2024-03-05</fromDate>", _requests[0].Body);
        Assert.Contains("conf&amp;db", _requests[0].Body);
        Assert.Equal("\"GetPerson\"", _requests[1].Action);
        Assert.Contains("<tns:sessionKey>KEY-1</tns:sessionKey>", _requests[1].Body);
        Assert.DoesNotContain("fromDate", _requests[1].Body);
        // Mapped fields appear under their target names, found even when nested inside name. The
        // unmapped id stays under its source name, and an empty element yields an empty string.
        Assert.Equal(["Ann", "Bo"], rows.Select(r => r["FirstName"]));
        Assert.Equal("a@x.org", rows[0]["Email"]);
        Assert.Equal("", rows[1]["Email"]);
        Assert.Equal("7", rows[0]["id"]);
    }

    [Theory]
    [InlineData(500, "SessionExpired: key 'abc' is no longer valid", typeof(SoapSessionExpiredException))]
    [InlineData(200, "The session key is invalid or has expired", typeof(SoapSessionExpiredException))]
    [InlineData(500, "Table locked", typeof(HttpRequestException))]
    public async Task Faults_raise_session_expired_or_http_errors(int status, string fault, Type expected)
    {
        // Each case answers every request with a fault carrying the given status and faultstring.
        _answer = _ => (status, $"<soap:Fault><faultcode>soap:Server</faultcode><faultstring>{fault}</faultstring></soap:Fault>");

        var ex = await Record.ExceptionAsync(() => new SoapConnector(_http)
            .FetchEntityAsync("c1", "person", new EntityMappingConfig(), Config(), "old", null));

        // Faults about an expired or invalid session key become SoapSessionExpiredException
        // carrying the fault text, whether the status is 200 or 500. Other faults with status 500
        // raise HttpRequestException.
        Assert.IsType(expected, ex);
        if (ex is SoapSessionExpiredException expired) Assert.Equal(fault, expired.FaultString);
    }

    [Fact]
    public async Task Unknown_entity_and_missing_credentials_fail_before_any_call()
    {
        var config = Config();
        // Removing the incremental credentials makes an incremental key request fail.
        config.IncrementalPull = null;

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => new SoapConnector(_http)
            .FetchEntityAsync("c1", "rooms", new EntityMappingConfig(), config, "k", null));
        await Assert.ThrowsAsync<InvalidOperationException>(() => new SoapAuthService(_http).GetKeyAsync(config, fullPull: false));

        // The error for an unknown entity lists the configured table names, and neither failure
        // reached the listener.
        Assert.Contains("Available: person", unknown.Message);
        Assert.Empty(_requests);
    }
}

/*
 * Provides two disposable test helpers: an in-process HTTP server with canned routes and a
 * temporary folder. The server's constructor starts a background loop that handles one request at
 * a time. The loop records each path, body and content type under a lock on Requests before it
 * picks a route, so tests read Requests, Bodies and BodyTypes by index in arrival order. Map can
 * be chained and can be called after the server has started. Routes and records each have their
 * own lock because the loop runs on a thread-pool thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvmeVan.Client.Tests;

/// <summary>
/// A hub on 127.0.0.1 with a free port: answers the mapped paths (path and query, or path only),
/// 404 for the rest, and records every request's path and query and body.
/// </summary>
public sealed class TestHub : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by path plus query, or by the bare path; mapping the same key again replaces the
    /// earlier route.
    /// </summary>
    private readonly Dictionary<string, (int Status, byte[] Body, string Type, string? FileName)> _routes = new();

    /// <summary>
    /// The port is chosen once, at construction. Url has no trailing slash, so the listener prefix
    /// adds one.
    /// </summary>
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    public List<string> Requests { get; } = new();
    public List<byte[]> Bodies { get; } = new();
    public List<string?> BodyTypes { get; } = new();

    public TestHub()
    {
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        // Not awaited; the loop ends when GetContextAsync throws after Dispose closes the
        // listener.
        Task.Run(ServeAsync);
    }

    public TestHub Map(string path, string body, int status = 200, string type = "application/json") =>
        Map(path, Encoding.UTF8.GetBytes(body), status, type);

    public TestHub Map(string path, byte[] body, int status = 200, string type = "application/octet-stream", string? fileName = null)
    {
        lock (_routes) _routes[path] = (status, body, type, fileName);
        return this;
    }

    /// <summary>An address nothing listens on.</summary>
    public static string Unreachable => $"http://127.0.0.1:{FreePort()}";

    /// <summary>
    /// Asks the OS for an ephemeral port by binding to port 0, then releases it. The port is only
    /// known to be free at that moment.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            var request = ctx.Request;
            using (var body = new MemoryStream())
            {
                // The body is read and recorded before the response is written, so by the time a
                // client call returns, its upload body is already available to the test.
                request.InputStream.CopyTo(body);
                lock (Requests)
                {
                    Requests.Add(request.Url.PathAndQuery);
                    Bodies.Add(body.ToArray());
                    BodyTypes.Add(request.ContentType);
                }
            }
            (int Status, byte[] Body, string Type, string? FileName) route;
            bool found;
            // An exact path-and-query route wins. Otherwise a bare-path route matches the path
            // with any query string.
            lock (_routes)
                found = _routes.TryGetValue(request.Url.PathAndQuery, out route) || _routes.TryGetValue(request.Url.AbsolutePath, out route);
            if (!found) route = (404, Array.Empty<byte>(), "text/plain", null);
            ctx.Response.StatusCode = route.Status;
            ctx.Response.ContentType = route.Type;
            // Supplies the download's file name, which the client keeps as the cached name, as
            // with Deck.pptx.
            if (route.FileName != null)
                ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{route.FileName}\"");
            ctx.Response.ContentLength64 = route.Body.Length;
            ctx.Response.OutputStream.Write(route.Body, 0, route.Body.Length);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A fresh temporary folder, deleted with its contents on dispose.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evmevan-client-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // Deletion errors are ignored, so a file that cannot be removed never fails a test's
        // dispose.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Extra command-line switches for the embedded WebView2 browser, derived from the hub URL.
/// </summary>
public static class WebViewArguments
{
    /// <summary>
    /// Builds the WebView2 command-line arguments for <paramref name="hubUrl"/>: the hub's
    /// port is always allowlisted, and for a non-loopback plain-http hub the hub's authority is also
    /// treated as a secure origin.
    /// </summary>
    /// <param name="hubUrl">Hub base URL (e.g., http://10.0.0.5:3081 or https://hub.example:8443).</param>
    /// <returns>The argument string to pass to <see cref="Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions"/>.</returns>
    public static string For(string hubUrl)
    {
        var uri = new Uri(hubUrl);

        var arguments = $"--explicitly-allowed-ports={uri.Port}";

        // Loopback hosts are already treated as secure origins by the browser, so only a remote
        // plain-http hub needs the override.
        if (uri.Scheme == Uri.UriSchemeHttp && !uri.IsLoopback)
        {
            arguments += " --unsafely-treat-insecure-origin-as-secure=" + uri.GetLeftPart(UriPartial.Authority);
        }

        return arguments;
    }
}

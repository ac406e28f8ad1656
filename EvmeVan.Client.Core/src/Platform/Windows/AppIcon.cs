namespace EvmeVan.Client.Core.Platform.Windows;

using System;
using System.Drawing;
using EvmeVan.Client.Core.Services;

/// <summary>
/// The application's icon, loaded from an embedded resource.
/// <c>main</c> builds use <c>Resources/app.ico</c>; every other branch uses
/// <c>Resources/app-dev.ico</c>. The branch is taken from <see cref="ClientVersionInfo.Branch"/>.
/// </summary>
public static class AppIcon
{
    private static Icon? _icon;

    /// <summary>Icon for this build's branch, or null if the embedded branch asset is missing (callers keep a fallback).</summary>
    public static Icon? Get() => _icon ??= Load(ClientVersionInfo.Branch);

    public static Icon? Load(string branch)
    {
        // Any branch other than "main" (compared case-insensitively), including an empty one, gets
        // the dev icon.
        var resourceName = !string.Equals(branch, "main", StringComparison.OrdinalIgnoreCase)
            ? "EvmeVan.Client.Core.Resources.app-dev.ico"
            : "EvmeVan.Client.Core.Resources.app.ico";
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream(resourceName);
        // Icon copies the data it needs during construction, so the stream can be disposed once
        // this method returns.
        return stream is null ? null : new Icon(stream);
    }
}

using System.Reflection;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Client version baked into the build. Reads the entry assembly's informational
/// version, keeping only the part before any "+..." suffix; falls back to "dev".
/// </summary>
public static class ClientVersionInfo
{
    /// <summary>
    /// Evaluated once on first access to the class; later changes to the entry assembly are not
    /// seen.
    /// </summary>
    public static string Current { get; } = Resolve();

    /// <summary>"dev" or "release". Read from the BuildChannel AssemblyMetadata
    /// attribute. Falls back to "dev" when the attribute is missing or empty.</summary>
    public static string BuildChannel { get; } =
        Assembly.GetEntryAssembly()
            ?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildChannel")
            ?.Value is { Length: > 0 } ch
            ? ch
            : "dev";

    /// <summary>Git branch the build was cut from, or <c>null</c> when the
    /// BuildBranch AssemblyMetadata attribute is missing or empty.</summary>
    public static string? Branch { get; } =
        Assembly.GetEntryAssembly()
            ?.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "BuildBranch")
            ?.Value is { Length: > 0 } b
            ? b
            : null;

    /// <summary>Version to show in the UI: the version followed by the branch
    /// in parentheses when a branch is known.</summary>
    public static string VersionDisplay => FormatVersionDisplay(Current, Branch);

    /// <summary>Title-bar suffix ( " (branch)" for non-main branches, " (dev)"
    /// when no branch is known; empty for main).</summary>
    public static string TitleSuffix => FormatTitleSuffix(Branch);

    public static string FormatTitleSuffix(string? branch)
    {
        // Main branch builds get no suffix; the check ignores case, so "Main" also gives an empty
        // suffix.
        if (string.Equals(branch, "main", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        // A null or empty branch shows as " (dev)", e.g. null gives " (dev)" and "feature-x" gives
        // " (feature-x)".
        return $" ({(string.IsNullOrEmpty(branch) ? "dev" : branch)})";
    }

    public static string FormatVersionDisplay(string version, string? branch)
    {
        if (string.IsNullOrEmpty(branch))
            return version;
        return $"{version} ({branch})";
    }

    /// <summary>
    /// Default auto-update setting for this build's BuildChannel: OFF for the
    /// release channel, ON for any other channel.
    /// </summary>
    public static bool DefaultAutoUpdate => IsAutoUpdateDefaultFor(BuildChannel);

    /// <summary>
    /// Only "release" (any case) turns auto-update off by default; "dev", "beta" and empty all
    /// default it on.
    /// </summary>
    public static bool IsAutoUpdateDefaultFor(string buildChannel) =>
        !string.Equals(buildChannel, "release", StringComparison.OrdinalIgnoreCase);

    private static string Resolve()
    {
        // Keep just the tag if a "+..." suffix is present.
        var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                     ?.InformationalVersion;

        if (string.IsNullOrWhiteSpace(info))
            return "dev";

        // A '+' at index 0 is not treated as a suffix, so "+abc" is returned whole; "1.4.2+9f3c"
        // gives "1.4.2".
        var plus = info.IndexOf('+');
        return plus > 0 ? info[..plus] : info;
    }
}

namespace EvmeVan.Client.Core.Services;

using EvmeVan.Client.Core.Configuration;

/// <summary>
/// Stable identity for this physical station config: eventCode | mode | station | machine,
/// lower-cased, and installation of downloaded station themes.
/// </summary>
public static class StationThemeInstaller
{
    public static string ComputeStationId(ClientConfig config, string machineName)
    {
        // Falls back from station name to room code to machine name, so the id is always four
        // fields.
        var station = !string.IsNullOrWhiteSpace(config.StationName) ? config.StationName
            : !string.IsNullOrWhiteSpace(config.RoomCode) ? config.RoomCode
            : machineName;

        // Lower-casing makes the id match regardless of how names are typed in config, e.g.
        // "EV1|Room|A1|PC7" becomes "ev1|room|a1|pc7".
        return $"{config.EventCode}|{config.Mode}|{station}|{machineName}".ToLowerInvariant();
    }

    /// <summary>
    /// Persists a downloaded theme into the cache and records its path in the config under
    /// the given kind.
    /// </summary>
    public static string Install(string kind, string themeJson, string cacheDirectory, ClientConfig config)
    {
        var themeDir = Path.Combine(cacheDirectory, "themes");
        Directory.CreateDirectory(themeDir);

        // One file per kind, lower-cased; reinstalling a kind overwrites the previous theme.
        var themePath = Path.Combine(themeDir, $"{kind.ToLowerInvariant()}.json");
        File.WriteAllText(themePath, themeJson);

        config.StationThemes ??= new Dictionary<string, string>();
        config.StationThemes[kind.ToLowerInvariant()] = themePath;

        return themePath;
    }
}

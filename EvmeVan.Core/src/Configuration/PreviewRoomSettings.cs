namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for the Preview Room kiosk station
/// </summary>
public class PreviewRoomSettings
{
    /// <summary>
    /// Seconds of inactivity before the preview room wipes its displays back to idle
    /// </summary>
    public int InactivityTimeoutSeconds { get; set; } = 120;

    /// <summary>
    /// Selected scanner simulation profile: keyboard, serial, camera
    /// </summary>
    public string ScannerMode { get; set; } = "keyboard";
}

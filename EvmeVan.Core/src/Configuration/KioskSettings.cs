using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for kiosk mode operation
/// </summary>
public class KioskSettings
{
    /// <summary>
    /// Enable kiosk mode
    /// </summary>
    public bool Enabled { get; set; } = false;

    /// <summary>
    /// Run fullscreen without browser chrome
    /// </summary>
    public bool Fullscreen { get; set; } = true;

    /// <summary>
    /// Hide cursor after inactivity period
    /// </summary>
    public bool HideCursorOnInactivity { get; set; } = true;

    /// <summary>
    /// Seconds of inactivity before hiding cursor
    /// </summary>
    public int CursorHideDelaySeconds { get; set; } = 10;

    /// <summary>
    /// Disable keyboard shortcuts (except unlock sequence)
    /// </summary>
    public bool DisableKeyboardShortcuts { get; set; } = true;

    /// <summary>
    /// Disable Windows key
    /// </summary>
    public bool DisableWindowsKey { get; set; } = true;

    /// <summary>
    /// Disable Alt+Tab
    /// </summary>
    public bool DisableAltTab { get; set; } = true;

    /// <summary>
    /// Disable right-click context menu
    /// </summary>
    public bool DisableContextMenu { get; set; } = true;

    /// <summary>
    /// Disable Task Manager shortcut (Ctrl+Shift+Esc)
    /// </summary>
    public bool DisableTaskManager { get; set; } = true;

    /// <summary>
    /// Special key sequence to unlock administrative access
    /// Default: Ctrl+Alt+Shift+K
    /// </summary>
    public string UnlockKeySequence { get; set; } = "Ctrl+Alt+Shift+K";

    /// <summary>
    /// Require password to unlock admin access
    /// </summary>
    public bool RequireUnlockPassword { get; set; } = true;

    /// <summary>
    /// Password to unlock admin access (should be stored securely)
    /// </summary>
    public string? UnlockPassword { get; set; }

    /// <summary>
    /// Show on-screen keyboard for password entry
    /// </summary>
    public bool ShowOnScreenKeyboard { get; set; } = true;

    /// <summary>
    /// Enable touch gestures (swipe, tap)
    /// </summary>
    public bool EnableTouchGestures { get; set; } = true;

    /// <summary>
    /// Automatically return to home screen after inactivity
    /// </summary>
    public bool AutoResetToHome { get; set; } = true;

    /// <summary>
    /// Seconds of inactivity before returning to home
    /// </summary>
    public int InactivityTimeoutSeconds { get; set; } = 300; // 5 minutes

    /// <summary>
    /// Show reset warning before returning to home
    /// </summary>
    public bool ShowResetWarning { get; set; } = true;

    /// <summary>
    /// Seconds before reset to show warning
    /// </summary>
    public int ResetWarningSeconds { get; set; } = 30;

    /// <summary>
    /// Enable screensaver mode after extended inactivity
    /// </summary>
    public bool EnableScreensaver { get; set; } = true;

    /// <summary>
    /// Seconds of inactivity before screensaver activates
    /// </summary>
    public int ScreensaverDelaySeconds { get; set; } = 600; // 10 minutes

    /// <summary>
    /// Screensaver content type: Blank, Logo, Slideshow, Clock, Video
    /// </summary>
    public string ScreensaverType { get; set; } = "Logo";

    /// <summary>
    /// Path to screensaver content
    /// </summary>
    public string? ScreensaverContentPath { get; set; }

    /// <summary>
    /// Show clock in screensaver
    /// </summary>
    public bool ScreensaverShowClock { get; set; } = true;

    /// <summary>
    /// Show event information in screensaver
    /// </summary>
    public bool ScreensaverShowEventInfo { get; set; } = true;

    /// <summary>
    /// Prevent system sleep mode
    /// </summary>
    public bool DisableSleep { get; set; } = true;

    /// <summary>
    /// Prevent display off
    /// </summary>
    public bool DisableScreenTimeout { get; set; } = true;

    /// <summary>
    /// Keep display awake even if monitor is off
    /// </summary>
    public bool PreventDisplayOff { get; set; } = true;

    /// <summary>
    /// Restart application on crash
    /// </summary>
    public bool AutoRestart { get; set; } = true;

    /// <summary>
    /// Maximum restart attempts before giving up
    /// </summary>
    public int MaxRestartAttempts { get; set; } = 3;

    /// <summary>
    /// Delay between restart attempts
    /// </summary>
    public int RestartDelaySeconds { get; set; } = 5;

    /// <summary>
    /// Simplified UI with larger controls for touch
    /// </summary>
    public bool SimplifiedUI { get; set; } = true;

    /// <summary>
    /// Hide advanced features not needed in kiosk mode
    /// </summary>
    public bool HideAdvancedFeatures { get; set; } = true;

    /// <summary>
    /// Large touch targets (minimum 44x44 pixels)
    /// </summary>
    public bool UseLargeTouchTargets { get; set; } = true;

    /// <summary>
    /// Font scaling factor for better readability
    /// </summary>
    public double FontScaleFactor { get; set; } = 1.2;

    /// <summary>
    /// Button/control scaling factor
    /// </summary>
    public double ControlScaleFactor { get; set; } = 1.2;

    /// <summary>
    /// Show navigation instructions on home screen
    /// </summary>
    public bool ShowInstructions { get; set; } = true;

    /// <summary>
    /// Custom welcome message
    /// </summary>
    public string? WelcomeMessage { get; set; }

    /// <summary>
    /// Custom footer message
    /// </summary>
    public string? FooterMessage { get; set; }

    /// <summary>
    /// Enable audio feedback for interactions
    /// </summary>
    public bool EnableAudioFeedback { get; set; } = false;

    /// <summary>
    /// Enable haptic feedback (if device supports it)
    /// </summary>
    public bool EnableHapticFeedback { get; set; } = false;

    /// <summary>
    /// Enable high contrast mode
    /// </summary>
    public bool HighContrastMode { get; set; } = false;

    /// <summary>
    /// Show breadcrumb navigation
    /// </summary>
    public bool ShowBreadcrumbs { get; set; } = false;

    /// <summary>
    /// Allow print functionality
    /// </summary>
    public bool AllowPrinting { get; set; } = false;

    /// <summary>
    /// Allow export functionality
    /// </summary>
    public bool AllowExport { get; set; } = false;

    /// <summary>
    /// Restrict access to specific sections only
    /// </summary>
    public string? AllowedSections { get; set; }

    /// <summary>
    /// Log all user interactions
    /// </summary>
    public bool LogUserInteractions { get; set; } = true;

    /// <summary>
    /// Show statistics on usage
    /// </summary>
    public bool ShowUsageStatistics { get; set; } = true;

    /// <summary>
    /// Validates kiosk settings
    /// </summary>
    public bool Validate(out List<string> errors)
    {
        // Every rule is skipped when kiosk mode is off, so a disabled kiosk always validates,
        // whatever its values.
        errors = new List<string>();

        if (Enabled)
        {
            if (CursorHideDelaySeconds < 0 || CursorHideDelaySeconds > 300)
            {
                errors.Add("Cursor hide delay must be between 0 and 300 seconds.");
            }

            if (InactivityTimeoutSeconds < 0 || InactivityTimeoutSeconds > 3600)
            {
                errors.Add("Inactivity timeout must be between 0 and 3600 seconds.");
            }

            if (ResetWarningSeconds < 0 || ResetWarningSeconds > 300)
            {
                errors.Add("Reset warning duration must be between 0 and 300 seconds.");
            }

            // The warning has to fit inside the inactivity window; this applies only when
            // auto-reset is on. For example, 300 s with a 30 s warning passes, and both at 0 fail.
            if (ResetWarningSeconds >= InactivityTimeoutSeconds && AutoResetToHome)
            {
                errors.Add("Reset warning duration must be less than inactivity timeout.");
            }

            // Nothing requires the screensaver delay to exceed the inactivity timeout; the
            // defaults are 600 s against 300 s.
            if (ScreensaverDelaySeconds < 0 || ScreensaverDelaySeconds > 7200)
            {
                errors.Add("Screensaver delay must be between 0 and 7200 seconds.");
            }

            var validScreensaverTypes = new[] { "Blank", "Logo", "Slideshow", "Clock", "Video" };
            if (!validScreensaverTypes.Contains(ScreensaverType, StringComparer.OrdinalIgnoreCase))
            {
                errors.Add($"Screensaver type must be one of: {string.Join(", ", validScreensaverTypes)}");
            }

            // Zero is accepted, so restarts can be turned off this way while AutoRestart stays
            // true.
            if (MaxRestartAttempts < 0 || MaxRestartAttempts > 10)
            {
                errors.Add("Max restart attempts must be between 0 and 10.");
            }

            if (RestartDelaySeconds < 1 || RestartDelaySeconds > 60)
            {
                errors.Add("Restart delay must be between 1 and 60 seconds.");
            }

            if (FontScaleFactor < 0.5 || FontScaleFactor > 3.0)
            {
                errors.Add("Font scale factor must be between 0.5 and 3.0.");
            }

            if (ControlScaleFactor < 0.5 || ControlScaleFactor > 3.0)
            {
                errors.Add("Control scale factor must be between 0.5 and 3.0.");
            }

            // A password is required only when it is enforced; its strength is not checked.
            if (RequireUnlockPassword && string.IsNullOrWhiteSpace(UnlockPassword))
            {
                errors.Add("Unlock password is required when password protection is enabled.");
            }

            if (string.IsNullOrWhiteSpace(UnlockKeySequence))
            {
                errors.Add("Unlock key sequence is required for kiosk mode.");
            }
        }

        return errors.Count == 0;
    }

    /// <summary>
    /// Gets allowed sections as an array
    /// </summary>
    public string[]? GetAllowedSectionsArray()
    {
        // Null here means there is no restriction, which is different from an empty list.
        if (string.IsNullOrWhiteSpace(AllowedSections))
            return null;

        return AllowedSections
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .ToArray();
    }

    /// <summary>
    /// Checks if a section is allowed
    /// </summary>
    public bool IsSectionAllowed(string sectionName)
    {
        var allowed = GetAllowedSectionsArray();
        // With no list configured, every section is allowed; otherwise names are matched ignoring
        // case.
        return allowed == null || allowed.Contains(sectionName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Gets kiosk mode status message
    /// </summary>
    public string GetStatusMessage()
    {
        if (!Enabled)
            return "Kiosk mode disabled";

        var features = new List<string>();
        
        if (Fullscreen)
            features.Add("fullscreen");
        
        if (DisableKeyboardShortcuts)
            features.Add("restricted input");
        
        // Times are shown in raw seconds, for example "auto-reset after 300s".
        if (AutoResetToHome)
            features.Add($"auto-reset after {InactivityTimeoutSeconds}s");
        
        if (EnableScreensaver)
            features.Add($"screensaver after {ScreensaverDelaySeconds}s");

        // The plain message covers a kiosk that is enabled but has all four features turned off.
        return features.Any() 
            ? $"Kiosk mode enabled: {string.Join(", ", features)}" 
            : "Kiosk mode enabled";
    }
}

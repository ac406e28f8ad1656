using System;
using System.Collections.Generic;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Strongly-typed settings for application configuration with embedded identity
/// </summary>
public class AppSettings
{
    /// <summary>
    /// Server/workstation name for identification
    /// </summary>
    public string ComputerName { get; set; } = string.Empty;
    
    /// <summary>
    /// Default route to display on application startup
    /// </summary>
    public string DefaultRoute { get; set; } = "/admin";
    
    /// <summary>
    /// Whether this instance is a central Cloud Sync Hub (Dashboard)
    /// </summary>
    public bool IsCloudServer { get; set; } = false;
    
    /// <summary>
    /// Whether admin section is accessible
    /// </summary>
    public bool AdminAccessEnabled { get; set; } = true;
    
    /// <summary>
    /// Event code this server is tied to - determines what data is synced and processed
    /// </summary>
    public string? EventCode { get; set; }
    
    /// <summary>
    /// Automatically assigns 'IsPrimary' on activation to newly added Speakers
    /// </summary>
    public bool AutoAssignPrimaryOnCreate { get; set; } = false;
    
    /// <summary>
    /// Unique server code for orphan tracking in distributed architecture
    /// Identifies which server instance created session markers
    /// </summary>
    public string? ServerCode { get; set; }
    
    /// <summary>
    /// The specific claim key this server instance will process
    /// </summary>
    public string? ServerClaimKey { get; set; }
    
    /// <summary>
    /// Cloud API endpoint URL for this server instance (used for master pull)
    /// </summary>
    public string? CloudApiEndpoint { get; set; }
    
    /// <summary>
    /// Room code for presentation kiosk - determines which presentations to show
    /// </summary>
    public string? RoomCode { get; set; }
    
    /// <summary>
    /// Display code for signage/telecran - determines which carousel to show
    /// </summary>
    public string? DisplayCode { get; set; }
    
    /// <summary>
    /// Enable kiosk mode (fullscreen, no chrome, limited input)
    /// </summary>
    public bool KioskMode { get; set; } = false;
    
    /// <summary>
    /// Enable this specific workstation to pipeline out testing actions (bypasses strict database lockouts)
    /// </summary>
    public bool IsTestStation { get; set; } = false;

    /// <summary>
    /// Enable dark mode for comfortable viewing
    /// </summary>
    public bool DarkMode { get; set; } = false;
    
    /// <summary>
    /// Auto-start on system boot
    /// </summary>
    public bool AutoStart { get; set; } = false;
    
    /// <summary>
    /// Minimize to system tray instead of closing
    /// </summary>
    public bool MinimizeToTray { get; set; } = false;
    
    /// <summary>
    /// Enable detailed debug logging
    /// </summary>
    public bool EnableDebugMode { get; set; } = false;
    
    /// <summary>
    /// Enable verbose logging for troubleshooting
    /// </summary>
    public bool EnableVerboseLogging { get; set; } = false;
    
    /// <summary>
    /// Application title displayed in window
    /// </summary>
    public string ApplicationTitle { get; set; } = "EvmeVan";
    
    /// <summary>
    /// Show system tray icon
    /// </summary>
    public bool ShowSystemTray { get; set; } = true;
    
    /// <summary>
    /// Primary color (hex color code)
    /// </summary>
    public string? PrimaryColor { get; set; }
    
    /// <summary>
    /// Secondary color (hex color code)
    /// </summary>
    public string? SecondaryColor { get; set; }
    
    /// <summary>
    /// UI theme: light, dark, or auto (system)
    /// </summary>
    public string Theme { get; set; } = "auto";
    
    /// <summary>
    /// Enable automatic updates
    /// </summary>
    public bool AutoUpdateEnabled { get; set; } = false;
    
    /// <summary>
    /// Default culture/locale code (e.g., en-US, fr-FR, es-ES)
    /// </summary>
    public string DefaultCulture { get; set; } = "en-US";
    
    /// <summary>
    /// Current application display language (en-GB, fr-FR, es, it)
    /// </summary>
    public string AppLanguage { get; set; } = "en-GB";
    
    /// <summary>
    /// Default time zone for the application
    /// </summary>
    public string DefaultTimeZone { get; set; } = "Europe/Paris";
    
    /// <summary>
    /// Current logged-in user identifier
    /// </summary>
    public string? CurrentUser { get; set; }
    
    /// <summary>
    /// User requires authentication
    /// </summary>
    public bool RequireAuthentication { get; set; } = false;
    
    /// <summary>
    /// Session timeout in minutes (0 = no timeout)
    /// </summary>
    public int SessionTimeoutMinutes { get; set; } = 0;
    
    /// <summary>
    /// Enable offline mode capabilities
    /// </summary>
    public bool EnableOfflineMode { get; set; } = true;
    
    /// <summary>
    /// Check for updates on startup
    /// </summary>
    public bool CheckForUpdatesOnStartup { get; set; } = true;

    /// <summary>
    /// Update check interval in hours
    /// </summary>
    public int UpdateCheckIntervalHours { get; set; } = 24;

    /// <summary>
    /// Update channel name
    /// </summary>
    public string UpdateChannel { get; set; } = "release";

    // ========== Validation ==========

    /// <summary>
    /// Validates the configuration settings
    /// </summary>
    public bool Validate(out List<string> errors)
    {
        // Errors are collected rather than thrown, so one call reports every problem at once; the
        // list is never null on return.
        errors = new List<string>();

        if (string.IsNullOrWhiteSpace(DefaultRoute))
        {
            errors.Add("Default route is required.");
        }
        else if (!IsValidRoute(DefaultRoute))
        {
            // IsValidRoute is checked only after the blank test above, because it calls
            // ToLowerInvariant on the route and would throw on null.
            errors.Add("Default route must be one of: /, /admin, /preview, /room, /signage, /setup");
        }

        // Zero or a negative interval is rejected; the default is 24.
        if (UpdateCheckIntervalHours < 1)
        {
            errors.Add("Update check interval must be at least 1 hour.");
        }

        // Zero is allowed and means no timeout, so only negatives fail.
        if (SessionTimeoutMinutes < 0)
        {
            errors.Add("Session timeout cannot be negative.");
        }

        return errors.Count == 0;
    }

    /// <summary>
    /// Checks if the specified route is valid
    /// </summary>
    public bool IsValidRoute(string route)
    {
        // The match is exact apart from case: "admin" without a slash, or " /admin" with a space,
        // is not valid here, even though GetNormalizedDefaultRoute would accept both.
        var validRoutes = new[] { "/", "/admin", "/preview", "/room", "/signage", "/setup" };
        // Lowercasing before an ordinal ignore-case comparison is redundant but harmless; a null
        // route throws.
        return Array.Exists(validRoutes, r => r.Equals(route.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase));
    }

    // ========== Helper Methods ==========

    /// <summary>
    /// Gets the normalized default route (with leading slash)
    /// </summary>
    public string GetNormalizedDefaultRoute()
    {
        if (string.IsNullOrWhiteSpace(DefaultRoute))
        {
            // Falls back to the same value as the property default, so a blank setting behaves
            // like an unset one.
            return "/admin";
        }

        // Trim comes before the slash check so " room" becomes "/room" and not "/ room".
        var route = DefaultRoute.Trim();
        
        // Ensure it starts with /
        if (!route.StartsWith('/'))
        {
            route = "/" + route;
        }

        // The result is not checked against the valid route list, so "Admin" becomes "/admin" but
        // "foo" becomes "/foo".
        return route.ToLowerInvariant();
    }

    /// <summary>
    /// Gets a human-readable description of the configuration
    /// </summary>
    public string GetConfigurationDescription()
    {
        var parts = new List<string>();

        if (IsCloudServer)
        {
            parts.Add("Type: Cloud Hub");
        }
        
        // ComputerName is always listed, even when empty, giving "Computer: " in that case.
        parts.Add($"Computer: {ComputerName}");
        
        if (!string.IsNullOrWhiteSpace(EventCode))
        {
            parts.Add($"Event: {EventCode}");
        }
        else
        {
            parts.Add("Event: (All Events)");
        }

        parts.Add($"Default Route: {DefaultRoute}");

        if (!string.IsNullOrWhiteSpace(RoomCode))
        {
            parts.Add($"Room: {RoomCode}");
        }
        
        if (!string.IsNullOrWhiteSpace(DisplayCode))
        {
            parts.Add($"Display: {DisplayCode}");
        }
        
        if (KioskMode)
        {
            parts.Add("Kiosk Mode: Enabled");
        }

        if (IsTestStation)
        {
            parts.Add("Testing Station");
        }

        if (!AdminAccessEnabled)
        {
            parts.Add("Admin Access: Disabled");
        }

        // Parts are joined with " | ", for example "Computer: X | Event: (All Events) | Default
        // Route: /admin".
        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Determines the primary use case for this instance
    /// </summary>
    public string GetPrimaryUseCase()
    {
        if (IsCloudServer) return "Cloud Hub (Central Repository)";
        
        // The raw DefaultRoute is used, not the normalized one, so "admin" without a slash or with
        // surrounding spaces falls to "General Purpose"; "/" and "/setup" also land there.
        return DefaultRoute?.ToLowerInvariant() switch
        {
            "/admin" => "Administrative Server",
            "/preview" => "Preview/Check-in Station",
            "/room" => "Room Presentation Kiosk",
            "/signage" => "Digital Signage Display",
            _ => "General Purpose"
        };
    }

    /// <summary>
    /// Gets the event code in display format (shows 'All Events' if null)
    /// </summary>
    public string GetEventCodeDisplay()
    {
        // A blank or whitespace code is shown as "(All Events)", matching
        // GetConfigurationDescription.
        return string.IsNullOrWhiteSpace(EventCode) ? "(All Events)" : EventCode;
    }

    /// <summary>
    /// Gets the event code for filtering (returns DEFAULT if null)
    /// </summary>
    public string GetEventCodeOrDefault()
    {
        // Filtering uses the literal "DEFAULT" for a blank code, so a blank code here never means
        // all events.
        return string.IsNullOrWhiteSpace(EventCode) ? "DEFAULT" : EventCode;
    }
}

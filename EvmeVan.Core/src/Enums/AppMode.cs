namespace EvmeVan.Core.Enums;

/// <summary>
/// Operating mode of the application instance
/// </summary>
public enum AppMode
{
    /// <summary>
    /// Zero is Unknown, so an unset or default value never means a real mode.
    /// </summary>
    Unknown = 0,
    Preview = 1,
    Room = 2,
    Signage = 3,
    Admin = 4,
    /// <summary>
    /// This value is set apart from the others at 99.
    /// </summary>
    Development = 99
}

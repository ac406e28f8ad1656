namespace EvmeVan.Core.Services.Updates;

/// <summary>
/// Status of a client's version compared to server's recommended version
/// </summary>
public enum ClientUpdateStatus
{
    /// <summary>
    /// Client version matches server recommendation
    /// </summary>
    Current,

    /// <summary>
    /// Update available, not required
    /// </summary>
    UpdateAvailable,

    /// <summary>
    /// Below minimum version, update required
    /// </summary>
    Outdated,

    /// <summary>
    /// Update currently in progress
    /// </summary>
    Updating,

    /// <summary>
    /// Update failed or encountered errors
    /// </summary>
    Error,

    /// <summary>
    /// No version information available
    /// </summary>
    Unknown
}

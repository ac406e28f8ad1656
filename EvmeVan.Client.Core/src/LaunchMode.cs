namespace EvmeVan.Client.Core;

/// <summary>
/// How a presentation controller opens a file: in its normal editing window, or as a full-screen
/// show. Kept apart from Core's LaunchMode (Present/Edit), which the controllers also import.
/// </summary>
public enum LaunchMode
{
    Normal,
    FullScreen
}

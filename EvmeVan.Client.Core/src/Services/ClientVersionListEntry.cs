namespace EvmeVan.Client.Core.Services;

/// <summary>
/// One entry from the hub's list of client versions.
/// </summary>
public sealed record ClientVersionListEntry(
    string Version,
    string? Sha256Hash,
    DateTime? ReleasedDateUtc,
    string? ReleaseNotes);

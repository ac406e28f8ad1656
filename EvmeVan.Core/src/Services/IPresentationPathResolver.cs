namespace EvmeVan.Core.Services;

/// <summary>
/// Maps a presentation and event code to its storage folders and file names; directory lookups are
/// async, name building is not.
/// </summary>
public interface IPresentationPathResolver
{
    /// <summary>
    /// Returns the canonical directory of a presentation
    /// </summary>
    Task<string> GetCanonicalDirectoryAsync(string presentationId, string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Returns the backup directory of a presentation
    /// </summary>
    Task<string> GetBackupDirectoryAsync(string presentationId, string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Returns the backup file name for a stored file and backup time
    /// </summary>
    string GetBackupFileName(string storedFileName, DateTimeOffset backupStamp);

    /// <summary>
    /// Returns the canonical file name for an original file name
    /// </summary>
    string GetCanonicalFileName(string originalFileName);
}

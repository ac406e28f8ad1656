namespace EvmeVan.Core.Services;

/// <summary>
/// Interface for Server Role Service
/// Determines the role of the current server (Primary, Backup, or Cloud) for sync operations
/// </summary>
public interface IServerRoleService
{
    /// <summary>
    /// Determines if the current server is a backup for the specified event
    /// </summary>
    Task<bool> IsBackupAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines if the current server is the primary for the specified event
    /// </summary>
    Task<bool> IsPrimaryAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the role of the current server for the specified event
    /// </summary>
    /// <returns>"Primary", "Backup", or "None"</returns>
    Task<string> GetRoleAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determines if the current server can write to the specified event
    /// Backup servers are read-only
    /// </summary>
    Task<bool> CanWriteAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets whether this server is a cloud server
    /// </summary>
    bool IsCloudServer { get; }
}

/*
 * Contract for file transfer and storage. It covers syncing by SyncFileReference singly or in
 * batches, downloading, uploading and streaming with progress, hashing and integrity checks, file
 * info, existence and deletion. It also covers orphan cleanup, storage and disk-space figures,
 * configuration and directory checks, and per-room presentation file lists and manifests.
 */
namespace EvmeVan.Core.Services;

public interface IFileSyncService
{
    Task<bool> SyncFileAsync(SyncFileReference fileReference, CancellationToken cancellationToken = default);
    /// <summary>
    /// Batch sync returns FileSyncResult items rather than a single bool.
    /// </summary>
    Task<IEnumerable<FileSyncResult>> SyncFilesAsync(IEnumerable<SyncFileReference> fileReferences, CancellationToken cancellationToken = default);
    Task<bool> DownloadFileAsync(string sourceComputerName, string filePath, string destinationPath, CancellationToken cancellationToken = default);
    Task<bool> UploadFileAsync(string localFilePath, string remoteFilePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// The expected hash is a string, the same type ComputeFileHashAsync returns.
    /// </summary>
    Task<bool> VerifyFileIntegrityAsync(string filePath, string expectedHash, CancellationToken cancellationToken = default);
    Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken = default);
    Task<FileInfo?> GetFileInfoAsync(string filePath, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no cancellation token, as GetAvailableDiskSpaceAsync also does.
    /// </summary>
    Task<bool> FileExistsAsync(string filePath);
    Task<bool> DeleteFileAsync(string filePath, CancellationToken cancellationToken = default);
    Task<int> CleanupOrphanedFilesAsync(CancellationToken cancellationToken = default);
    Task<long> GetTotalStorageSizeAsync(CancellationToken cancellationToken = default);
    Task<Dictionary<string, object>> GetFileSyncStatisticsAsync(CancellationToken cancellationToken = default);
    Task<bool> ValidateConfigurationAsync(CancellationToken cancellationToken = default);
    Task<bool> EnsureStorageDirectoriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// path defaults to null.
    /// </summary>
    Task<long> GetAvailableDiskSpaceAsync(string? path = null);
    /// <summary>
    /// progressCallback receives long values and is optional.
    /// </summary>
    Task<bool> StreamFileAsync(string localFilePath, string remoteFilePath, Action<long>? progressCallback = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The reference result is nullable, and propertyName is optional.
    /// </summary>
    Task<SyncFileReference?> CreateFileReferenceAsync(string filePath, string fileType, string? propertyName = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// date is optional and defaults to null.
    /// </summary>
    Task<List<DTOs.FileSyncDto>> GetPresentationFilesForRoomAsync(string roomCode, string eventCode, DateTime? date = null, CancellationToken cancellationToken = default);
    Task<string> GetManifestAsync(string roomCode, string eventCode, CancellationToken cancellationToken = default);
}

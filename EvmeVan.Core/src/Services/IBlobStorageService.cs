/*
 * Contract for Azure blob access by container and path: reading a blob as bytes or into a caller's
 * stream, checking existence and properties, and building URLs.
 */
using Azure.Storage.Blobs.Models;

namespace EvmeVan.Core.Services;

public interface IBlobStorageService
{
    Task<byte[]?> DownloadBlobAsync(string containerName, string blobPath);
    Task<bool> StreamBlobAsync(string containerName, string blobPath, Stream outputStream);
    Task<BlobProperties?> GetBlobPropertiesAsync(string containerName, string blobPath);
    Task<bool> BlobExistsAsync(string containerName, string blobPath);
    /// <summary>
    /// Deletion takes a full blob URL rather than a container and path.
    /// </summary>
    Task<bool> DeleteBlobAsync(string blobUrl, CancellationToken cancellationToken = default);
    string? GetBlobUrl(string containerName, string blobPath);
    bool IsAvailable();
}

/*
 * Wraps an optional Azure Blob Storage client that the constructor creates once from
 * configuration. Every public method first checks that client and returns null or false when it is
 * absent. Exceptions are caught, logged and turned into the same null or false results, so callers
 * cannot tell "not found" from "failed". The read methods address blobs by container name and
 * path. DeleteBlobAsync instead takes a full blob URL, which BlobCleanupService passes from each
 * client version it removes.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace EvmeVan.Core.Services;

public class BlobStorageService : IBlobStorageService
{
    /// <summary>
    /// Stays null when no connection string is found or the client constructor throws. IsAvailable
    /// reports exactly this state.
    /// </summary>
    private readonly BlobServiceClient? _blobServiceClient;
    private readonly ILogger<BlobStorageService> _logger;

    public BlobStorageService(
        ILogger<BlobStorageService> logger,
        IConfiguration configuration)
    {
        _logger = logger;

        // Try to get connection string from configuration or environment
        var connectionString = configuration["CloudStorageConnectionString"]
            ?? Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING");

        // The configuration key wins over the environment variable whenever it is non-null. A key
        // set to an empty or blank string therefore hides the environment variable and leaves
        // storage disabled.
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            // A connection string the client rejects is only logged as a warning, so the
            // application still starts, with blob features off.
            try
            {
                _blobServiceClient = new BlobServiceClient(connectionString);
                _logger.LogInformation(
                    "BlobStorageService initialized with cloud storage connection string");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to initialize BlobServiceClient - blob storage features will be unavailable");
            }
        }
        else
        {
            _logger.LogInformation(
                "No cloud storage connection string configured - blob storage features disabled");
        }
    }

    /// <summary>
    /// Downloads the contents of a blob as a byte array.
    /// </summary>
    public async Task<byte[]?> DownloadBlobAsync(string containerName, string blobPath)
    {
        if (_blobServiceClient == null)
        {
            _logger.LogWarning(
                "BlobServiceClient not initialized - cannot download blob {BlobPath}", blobPath);
            return null;
        }

        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobPath);

            // The existence check turns a missing blob into a logged warning and a null result
            // instead of an exception from the download. This costs one extra request per call.
            if (!await blobClient.ExistsAsync())
            {
                _logger.LogWarning(
                    "Blob not found: {ContainerName}/{BlobPath}", containerName, blobPath);
                return null;
            }

            var response = await blobClient.DownloadContentAsync();
            // DownloadContentAsync buffers the whole blob in memory before it is copied into the
            // returned array. StreamBlobAsync avoids holding large files this way.
            var content = response.Value.Content.ToArray();

            _logger.LogInformation(
                "Downloaded blob: {ContainerName}/{BlobPath} ({Size} bytes)",
                containerName, blobPath, content.Length);

            return content;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error downloading blob: {ContainerName}/{BlobPath}", containerName, blobPath);
            return null;
        }
    }

    /// <summary>
    /// Streams a blob directly to an output stream.
    /// </summary>
    public async Task<bool> StreamBlobAsync(string containerName, string blobPath, Stream outputStream)
    {
        if (_blobServiceClient == null)
        {
            _logger.LogWarning(
                "BlobServiceClient not initialized - cannot stream blob {BlobPath}", blobPath);
            return false;
        }

        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobPath);

            if (!await blobClient.ExistsAsync())
            {
                _logger.LogWarning(
                    "Blob not found: {ContainerName}/{BlobPath}", containerName, blobPath);
                return false;
            }

            // The download writes straight into the caller's stream, which is neither rewound nor
            // disposed here. If an exception occurs partway, the stream may already hold partial
            // content while the method returns false.
            await blobClient.DownloadToAsync(outputStream);

            _logger.LogInformation(
                "Streamed blob: {ContainerName}/{BlobPath}", containerName, blobPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error streaming blob: {ContainerName}/{BlobPath}", containerName, blobPath);
            return false;
        }
    }

    /// <summary>
    /// Gets the properties of a blob (size, last modified, content type, etc.).
    /// </summary>
    public async Task<BlobProperties?> GetBlobPropertiesAsync(string containerName, string blobPath)
    {
        if (_blobServiceClient == null)
        {
            _logger.LogWarning("BlobServiceClient not initialized");
            return null;
        }

        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobPath);

            // A missing blob returns null without logging, the same result as an unavailable
            // client or a caught error.
            if (!await blobClient.ExistsAsync())
            {
                return null;
            }

            var properties = await blobClient.GetPropertiesAsync();
            return properties.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error getting blob properties: {ContainerName}/{BlobPath}", containerName, blobPath);
            return null;
        }
    }

    /// <summary>
    /// Checks if a blob exists.
    /// </summary>
    public async Task<bool> BlobExistsAsync(string containerName, string blobPath)
    {
        if (_blobServiceClient == null)
        {
            return false;
        }

        try
        {
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobPath);
            // False covers a missing blob, a disabled client and a failed request alike.
            return await blobClient.ExistsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error checking blob existence: {ContainerName}/{BlobPath}", containerName, blobPath);
            return false;
        }
    }

    /// <summary>
    /// Gets the full URI for a blob.
    /// </summary>
    public string? GetBlobUrl(string containerName, string blobPath)
    {
        if (_blobServiceClient == null)
        {
            return null;
        }

        try
        {
            // Building the client and its Uri is done locally without contacting storage. So a URL
            // is returned even for a blob that does not exist.
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobPath);
            return blobClient.Uri.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error getting blob URL: {ContainerName}/{BlobPath}", containerName, blobPath);
            return null;
        }
    }

    /// <summary>
    /// Deletes a blob from storage.
    /// </summary>
    /// <param name="blobUrl">Full URL of the blob to delete</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>True if deletion succeeded, false otherwise</returns>
    public async Task<bool> DeleteBlobAsync(string blobUrl, CancellationToken cancellationToken = default)
    {
        // BlobCleanupService treats every false from this method as a failed deletion and reports
        // PartialSuccess.
        if (_blobServiceClient == null)
        {
            _logger.LogWarning("Blob storage not available - cannot delete blob");
            return false;
        }

        try
        {
            // Parse blob URL to extract container and blob path
            // Example: https://account.blob.core.windows.net/container/path/to/blob
            // BlobUriBuilder also reads path-style URLs (http://127.0.0.1:10000/account/container/path),
            // where the account name comes before the container.
            var uri = new BlobUriBuilder(new Uri(blobUrl));

            // A URL carrying only a container name, or an empty path, lacks a blob name and is
            // rejected before any storage call.
            if (string.IsNullOrEmpty(uri.BlobContainerName) || string.IsNullOrEmpty(uri.BlobName))
            {
                _logger.LogError("Invalid blob URL format: {BlobUrl}", blobUrl);
                return false;
            }

            var containerName = uri.BlobContainerName;
            var blobName = uri.BlobName;

            _logger.LogInformation(
                "Deleting blob: Container={Container}, Path={Path}",
                containerName, blobName);

            // Only the container and blob name are taken from the URL. The request goes to the
            // account of the configured client, even if the URL names a different account or host.
            var containerClient = _blobServiceClient.GetBlobContainerClient(containerName);
            var blobClient = containerClient.GetBlobClient(blobName);

            // Delete blob, ignoring "not found" errors
            var response = await blobClient.DeleteIfExistsAsync(
                DeleteSnapshotsOption.None,
                cancellationToken: cancellationToken);

            // False here means nothing was deleted because the blob was absent. The caller sees it
            // the same as a failure, so an already-removed blob is counted as a failed deletion
            // during cleanup.
            if (response.Value)
            {
                _logger.LogInformation("Successfully deleted blob: {BlobUrl}", blobUrl);
                return true;
            }
            else
            {
                _logger.LogWarning("Blob does not exist or was already deleted: {BlobUrl}", blobUrl);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Also reached when new Uri rejects a relative, malformed or null URL, so bad input
            // yields false rather than an exception.
            _logger.LogError(ex, "Failed to delete blob: {BlobUrl}", blobUrl);
            return false;
        }
    }

    /// <summary>
    /// Checks if the blob storage service is available.
    /// </summary>
    public bool IsAvailable() => _blobServiceClient != null;
}

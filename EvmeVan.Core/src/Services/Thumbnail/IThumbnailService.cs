namespace EvmeVan.Core.Services.Thumbnail;

/// <summary>
/// Interface for thumbnail generation service
/// </summary>
public interface IThumbnailService
{
    /// <summary>
    /// Generate thumbnail for a file (PDF or image)
    /// </summary>
    /// <param name="sourceFilePath">Path to source file</param>
    /// <param name="outputDirectory">Directory to save thumbnail</param>
    /// <param name="size">Thumbnail size preset</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result containing thumbnail path or error message</returns>
    Task<ThumbnailResult> GenerateThumbnailAsync(string sourceFilePath, string outputDirectory, ThumbnailSize size = ThumbnailSize.Medium, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate multiple thumbnail sizes at once
    /// </summary>
    /// <param name="sourceFilePath">Path to source file</param>
    /// <param name="outputDirectory">Directory to save thumbnails</param>
    /// <param name="sizes">Array of sizes to generate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Enumerable of thumbnail results</returns>
    Task<IEnumerable<ThumbnailResult>> GenerateMultipleThumbnailsAsync(string sourceFilePath, string outputDirectory, ThumbnailSize[] sizes, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate folder thumbnail in canonical location
    /// </summary>
    /// <param name="sourceFilePath">Path to source file (local or network)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Thumbnail path or error message</returns>
    Task<string?> GenerateFolderThumbAsync(string sourceFilePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if file type is supported for thumbnail generation
    /// </summary>
    bool IsThumbnailSupported(string filePath);

    /// <summary>
    /// Delete existing thumbnail
    /// </summary>
    Task<bool> DeleteThumbnailAsync(string thumbnailPath);

    /// <summary>
    /// Get dimensions for a size preset
    /// </summary>
    (int width, int height) GetDimensions(ThumbnailSize size);
}

/// <summary>
/// Thumbnail size presets
/// </summary>
public enum ThumbnailSize
{
    /// <summary>
    /// Smallest preset; GetDimensions gives the pixel size of each preset.
    /// </summary>
    Small,
    /// <summary>
    /// Default preset used by GenerateThumbnailAsync.
    /// </summary>
    Medium,
    /// <summary>
    /// Largest preset. Generating several sizes at once returns one result per requested size, so a
    /// failure for one size does not stop the others.
    /// </summary>
    Large
}

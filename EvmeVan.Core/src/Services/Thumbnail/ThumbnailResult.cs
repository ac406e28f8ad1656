/*
 * Carries the result of one thumbnail attempt, built through two factory methods: one sets the
 * file data, the other sets only the error.
 */
namespace EvmeVan.Core.Services.Thumbnail;

/// <summary>
/// Outcome of one thumbnail generation: the written file on success, the error text otherwise.
/// </summary>
public class ThumbnailResult
{
    /// <summary>
    /// On failure, both paths stay null and Width, Height and FileSize stay 0, so read them only
    /// when Success is true.
    /// </summary>
    public bool Success { get; set; }
    public string? ThumbnailPath { get; set; }
    public string? WebPath { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public ThumbnailSize Size { get; set; }
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Fills every property except ErrorMessage.
    /// </summary>
    public static ThumbnailResult SuccessResult(string outputPath, string webPath, int width, int height, long fileSizeBytes, ThumbnailSize size) =>
        new()
        {
            Success = true,
            ThumbnailPath = outputPath,
            WebPath = webPath,
            Width = width,
            Height = height,
            FileSize = fileSizeBytes,
            Size = size
        };

    /// <summary>
    /// Keeps Size so the caller can tell which thumbnail size failed.
    /// </summary>
    public static ThumbnailResult FailureResult(string errorMessage, ThumbnailSize size) =>
        new() { Success = false, ErrorMessage = errorMessage, Size = size };
}

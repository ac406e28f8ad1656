/*
 * Makes thumbnail images from picture files and PDFs with SkiaSharp, using Docnet to turn a PDF's
 * first page into raw pixels. GenerateThumbnailAsync checks the file, picks a handler by extension
 * and writes a JPEG that fits one of three 4:3 size boxes, then reports the paths, size and byte
 * length in a ThumbnailResult. GenerateFolderThumbAsync instead writes a PNG named thumb.png next
 * to the source, and also accepts presentation containers by pulling a preview image out of the
 * zip. Failures are logged and returned as failure results or null rather than thrown. State
 * shared across calls is the logger and static read-only lookup tables, so the public methods need
 * no call order.
 */
using System.IO.Compression;
using Docnet.Core;
using Docnet.Core.Models;
using Microsoft.Extensions.Logging;
using SkiaSharp;

namespace EvmeVan.Core.Services.Thumbnail;

public class ThumbnailService : IThumbnailService
{
    private readonly ILogger<ThumbnailService> _logger;

    /// <summary>
    /// Bounding boxes per preset, each 4:3; they set both the scaled size and the numbers in the
    /// output file name.
    /// </summary>
    private static readonly Dictionary<ThumbnailSize, (int width, int height)> _dimensions = new()
    {
        { ThumbnailSize.Small, (120, 90) },
        { ThumbnailSize.Medium, (200, 150) },
        { ThumbnailSize.Large, (400, 300) }
    };

    /// <summary>
    /// All extension sets use a case-insensitive comparer, so ".JPG" and ".jpg" match alike even
    /// where the extension is not lowercased first.
    /// </summary>
    private static readonly HashSet<string> _imageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tiff", ".tif"
    };

    private static readonly HashSet<string> _pdfExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf"
    };

    private static readonly HashSet<string> _powerPointExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ppt", ".pptx", ".pptm"
    };

    // Office Open XML and OpenDocument formats embed a pre-rendered preview
    // (typically a page 1 PNG/JPEG under docProps/thumbnail.jpeg for OOXML).
    // Pulling that out costs nothing and doesn't need any renderer.
    private static readonly HashSet<string> _embeddedPreviewExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pptx", ".pptm", ".pot", ".potx", ".pps", ".ppsx",
        ".odp", ".otp", ".key",
    };

    // Candidate entries we try in order; OOXML first.
    private static readonly string[] _embeddedPreviewEntries =
    [
        "docProps/thumbnail.jpeg",
        "docProps/thumbnail.jpg",
        "docProps/thumbnail.png",
        "Thumbnails/thumbnail.png",
        "preview.jpg",
        "preview-web.jpg",
        "QuickLook/Thumbnail.jpg",
        "QuickLook/preview.jpg",
    ];

    public ThumbnailService(ILogger<ThumbnailService> logger)
    {
        // A null logger fails at construction rather than at the first logged message.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Checks run in order: existence, extension support, output folder creation, then dispatch; a
    /// source that fails the first two checks never creates the output folder. The outer catch
    /// turns anything thrown, such as a folder that cannot be created, into a failure result
    /// carrying the exception message.
    /// </summary>
    public async Task<ThumbnailResult> GenerateThumbnailAsync(string sourceFilePath, string outputDirectory, ThumbnailSize size = ThumbnailSize.Medium, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(sourceFilePath)) return ThumbnailResult.FailureResult($"Source file not found: {sourceFilePath}", size);

            if (!IsThumbnailSupported(sourceFilePath)) return ThumbnailResult.FailureResult("Thumbnail generation not supported for file type", size);

            Directory.CreateDirectory(outputDirectory);

            var extension = Path.GetExtension(sourceFilePath).ToLowerInvariant();

            if (_imageExtensions.Contains(extension)) return await GenerateImageThumbnailAsync(sourceFilePath, outputDirectory, size, cancellationToken);

            if (_pdfExtensions.Contains(extension)) return await GeneratePdfThumbnailAsync(sourceFilePath, outputDirectory, size, cancellationToken);

            if (_powerPointExtensions.Contains(extension)) return await GeneratePowerPointThumbnailAsync(sourceFilePath, outputDirectory, size, cancellationToken);

            return ThumbnailResult.FailureResult($"Unsupported file type: {extension}", size);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating thumbnail for {FilePath}", sourceFilePath);
            return ThumbnailResult.FailureResult($"Error generating thumbnail: {ex.Message}", size);
        }
    }

    /// <summary>
    /// Sizes are handled one after another, and the results come back in the same order as the
    /// sizes array; a failure for one size is returned as a failure entry and does not stop the
    /// rest. A repeated size writes the same file name again and adds a second result.
    /// </summary>
    public async Task<IEnumerable<ThumbnailResult>> GenerateMultipleThumbnailsAsync(string sourceFilePath, string outputDirectory, ThumbnailSize[] sizes, CancellationToken cancellationToken = default)
    {
        var results = new List<ThumbnailResult>();

        foreach (var size in sizes)
        {
            var result = await GenerateThumbnailAsync(sourceFilePath, outputDirectory, size, cancellationToken);
            results.Add(result);
        }

        return results;
    }

    // PNG up to 512 px on its long edge, written next to the source file
    // as `thumb.png`.
    private const int FolderThumbMaxDimension = 512;

    /// <summary>
    /// Returns the written path, or null when the file is missing, the extension is not an image,
    /// PDF or embedded-preview type, decoding or resizing yields nothing, or any exception occurs,
    /// which is logged as a warning.
    /// </summary>
    public async Task<string?> GenerateFolderThumbAsync(string sourceFilePath, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(sourceFilePath)) return null;

            SKBitmap? src = null;

            var ext = Path.GetExtension(sourceFilePath).ToLowerInvariant();
            // Presentation types go through the zip preview here, unlike GenerateThumbnailAsync,
            // which routes them to the PowerPoint handler.
            src = _imageExtensions.Contains(ext)               ? SKBitmap.Decode(sourceFilePath)
                : _pdfExtensions.Contains(ext)                 ? RenderPdfFirstPage(sourceFilePath)
                : _embeddedPreviewExtensions.Contains(ext)     ? ExtractEmbeddedPreview(sourceFilePath)
                : null;

            if (src is null) return null;

            // Disposing src here covers all three sources, including the bitmap built from PDF
            // pixels.
            using (src)
            {
                // Never upscale.
                var scale = Math.Min(1.0, FolderThumbMaxDimension / (double)Math.Max(src.Width, src.Height));
                // Example: a 2048x1536 source gives scale min(1, 512/2048) = 0.25, so 512x384; a
                // 300x200 source gives scale 1 and keeps its size. Math.Max keeps each side at
                // least one pixel for very thin sources.
                using var small = src.Resize(
                    new SKImageInfo(Math.Max(1, (int)(src.Width * scale)), Math.Max(1, (int)(src.Height * scale))),
                    new SKSamplingOptions(SKCubicResampler.Mitchell));

                if (small is null) return null;

                // Any existing thumb.png in the source folder is overwritten.
                var outPath = Path.Combine(Path.GetDirectoryName(sourceFilePath)!, "thumb.png");
                using var image = SKImage.FromBitmap(small);
                using var data  = image.Encode(SKEncodedImageFormat.Png, 90);
                await File.WriteAllBytesAsync(outPath, data.ToArray(), cancellationToken);

                _logger.LogInformation("Wrote folder thumb {OutputPath}", outPath);
                return outPath;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Folder thumb generation failed for {FilePath}", sourceFilePath);
            return null;
        }
    }

    // Office OOXML / ODF containers stash a pre-rendered preview as a real
    // zip entry. Pulling it out gives us a usable still with zero rendering.
    private static SKBitmap? ExtractEmbeddedPreview(string sourceFilePath)
    {
        try
        {
            // Opening a file that is not a zip throws, which the catch below turns into null.
            using var zip = ZipFile.OpenRead(sourceFilePath);
            // The first candidate that both exists and decodes wins; an entry that is present but
            // does not decode moves on to the next name. Names compare case-insensitively after
            // backslashes become forward slashes.
            foreach (var candidate in _embeddedPreviewEntries)
            {
                var entry = zip.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName.Replace('\\', '/'), candidate, StringComparison.OrdinalIgnoreCase));
                if (entry is null) continue;

                using var stream = entry.Open();
                using var ms     = new MemoryStream();
                stream.CopyTo(ms);

                var bmp = SKBitmap.Decode(ms.ToArray());
                if (bmp is not null) return bmp;
            }
        }
        catch
        {
            // Not an OOXML/ODF container, or corrupt — quietly fall through.
        }
        return null;
    }

    private static SKBitmap? RenderPdfFirstPage(string sourceFilePath)
    {
        // Uses the same page dimensions as GeneratePdfThumbnailAsync, so both paths get the first
        // page at the same render size.
        using var reader = DocLib.Instance.GetDocReader(sourceFilePath, new PageDimensions(1080, 1920));

        if (reader.GetPageCount() == 0) return null;

        using var page = reader.GetPageReader(0);

        var pixels = page.GetImage();
        // Docnet returns the page as BGRA bytes, four per pixel, so the bitmap is created as
        // Bgra8888 with the same width and height to let the raw bytes be copied straight into its
        // pixel buffer.
        var bmp = new SKBitmap(new SKImageInfo(page.GetPageWidth(), page.GetPageHeight(),
                                               SKColorType.Bgra8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmp.GetPixels(), pixels.Length);
        return bmp;
    }

    public bool IsThumbnailSupported(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        // A path with no extension yields an empty string, which no set contains, so it reports
        // false.
        return _imageExtensions.Contains(extension) || _pdfExtensions.Contains(extension) || _powerPointExtensions.Contains(extension);
    }

    /// <summary>
    /// True only when the file existed and was deleted; a missing file or an exception while
    /// deleting both give false, the latter being logged.
    /// </summary>
    public Task<bool> DeleteThumbnailAsync(string thumbnailPath)
    {
        try
        {
            if (File.Exists(thumbnailPath))
            {
                File.Delete(thumbnailPath);
                _logger.LogInformation("Deleted thumbnail: {ThumbnailPath}", thumbnailPath);
                return Task.FromResult(true);
            }
            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting thumbnail {ThumbnailPath}", thumbnailPath);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// An enum value with no entry in the table throws KeyNotFoundException; the generators catch
    /// it and return a failure result.
    /// </summary>
    public (int width, int height) GetDimensions(ThumbnailSize size) => _dimensions[size];

    private Task<ThumbnailResult> GenerateImageThumbnailAsync(string sourceFilePath, string outputDirectory, ThumbnailSize size, CancellationToken cancellationToken)
    {
        try
        {
            var (width, height) = GetDimensions(size);
            var thumbnailFileName = GenerateThumbnailFileName(sourceFilePath, size);
            var outputPath = Path.Combine(outputDirectory, thumbnailFileName);

            using var inputStream = File.OpenRead(sourceFilePath);
            using var bitmap = SKBitmap.Decode(inputStream);

            if (bitmap == null) return Task.FromResult(ThumbnailResult.FailureResult("Failed to decode image", size));

            // Unlike the folder thumb, nothing limits the ratio to 1, so a source smaller than the
            // box is scaled up to fill it.
            var (scaledWidth, scaledHeight) = CalculateAspectRatioDimensions(bitmap.Width, bitmap.Height, width, height);
            using var resizedBitmap = bitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));

            if (resizedBitmap == null) return Task.FromResult(ThumbnailResult.FailureResult("Failed to resize image", size));

            using var image = SKImage.FromBitmap(resizedBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            // The output stream is closed by the end of this block, so the FileInfo below sees the
            // full written length.
            using (var outputStream = File.Create(outputPath))
            {
                data.SaveTo(outputStream);
            }

            var fileInfo = new FileInfo(outputPath);
            fileInfo.Refresh();

            // The web path is built from the source file's folder, not from outputDirectory.
            var webPath = GenerateWebPath(sourceFilePath, thumbnailFileName);

            _logger.LogInformation("Generated image thumbnail: {OutputPath}", outputPath);

            return Task.FromResult(ThumbnailResult.SuccessResult(
                outputPath,
                webPath,
                scaledWidth,
                scaledHeight,
                fileInfo.Length,
                size
            ));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating image thumbnail for {FilePath}", sourceFilePath);
            return Task.FromResult(ThumbnailResult.FailureResult($"Error generating image thumbnail: {ex.Message}", size));
        }
    }

    private Task<ThumbnailResult> GeneratePdfThumbnailAsync(string sourceFilePath, string outputDirectory, ThumbnailSize size, CancellationToken cancellationToken)
    {
        try
        {
            var (width, height) = GetDimensions(size);
            var thumbnailFileName = GenerateThumbnailFileName(sourceFilePath, size);
            var outputPath = Path.Combine(outputDirectory, thumbnailFileName);

            using var reader = DocLib.Instance.GetDocReader(sourceFilePath, new PageDimensions(1080, 1920));

            // A document with zero pages returns a failure before any file is written.
            if (reader.GetPageCount() == 0) return Task.FromResult(ThumbnailResult.FailureResult("PDF has no pages", size));

            using var pageReader = reader.GetPageReader(0);
            var pageBytes = pageReader.GetImage();
            var pageWidth = pageReader.GetPageWidth();
            var pageHeight = pageReader.GetPageHeight();

            using var sourceBitmap = new SKBitmap(new SKImageInfo(pageWidth, pageHeight, SKColorType.Bgra8888, SKAlphaType.Premul));
            var pixelsPtr = sourceBitmap.GetPixels();
            // Copies pageBytes.Length bytes into the buffer, which is sized from the same page
            // width and height reported by the page reader.
            System.Runtime.InteropServices.Marshal.Copy(pageBytes, 0, pixelsPtr, pageBytes.Length);

            var (scaledWidth, scaledHeight) = CalculateAspectRatioDimensions(pageWidth, pageHeight, width, height);
            using var resizedBitmap = sourceBitmap.Resize(new SKImageInfo(scaledWidth, scaledHeight), new SKSamplingOptions(SKCubicResampler.Mitchell));

            if (resizedBitmap == null) return Task.FromResult(ThumbnailResult.FailureResult("Failed to resize PDF page", size));

            using var image = SKImage.FromBitmap(resizedBitmap);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, 85);
            using (var outputStream = File.Create(outputPath))
            {
                data.SaveTo(outputStream);
            }

            var fileInfo = new FileInfo(outputPath);
            fileInfo.Refresh();

            var webPath = GenerateWebPath(sourceFilePath, thumbnailFileName);

            _logger.LogInformation("Generated PDF thumbnail: {OutputPath}", outputPath);

            return Task.FromResult(ThumbnailResult.SuccessResult(
                outputPath,
                webPath,
                scaledWidth,
                scaledHeight,
                fileInfo.Length,
                size
            ));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating PDF thumbnail for {FilePath}", sourceFilePath);
            return Task.FromResult(ThumbnailResult.FailureResult($"Error generating PDF thumbnail: {ex.Message}", size));
        }
    }

    private Task<ThumbnailResult> GeneratePowerPointThumbnailAsync(string sourceFilePath, string outputDirectory, ThumbnailSize size, CancellationToken cancellationToken)
    {
        _logger.LogWarning("PowerPoint thumbnail generation not yet implemented for {FilePath}", sourceFilePath);
        return Task.FromResult(ThumbnailResult.FailureResult("PowerPoint thumbnail generation not yet implemented", size));
    }

    /// <summary>
    /// Example: "report.pdf" at Medium gives "report_thumb_200x150.jpg"; the size in the name lets
    /// different presets coexist in one folder.
    /// </summary>
    private string GenerateThumbnailFileName(string sourceFilePath, ThumbnailSize size)
    {
        var fileName = Path.GetFileNameWithoutExtension(sourceFilePath);
        var (width, height) = GetDimensions(size);
        return $"{fileName}_thumb_{width}x{height}.jpg";
    }

    /// <summary>
    /// Keeps the last two folder names of the source. Example: "/data/projects/alpha/file.jpg"
    /// splits its folder into "", "data", "projects", "alpha" and gives
    /// "/projects/alpha/thumbnails/file_thumb_200x150.jpg". A source with no folder part goes
    /// straight to "/thumbnails/...".
    /// </summary>
    private string GenerateWebPath(string sourceFilePath, string thumbnailFileName)
    {
        var sourceDirectory = Path.GetDirectoryName(sourceFilePath);

        if (string.IsNullOrEmpty(sourceDirectory)) return $"/thumbnails/{thumbnailFileName}";

        var pathParts = sourceDirectory.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar])
            .TakeLast(2)
            .ToArray();

        return pathParts.Length > 0
            ? $"/{string.Join("/", pathParts)}/thumbnails/{thumbnailFileName}"
            : $"/thumbnails/{thumbnailFileName}";
    }

    /// <summary>
    /// Uses the smaller of the two ratios so the result fits inside the box while keeping the
    /// source aspect ratio, truncating toward zero. Example for the 200x150 box: 4000x3000 gives
    /// ratios 0.05 and 0.05, so 200x150; 3000x4000 gives 0.0667 and 0.0375, so 0.0375 and 112x150.
    /// </summary>
    private (int width, int height) CalculateAspectRatioDimensions(int sourceWidth, int sourceHeight, int maxWidth, int maxHeight)
    {
        double widthRatio = (double)maxWidth / sourceWidth;
        double heightRatio = (double)maxHeight / sourceHeight;
        double ratio = Math.Min(widthRatio, heightRatio);

        int scaledWidth = (int)(sourceWidth * ratio);
        int scaledHeight = (int)(sourceHeight * ratio);

        return (scaledWidth, scaledHeight);
    }
}

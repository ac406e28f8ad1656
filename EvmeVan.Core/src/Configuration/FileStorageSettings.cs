using System;
using System.IO;
using System.Linq;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// Configuration settings for file storage operations
/// </summary>
public class FileStorageSettings
{
    /// <summary>
    /// Base path for storing files (can be absolute or relative to application base)
    /// </summary>
    public string BasePath { get; set; } = "/app/files";

    /// <summary>
    /// Path for storing presentation files
    /// </summary>
    public string PresentationsPath { get; set; } = "presentations";

    /// <summary>
    /// Path for storing poster files
    /// </summary>
    public string PostersPath { get; set; } = "posters";

    /// <summary>
    /// Path for storing images and thumbnails
    /// </summary>
    public string ImagesPath { get; set; } = "images";

    /// <summary>
    /// Path for storing video files
    /// </summary>
    public string VideosPath { get; set; } = "videos";

    /// <summary>
    /// Path for storing speaker and event photos
    /// </summary>
    public string PhotosPath { get; set; } = "photos";

    /// <summary>
    /// Path for storing temporary files
    /// </summary>
    public string TempPath { get; set; } = "temp";

    /// <summary>
    /// Path for storing backup files
    /// </summary>
    public string BackupsPath { get; set; } = "backups";

    /// <summary>
    /// Path for storing exported files
    /// </summary>
    public string ExportsPath { get; set; } = "exports";

    /// <summary>
    /// Base path for stored blobs
    /// </summary>
    public string FilesBasePath { get; set; } = "files";

    /// <summary>
    /// Maximum file size allowed for uploads (in MB)
    /// </summary>
    public int MaxFileSizeMB { get; set; } = 500;

    /// <summary>
    /// Allowed file extensions for uploads (comma-separated)
    /// </summary>
    public string AllowedExtensions { get; set; } = ".pptx,.ppt,.key,.pdf,.odp";

    /// <summary>
    /// Whether to automatically calculate checksums for uploaded files
    /// </summary>
    public bool CalculateChecksums { get; set; } = true;

    /// <summary>
    /// Checksum algorithm to use (MD5, SHA256)
    /// </summary>
    public string ChecksumAlgorithm { get; set; } = "SHA256";

    /// <summary>
    /// Gets the full path for the files base directory
    /// </summary>
    public string GetFilesBasePath()
    {
        // A rooted FilesBasePath is used as it is; otherwise it is placed under BasePath, so the
        // default gives "/app/files/files".
        return GetFullPath(FilesBasePath);
    }

    /// <summary>
    /// Gets the full path for the presentations directory
    /// </summary>
    public string GetPresentationsFullPath()
    {
        // Presentations are stored in the base files directory
        return GetFilesBasePath();
    }

    /// <summary>
    /// Gets the full path for the posters directory
    /// </summary>
    public string GetPostersFullPath()
    {
        // Posters, images and videos all resolve to the same files base folder; PostersPath,
        // ImagesPath and VideosPath are not read here.
        return GetFilesBasePath();
    }

    /// <summary>
    /// Gets the full path for the images directory
    /// </summary>
    public string GetImagesFullPath()
    {
        return GetFilesBasePath();
    }

    /// <summary>
    /// Gets the full path for the videos directory
    /// </summary>
    public string GetVideosFullPath()
    {
        return GetFilesBasePath();
    }

    /// <summary>
    /// Gets the full path for the photos directory
    /// </summary>
    public string GetPhotosFullPath()
    {
        // Photos, temp, backups and exports honour their own settings, unlike the media getters
        // above.
        return GetFullPath(PhotosPath);
    }

    /// <summary>
    /// Gets the full path for the temp directory
    /// </summary>
    public string GetTempFullPath()
    {
        return GetFullPath(TempPath);
    }

    /// <summary>
    /// Gets the full path for the backups directory
    /// </summary>
    public string GetBackupsFullPath()
    {
        return GetFullPath(BackupsPath);
    }

    /// <summary>
    /// Gets the full path for the exports directory
    /// </summary>
    public string GetExportsFullPath()
    {
        return GetFullPath(ExportsPath);
    }

    /// <summary>
    /// Converts relative path to full path
    /// </summary>
    private string GetFullPath(string relativePath)
    {
        // A rooted value bypasses BasePath entirely, so any setting can point outside the storage
        // root.
        if (Path.IsPathRooted(relativePath))
        {
            return relativePath;
        }

        return Path.Combine(BasePath, relativePath);
    }

    /// <summary>
    /// Gets the maximum file size in bytes
    /// </summary>
    public long GetMaxFileSizeBytes()
    {
        // The long literals make the multiplication 64-bit: 500 MB is 524288000 bytes, and values
        // above 2047 do not overflow an int.
        return MaxFileSizeMB * 1024L * 1024L;
    }

    /// <summary>
    /// Gets the allowed extensions as an array
    /// </summary>
    public string[] GetAllowedExtensionsArray()
    {
        // Entries are trimmed and given a leading dot if they lack one, so "pdf, .key" gives
        // ".pdf" and ".key"; case is kept as configured.
        return AllowedExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ext => ext.StartsWith('.') ? ext : $".{ext}")
            .ToArray();
    }

    /// <summary>
    /// Validates if a file extension is allowed
    /// </summary>
    public bool IsExtensionAllowed(string extension)
    {
        // Blank input returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(extension))
            return false;

        var normalizedExt = extension.ToLowerInvariant();
        if (!normalizedExt.StartsWith('.'))
        {
            normalizedExt = $".{normalizedExt}";
        }

        // Both sides are lowercased, so ".PPTX" and "pptx" both match.
        return GetAllowedExtensionsArray()
            .Select(e => e.ToLowerInvariant())
            .Contains(normalizedExt);
    }

    /// <summary>
    /// Ensures all required directories exist
    /// </summary>
    public void EnsureDirectoriesExist()
    {
        // BasePath is listed first so that the derived paths under it have a parent;
        // CreateDirectory would build it anyway.
        var directories = new[]
        {
            BasePath,
            GetFilesBasePath(),
            GetPhotosFullPath(),
            GetTempFullPath(),
            GetBackupsFullPath(),
            GetExportsFullPath()
        };

        foreach (var dir in directories)
        {
            // There is no AutoCreate switch and no blank check, so an empty BasePath makes
            // CreateDirectory throw.
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                Console.WriteLine($"Created directory: {dir}");
            }
        }
    }
}

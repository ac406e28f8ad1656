using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Configuration;

/// <summary>
/// File storage and path configuration settings for presentation management
/// </summary>
public class FileSettings
{
    /// <summary>
    /// Root storage directory for all presentation files
    /// </summary>
    public string RootStoragePath { get; set; } = @"./Storage";

    /// <summary>
    /// Directory where presenters upload files
    /// </summary>
    public string InboxPath { get; set; } = @"./Storage/Inbox";

    /// <summary>
    /// Directory for organized presentation files
    /// </summary>
    public string PresentationsPath { get; set; } = @"./Storage/Presentations";

    /// <summary>
    /// Directory for backup copies of presentations
    /// </summary>
    public string BackupPath { get; set; } = @"./Storage/Backups";

    /// <summary>
    /// Directory for temporary processing files
    /// </summary>
    public string TempPath { get; set; } = @"./Storage/Temp";

    /// <summary>
    /// Directory for exports and reports
    /// </summary>
    public string ExportPath { get; set; } = @"./Storage/Export";

    /// <summary>
    /// Directory for application logs
    /// </summary>
    public string LogPath { get; set; } = @"./Logs";

    /// <summary>
    /// Whether to automatically create missing directories
    /// </summary>
    public bool AutoCreateDirectories { get; set; } = true;

    /// <summary>
    /// Pattern for generating presentation file names
    /// Available tokens: {EventCode}, {SessionCode}, {InternalCode}, {Date}, {Time}, {FileName}
    /// </summary>
    public string FileNamingPattern { get; set; } = "{EventCode}_{SessionCode}_{InternalCode}";

    /// <summary>
    /// Whether to preserve original file name as a secondary copy
    /// </summary>
    public bool PreserveOriginalFileName { get; set; } = true;

    /// <summary>
    /// Whether to organize files by session/speaker subdirectories
    /// </summary>
    public bool UseSessionSubdirectories { get; set; } = true;

    /// <summary>
    /// Whether to organize files by date subdirectories
    /// </summary>
    public bool UseDateSubdirectories { get; set; } = false;

    /// <summary>
    /// Date format for subdirectory organization (e.g., "yyyy-MM-dd")
    /// </summary>
    public string DateSubdirectoryFormat { get; set; } = "yyyy-MM-dd";

    /// <summary>
    /// Maximum allowed file size in megabytes
    /// </summary>
    public int MaxFileSizeMB { get; set; } = 500;

    /// <summary>
    /// Allowed file extensions for presentation uploads (comma-separated)
    /// </summary>
    public string AllowedExtensions { get; set; } = ".pptx,.ppt,.pdf,.key,.odp";

    /// <summary>
    /// Whether to validate file content on upload
    /// </summary>
    public bool ValidateFileContent { get; set; } = true;

    /// <summary>
    /// Whether to enable automatic backup before file modification
    /// </summary>
    public bool AutoBackup { get; set; } = true;

    /// <summary>
    /// Maximum number of backup copies to retain
    /// </summary>
    public int MaxBackupCopies { get; set; } = 5;

    /// <summary>
    /// Days to retain backup copies
    /// </summary>
    public int BackupRetentionDays { get; set; } = 30;

    /// <summary>
    /// Whether to automatically delete temp files after processing
    /// </summary>
    public bool AutoDeleteTempFiles { get; set; } = true;

    /// <summary>
    /// Hours to retain temp files (if AutoDeleteTempFiles is false)
    /// </summary>
    public int TempFileRetentionHours { get; set; } = 24;

    /// <summary>
    /// Whether to generate file thumbnails
    /// </summary>
    public bool GenerateThumbnails { get; set; } = true;

    /// <summary>
    /// Thumbnail width in pixels
    /// </summary>
    public int ThumbnailWidth { get; set; } = 200;

    /// <summary>
    /// Thumbnail height in pixels
    /// </summary>
    public int ThumbnailHeight { get; set; } = 150;

    /// <summary>
    /// Whether to extract file metadata (PowerPoint properties)
    /// </summary>
    public bool ExtractFileMetadata { get; set; } = true;

    /// <summary>
    /// Whether to calculate file checksums for integrity verification
    /// </summary>
    public bool CalculateChecksums { get; set; } = true;

    /// <summary>
    /// Algorithm for checksum calculation (MD5, SHA1, SHA256, SHA512)
    /// </summary>
    public string ChecksumAlgorithm { get; set; } = "SHA256";

    /// <summary>
    /// Whether to enable inbox monitoring for automatic processing
    /// </summary>
    public bool EnableInboxMonitoring { get; set; } = true;

    /// <summary>
    /// Inbox monitoring interval in seconds
    /// </summary>
    public int InboxMonitoringIntervalSeconds { get; set; } = 10;

    /// <summary>
    /// Whether to move successfully processed files to archive
    /// </summary>
    public bool ArchiveProcessedFiles { get; set; } = true;

    /// <summary>
    /// Archive directory for processed files
    /// </summary>
    public string ArchivePath { get; set; } = @"./Storage/Archive";

    /// <summary>
    /// Whether to compress archived files
    /// </summary>
    public bool CompressArchivedFiles { get; set; } = true;

    /// <summary>
    /// Whether to enable file versioning
    /// </summary>
    public bool EnableVersioning { get; set; } = true;

    /// <summary>
    /// Maximum versions to keep per presentation
    /// </summary>
    public int MaxVersionsPerFile { get; set; } = 10;

    /// <summary>
    /// Action when duplicate file detected (Skip, Overwrite, Rename, Ask)
    /// </summary>
    public string DuplicateFileAction { get; set; } = "Rename";

    /// <summary>
    /// Whether to use UNC paths for network file access
    /// </summary>
    public bool UseUncPaths { get; set; } = true;

    /// <summary>
    /// Comma-separated list of network share paths to grant access
    /// </summary>
    public string? NetworkSharePaths { get; set; }

    /// <summary>
    /// Optional network username for accessing network shares
    /// </summary>
    public string? NetworkUsername { get; set; }

    /// <summary>
    /// Optional network password for accessing network shares
    /// </summary>
    public string? NetworkPassword { get; set; }

    /// <summary>
    /// Whether to enable file system watcher for real-time monitoring
    /// </summary>
    public bool EnableFileSystemWatcher { get; set; } = true;

    /// <summary>
    /// Buffer size for file operations in KB
    /// </summary>
    public int FileBufferSizeKB { get; set; } = 4096;

    /// <summary>
    /// Whether to use async file operations
    /// </summary>
    public bool UseAsyncFileOps { get; set; } = true;

    /// <summary>
    /// Whether to enable virus scanning on uploaded files
    /// </summary>
    public bool EnableVirusScanning { get; set; } = false;

    /// <summary>
    /// Virus scanner executable path (if integrated scanning enabled)
    /// </summary>
    public string? VirusScannerPath { get; set; }

    /// <summary>
    /// Whether to automatically process and link files uploaded to Inbox
    /// </summary>
    public bool AutoProcessInboxFiles { get; set; } = false;

    /// <summary>
    /// Whether to allow overwriting existing files
    /// </summary>
    public bool AllowOverwrite { get; set; } = false;

    /// <summary>
    /// Validates the file settings
    /// </summary>
    public bool Validate(out List<string> errors)
    {
        // Every rule is checked and all failures are collected, so the caller sees the full list
        // at once.
        errors = new List<string>();

        if (string.IsNullOrWhiteSpace(RootStoragePath))
        {
            errors.Add("Root storage path is required.");
        }

        if (string.IsNullOrWhiteSpace(InboxPath))
        {
            errors.Add("Inbox path is required.");
        }

        if (string.IsNullOrWhiteSpace(PresentationsPath))
        {
            errors.Add("Presentations path is required.");
        }

        // Zero passes this check; the upper bound is 2048 MB inclusive.
        if (MaxFileSizeMB < 0 || MaxFileSizeMB > 2048)
        {
            errors.Add("Max file size must be between 0 and 2048 MB.");
        }

        if (string.IsNullOrWhiteSpace(AllowedExtensions))
        {
            errors.Add("At least one allowed file extension must be specified.");
        }
        else
        {
            // Empty entries from repeated or trailing commas are dropped, so ".pptx,,.pdf," yields
            // two entries.
            var extensions = AllowedExtensions.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var ext in extensions)
            {
                // Entries are trimmed only for this test, so " .pdf" passes, but the error message
                // shows the untrimmed text.
                if (!ext.Trim().StartsWith("."))
                {
                    errors.Add($"File extension '{ext}' must start with a period (.)");
                }
            }
        }

        if (MaxBackupCopies < 0)
        {
            errors.Add("Max backup copies cannot be negative.");
        }

        if (BackupRetentionDays < 0)
        {
            errors.Add("Backup retention days cannot be negative.");
        }

        if (TempFileRetentionHours < 0)
        {
            errors.Add("Temp file retention hours cannot be negative.");
        }

        if (ThumbnailWidth < 50 || ThumbnailWidth > 1000)
        {
            errors.Add("Thumbnail width must be between 50 and 1000 pixels.");
        }

        if (ThumbnailHeight < 50 || ThumbnailHeight > 1000)
        {
            errors.Add("Thumbnail height must be between 50 and 1000 pixels.");
        }

        // Case-insensitive, so "sha256" passes, but callers receive the value exactly as
        // configured.
        var validChecksums = new[] { "MD5", "SHA1", "SHA256", "SHA512" };
        if (!validChecksums.Contains(ChecksumAlgorithm, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add($"Checksum algorithm must be one of: {string.Join(", ", validChecksums)}");
        }

        if (InboxMonitoringIntervalSeconds < 1)
        {
            errors.Add("Inbox monitoring interval must be at least 1 second.");
        }

        if (MaxVersionsPerFile < 1 || MaxVersionsPerFile > 100)
        {
            errors.Add("Max versions per file must be between 1 and 100.");
        }

        // The check ignores case, so later code that compares DuplicateFileAction exactly may not
        // match a value like "rename".
        var validActions = new[] { "Skip", "Overwrite", "Rename", "Ask" };
        if (!validActions.Contains(DuplicateFileAction, StringComparer.OrdinalIgnoreCase))
        {
            errors.Add($"Duplicate file action must be one of: {string.Join(", ", validActions)}");
        }

        if (FileBufferSizeKB < 1 || FileBufferSizeKB > 65536)
        {
            errors.Add("File buffer size must be between 1 and 65536 KB.");
        }

        // The scanner path is required only when scanning is on; the path's existence is not
        // checked.
        if (EnableVirusScanning && string.IsNullOrWhiteSpace(VirusScannerPath))
        {
            errors.Add("Virus scanner path is required when virus scanning is enabled.");
        }

        return errors.Count == 0;
    }

    /// <summary>
    /// Gets allowed file extensions as lowercase array including dots
    /// </summary>
    public string[] GetAllowedExtensionsArray()
    {
        // Unlike FileStorageSettings, no dot is added here, so an entry written as "pdf" will
        // never match ".pdf".
        return AllowedExtensions
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim().ToLowerInvariant())
            .ToArray();
    }

    /// <summary>
    /// Checks if a file extension is allowed
    /// </summary>
    public bool IsExtensionAllowed(string extension)
    {
        // The argument must include the dot and must not be null, which would throw; "pptx"
        // without a dot returns false.
        return GetAllowedExtensionsArray().Contains(extension.ToLowerInvariant());
    }

    /// <summary>
    /// Gets FileFormat enum from extension
    /// </summary>
    public FileFormat GetFileFormat(string extension)
    {
        // ".odp" is allowed for upload but maps to Other, not Unknown, so it is still treated as a
        // known format.
        return extension.ToLowerInvariant() switch
        {
            ".pptx" => FileFormat.PowerPointPptx,
            ".ppt" => FileFormat.PowerPointPpt,
            ".pdf" => FileFormat.PDF,
            ".key" => FileFormat.Keynote,
            ".odp" => FileFormat.Other,
            _ => FileFormat.Unknown
        };
    }

    /// <summary>
    /// Ensures all required directories exist
    /// </summary>
    public void EnsureDirectoriesExist()
    {
        // When AutoCreateDirectories is false nothing is created, and the paths are not checked
        // either.
        if (!AutoCreateDirectories)
            return;

        var directories = new[]
        {
            RootStoragePath,
            InboxPath,
            PresentationsPath,
            BackupPath,
            TempPath,
            ExportPath,
            ArchivePath,
            LogPath
        };

        foreach (var dir in directories)
        {
            // Blank entries are skipped instead of thrown on, because only three of these paths
            // are required by Validate.
            if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }
    }
}

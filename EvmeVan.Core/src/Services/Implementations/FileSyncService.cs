/*
 * Builds and consumes file references for syncing between Captain and Head machines, manages a
 * local storage tree, and lists presentation files per room for change detection.
 * CreateFileReferenceAsync hashes a file and either embeds its bytes as base64 or gives it a
 * download URL. SyncFileAsync and SyncFilesAsync take such references back and hand them to
 * UploadFileAsync, which, like DownloadFileAsync, only logs a warning and returns false, so every
 * upload path here ends in false. GetPresentationFilesForRoomAsync walks room, sessions and
 * presentations to build a list of file DTOs, and GetManifestAsync hashes that list into one
 * string. The storage helpers all work under the base path fixed at construction; most of them log
 * exceptions and return false, zero, null or an empty result instead of throwing.
 */
using Microsoft.Extensions.Logging;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Data.Repositories;
using System.IO;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// File synchronization service
/// Prepares file references and presentation file lists for sync between Captain and Head
/// Supports embedded base64 for files up to 1MB and separate download URLs for larger files
/// </summary>
public class FileSyncService : EvmeVan.Core.Services.IFileSyncService
{
    private readonly ILogger<FileSyncService> _logger;
    /// <summary>
    /// Root for cleanup, size, statistics, validation and directory creation. It comes from
    /// FileStorageSettings.BasePath, or from the Storage folder under the application base
    /// directory when no settings or no BasePath are given.
    /// </summary>
    private readonly string _storageBasePath;
    /// <summary>
    /// Only reported in statistics; set once in the constructor by the precedence chain there.
    /// </summary>
    private readonly string _computerName;
    /// <summary>
    /// The three services and the repository below are optional. GetPresentationFilesForRoomAsync
    /// returns an empty list when the session, presentation or room service is null, while a null
    /// repository only skips the version lookup.
    /// </summary>
    private readonly IPresentationService? _presentationService;
    private readonly ISessionService? _sessionService;
    private readonly IRoomService? _roomService;
    private readonly FileStorageSettings? _fileStorageSettings;
    private readonly IItemVersionRepository? _itemVersionRepository;
    /// <summary>
    /// The comparison uses &lt;=, so a file of exactly 1,048,576 bytes is embedded and one of
    /// 1,048,577 bytes gets a download URL. Base64 grows the payload by about a third, so the
    /// largest embedded file becomes 1,398,104 characters.
    /// </summary>
    private const long EmbedThresholdBytes = 1_048_576; // 1MB - files up to this size are embedded as base64

    /// <summary>
    /// Only the logger is required, and a null one throws. A missing appSettings falls back to the
    /// machine name and a missing fileStorageSettings to the default path, while the other
    /// dependencies only matter to the room file listing.
    /// </summary>
    public FileSyncService(
        ILogger<FileSyncService> logger,
        AppSettings? appSettings = null,
        IPresentationService? presentationService = null,
        ISessionService? sessionService = null,
        IRoomService? roomService = null,
        FileStorageSettings? fileStorageSettings = null,
        IItemVersionRepository? itemVersionRepository = null)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _presentationService = presentationService;
        _sessionService = sessionService;
        _roomService = roomService;
        _fileStorageSettings = fileStorageSettings;
        _itemVersionRepository = itemVersionRepository;
        
        // Whitespace-only values count as absent. ServerCode wins, then ComputerName, then the OS
        // machine name, so a blank ServerCode with a set ComputerName uses the ComputerName.
        _computerName = !string.IsNullOrWhiteSpace(appSettings?.ServerCode) 
            ? appSettings.ServerCode 
            : !string.IsNullOrWhiteSpace(appSettings?.ComputerName) 
                ? appSettings.ComputerName 
                : Environment.MachineName;

        // The directory is not created here. EnsureStorageDirectoriesAsync must run before
        // ValidateConfigurationAsync can report true on a machine where the folder does not yet
        // exist.
        _storageBasePath = fileStorageSettings?.BasePath 
            ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Storage");
    }

    /// <summary>
    /// Takes a reference built by CreateFileReferenceAsync and passes its content to
    /// UploadFileAsync. Embedded content is first written to a temp file, while a physical file is
    /// passed by its path. Inside the try every failure becomes false after logging: bad base64, a
    /// write error or cancellation. The log call above the try dereferences fileReference, so a
    /// null reference throws to the caller.
    /// </summary>
    public async Task<bool> SyncFileAsync(
        SyncFileReference fileReference,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Syncing file {FileId} to Cloud", fileReference.FileId);

        try
        {
            // Check if file is embedded (small file)
            if (fileReference.IsEmbedded && !string.IsNullOrWhiteSpace(fileReference.EmbeddedContent))
            {
                // Decode base64 and write to temp file, then upload
                var tempFileName = Path.GetFileName(fileReference.FileName ?? string.Empty);
                // Path.GetFileName drops any directory part, so a name like ../../x.pptx is
                // reduced to x.pptx and the temp file lands in the temp folder. An empty name, or
                // a bare . or .., would point at a folder instead of a file, so a GUID is used as
                // the name.
                if (string.IsNullOrEmpty(tempFileName) || tempFileName == "." || tempFileName == "..")
                {
                    tempFileName = Guid.NewGuid().ToString();
                }
                var tempPath = Path.Combine(Path.GetTempPath(), tempFileName);
                // Convert.FromBase64String throws FormatException on malformed content; the outer
                // catch turns that into false.
                var bytes = Convert.FromBase64String(fileReference.EmbeddedContent!);
                await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken);
                
                try
                {
                    // The remote path prefers ServerFilePath, the reverse of the physical branch
                    // below, and is an empty string when both paths are null.
                    return await UploadFileAsync(tempPath, fileReference.ServerFilePath ?? fileReference.LocalFilePath ?? "", cancellationToken);
                }
                finally
                {
                    // Clean up temp file
                    if (File.Exists(tempPath))
                    {
                        // Runs whether the upload returned or threw, so no temp copy is kept. A
                        // failed delete here reaches the outer catch, and the method then returns
                        // false.
                        File.Delete(tempPath);
                    }
                }
            }
            else
            {
                // For physical files, upload the file directly
                var sourcePath = fileReference.LocalFilePath ?? fileReference.ServerFilePath;
                if (string.IsNullOrWhiteSpace(sourcePath))
                {
                    _logger.LogWarning("No source path for file {FileId}", fileReference.FileId);
                    return false;
                }

                // File.Exists is false both for missing files and for paths that cannot be
                // checked, so both cases are logged as not found.
                if (!File.Exists(sourcePath))
                {
                    _logger.LogWarning("Source file not found: {Path}", sourcePath);
                    return false;
                }

                // Upload the file directly
                var result = await UploadFileAsync(sourcePath, sourcePath, cancellationToken);
                
                if (result)
                {
                    _logger.LogInformation("Successfully synced file {FileId} to Cloud", fileReference.FileId);
                }

                return result;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to sync file {FileId} to Cloud", fileReference.FileId);
            return false;
        }
    }

    /// <summary>
    /// Syncs references one at a time in input order and builds one result per reference, including
    /// failed ones, so a caller can match results to inputs by position or FileId.
    /// </summary>
    public async Task<IEnumerable<FileSyncResult>> SyncFilesAsync(
        IEnumerable<SyncFileReference> fileReferences,
        CancellationToken cancellationToken = default)
    {
        var results = new List<FileSyncResult>();

        foreach (var fileRef in fileReferences)
        {
            // The clock starts before SyncFileAsync, so DurationMs covers the whole call; a start
            // at 10.000 s and a finish at 10.250 s records 250.
            var startTime = DateTime.UtcNow;
            var result = new FileSyncResult
            {
                FileId = fileRef.FileId,
                FilePath = fileRef.LocalFilePath ?? fileRef.ServerFilePath
            };

            try
            {
                result.Success = await SyncFileAsync(fileRef, cancellationToken);
                // Copied from the reference's declared FileSize whether or not the sync succeeded,
                // so it does not count bytes actually sent.
                result.BytesTransferred = fileRef.FileSize;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
                // No separate hash check is made; Verified simply mirrors Success.
                result.Verified = result.Success;
            }
            catch (Exception ex)
            {
                // SyncFileAsync catches its own errors inside its try, so this branch handles what
                // escapes it, such as its log call before that try. BytesTransferred stays unset
                // here.
                result.Success = false;
                result.Error = ex.Message;
                result.DurationMs = (long)(DateTime.UtcNow - startTime).TotalMilliseconds;
            }

            results.Add(result);
        }

        return results;
    }

    /// <summary>
    /// Kept to satisfy IFileSyncService. No transfer is attempted, and the result is false for any
    /// arguments.
    /// </summary>
    public Task<bool> DownloadFileAsync(
        string sourceComputerName,
        string filePath,
        string destinationPath,
        CancellationToken cancellationToken = default)
    {
        // REST file download removed - files are now embedded in sync manifest
        _logger.LogWarning("DownloadFileAsync: REST file download removed. File transfer via REST is no longer supported.");
        return Task.FromResult(false);
    }

    /// <summary>
    /// Called by SyncFileAsync and StreamFileAsync, whose results therefore follow this one. It
    /// performs no I/O and returns false for any input.
    /// </summary>
    public Task<bool> UploadFileAsync(
        string localFilePath,
        string remoteFilePath,
        CancellationToken cancellationToken = default)
    {
        // REST file upload removed - files are now embedded in sync manifest
        _logger.LogWarning("UploadFileAsync: REST file upload removed. File transfer via REST is no longer supported.");
        return Task.FromResult(false);
    }

    /// <summary>
    /// A missing file gives false without hashing. The comparison ignores case because
    /// ComputeFileHashAsync returns uppercase hex, so a lowercase expected hash still matches.
    /// Hashing errors, including cancellation, are logged and also give false.
    /// </summary>
    public async Task<bool> VerifyFileIntegrityAsync(
        string filePath,
        string expectedHash,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return false;
            }

            var computedHash = await ComputeFileHashAsync(filePath, cancellationToken);
            return computedHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to verify file integrity: {Path}", filePath);
            return false;
        }
    }

    /// <summary>
    /// Streams the file through SHA-256, so memory use does not grow with file size, and returns 64
    /// uppercase hex characters. Unlike most methods here it rethrows after logging, so callers
    /// must catch a missing file or a read error themselves.
    /// </summary>
    public async Task<string> ComputeFileHashAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hash = await sha256.ComputeHashAsync(stream, cancellationToken);
            return Convert.ToHexString(hash);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to compute file hash: {Path}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Returns null both for a missing file and for an error, so callers cannot tell the two apart.
    /// The FileInfo is built synchronously and wrapped in a completed task.
    /// </summary>
    public Task<System.IO.FileInfo?> GetFileInfoAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                return Task.FromResult<System.IO.FileInfo?>(null);
            }

            return Task.FromResult<System.IO.FileInfo?>(new System.IO.FileInfo(filePath));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file info: {Path}", filePath);
            return Task.FromResult<System.IO.FileInfo?>(null);
        }
    }

    public Task<bool> FileExistsAsync(string filePath)
    {
        // File.Exists never throws, so an unreadable or invalid path simply gives false.
        return Task.FromResult(File.Exists(filePath));
    }

    /// <summary>
    /// True only when a file existed and was deleted. A missing file and a failed delete both give
    /// false, and only the failure is logged as an error.
    /// </summary>
    public Task<bool> DeleteFileAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.LogInformation("Deleted file: {Path}", filePath);
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete file: {Path}", filePath);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Deletes every file anywhere under the storage root whose last access is more than 90 days
    /// old and returns how many were removed. No reference lookup is made, so age alone decides. A
    /// file that cannot be inspected or deleted is logged and skipped without stopping the loop,
    /// and a failure while listing the tree returns 0.
    /// </summary>
    public Task<int> CleanupOrphanedFilesAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Cleaning up orphaned files in {Path}", _storageBasePath);

        try
        {
            int count = 0;

            if (!Directory.Exists(_storageBasePath))
            {
                return Task.FromResult(count);
            }

            // Simple cleanup: remove files not accessed for 90 days
            var files = Directory.GetFiles(_storageBasePath, "*.*", SearchOption.AllDirectories);
            
            foreach (var file in files)
            {
                try
                {
                    var fileInfo = new System.IO.FileInfo(file);
                    // Files in use by any subfolder, including Presentations, are candidates.
                    if (fileInfo.LastAccessTimeUtc < DateTime.UtcNow.AddDays(-90))
                    {
                        File.Delete(file);
                        // Counted only after a successful delete, so files that failed to delete
                        // are not included.
                        count++;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to clean up file: {Path}", file);
                }
            }

            _logger.LogInformation("Cleaned up {Count} orphaned files", count);
            return Task.FromResult(count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cleanup orphaned files");
            return Task.FromResult(0);
        }
    }

    /// <summary>
    /// Sums the lengths of all files under the root. A missing root gives 0. Any error, such as a
    /// file vanishing between the listing and FileInfo.Length, discards the whole sum and also
    /// gives 0.
    /// </summary>
    public Task<long> GetTotalStorageSizeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(_storageBasePath))
            {
                return Task.FromResult(0L);
            }

            var files = Directory.GetFiles(_storageBasePath, "*.*", SearchOption.AllDirectories);
            return Task.FromResult(files.Sum(f => new System.IO.FileInfo(f).Length));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get total storage size");
            return Task.FromResult(0L);
        }
    }

    /// <summary>
    /// Size and count come from two separate directory scans, so they can disagree if files change
    /// in between. On failure the dictionary is returned as it stands, possibly empty, instead of
    /// throwing.
    /// </summary>
    public async Task<Dictionary<string, object>> GetFileSyncStatisticsAsync(CancellationToken cancellationToken = default)
    {
        var stats = new Dictionary<string, object>();

        try
        {
            var totalSize = await GetTotalStorageSizeAsync(cancellationToken);
            var fileCount = Directory.Exists(_storageBasePath) 
                ? Directory.GetFiles(_storageBasePath, "*.*", SearchOption.AllDirectories).Length 
                : 0;

            stats["TotalStorageSizeBytes"] = totalSize;
            // Binary megabytes as a double: 5,242,880 bytes gives 5.0 and 1,572,864 gives 1.5.
            stats["TotalStorageSizeMB"] = totalSize / 1024.0 / 1024.0;
            stats["TotalFileCount"] = fileCount;
            stats["StorageBasePath"] = _storageBasePath;
            stats["ComputerName"] = _computerName;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get file sync statistics");
        }

        return stats;
    }

    /// <summary>
    /// Checks that the root exists and that a file can be written and deleted there. The GUID in
    /// the file name keeps concurrent checks from colliding. A failure at either step is logged and
    /// returns false.
    /// </summary>
    public Task<bool> ValidateConfigurationAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Test file system access
            if (!Directory.Exists(_storageBasePath))
            {
                _logger.LogWarning("Storage base path does not exist: {Path}", _storageBasePath);
                return Task.FromResult(false);
            }

            // Test write access
            var testFile = Path.Combine(_storageBasePath, $"test_{Guid.NewGuid()}.tmp");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);

            _logger.LogInformation("File sync configuration is valid");
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "File sync configuration validation failed");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Creates the root and its fixed subfolders in order and skips those that already exist, so
    /// repeated calls change nothing. If one creation throws, the folders made before it stay and
    /// the method returns false.
    /// </summary>
    public Task<bool> EnsureStorageDirectoriesAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var directories = new[]
            {
                _storageBasePath,
                Path.Combine(_storageBasePath, "Presentations"),
                Path.Combine(_storageBasePath, "Photos"),
                Path.Combine(_storageBasePath, "Audio"),
                Path.Combine(_storageBasePath, "Abstracts"),
                Path.Combine(_storageBasePath, "Temp")
            };

            foreach (var dir in directories)
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    _logger.LogInformation("Created storage directory: {Path}", dir);
                }
            }

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure storage directories");
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Reports free space for the drive that holds the given path, or the storage root when no path
    /// is given. When GetPathRoot returns null it uses C:. Any failure gives 0, which callers
    /// cannot tell apart from a full disk.
    /// </summary>
    public Task<long> GetAvailableDiskSpaceAsync(string? path = null)
    {
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(path ?? _storageBasePath) ?? "C:");
            return Task.FromResult(drive.AvailableFreeSpace);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get available disk space");
            return Task.FromResult(0L);
        }
    }

    /// <summary>
    /// Reads the whole local file in 1 MB chunks and reports the running byte total after each
    /// chunk, then calls UploadFileAsync with the two paths. The chunks are only counted, not
    /// passed on. A file of 2,621,440 bytes reports 1,048,576, then 2,097,152, then 2,621,440.
    /// </summary>
    public async Task<bool> StreamFileAsync(
        string localFilePath,
        string remoteFilePath,
        Action<long>? progressCallback = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogDebug("Streaming file to Cloud: {Path}", remoteFilePath);

        try
        {
            if (!File.Exists(localFilePath))
            {
                _logger.LogWarning("Local file not found: {Path}", localFilePath);
                return false;
            }

            long bytesTransferred = 0;

            // Stream file in chunks for progress reporting
            using var fileStream = File.OpenRead(localFilePath);
            var buffer = new byte[1024 * 1024]; // 1MB chunks
            int bytesRead;

            // Cancellation stops the read loop with an exception, which the catch below turns into
            // false.
            while ((bytesRead = await fileStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                bytesTransferred += bytesRead;
                progressCallback?.Invoke(bytesTransferred);
            }

            // Upload the file
            var result = await UploadFileAsync(localFilePath, remoteFilePath, cancellationToken);

            if (result)
            {
                _logger.LogInformation("Successfully streamed file to Cloud: {Path}", remoteFilePath);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to stream file to Cloud: {Path}", remoteFilePath);
            return false;
        }
    }

    /// <summary>
    /// Builds the reference that SyncFileAsync consumes. It hashes the file, records name, size,
    /// MIME type and last write time in Unix seconds, and reads the file a second time to embed it
    /// when it is small. Both path fields hold the same input path. Returns null for a missing file
    /// or any failure, including a hash error rethrown by ComputeFileHashAsync.
    /// </summary>
    public async Task<SyncFileReference?> CreateFileReferenceAsync(
        string filePath,
        string fileType,
        string? propertyName = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("File not found for reference creation: {Path}", filePath);
                return null;
            }

            var fileInfo = new System.IO.FileInfo(filePath);
            var hash = await ComputeFileHashAsync(filePath, cancellationToken);

            var fileRef = new SyncFileReference
            {
                FileType = fileType,
                ServerFilePath = filePath,
                LocalFilePath = filePath,
                FileName = fileInfo.Name,
                FileSize = fileInfo.Length,
                FileHash = hash,
                MimeType = GetMimeType(fileInfo.Extension),
                PropertyName = propertyName,
                LastModifiedUnixUTC = new DateTimeOffset(fileInfo.LastWriteTimeUtc).ToUnixTimeSeconds()
            };

            // Embed small files as base64
            if (fileInfo.Length <= EmbedThresholdBytes)
            {
                var bytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                fileRef.IsEmbedded = true;
                fileRef.EmbeddedContent = Convert.ToBase64String(bytes);
            }
            else
            {
                fileRef.IsEmbedded = false;
                // Large files carry only a relative URL with the full path escaped as a query
                // value; for example, C:\S\a b.pptx becomes path=C%3A%5CS%5Ca%20b.pptx.
                fileRef.DownloadUrl = $"/api/files/download?path={Uri.EscapeDataString(filePath)}";
            }

            return fileRef;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create file reference for {Path}", filePath);
            return null;
        }
    }

    /// <summary>
    /// Matches the extension with its leading dot, case-insensitively, so .PPTX and .pptx map
    /// alike. An empty or unlisted extension gives application/octet-stream.
    /// </summary>
    private string GetMimeType(string extension) => extension.ToLowerInvariant() switch
    {
        ".ppt" => "application/vnd.ms-powerpoint",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        ".pdf" => "application/pdf",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".png" => "image/png",
        ".gif" => "image/gif",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".mp4" => "video/mp4",
        ".txt" => "text/plain",
        ".doc" => "application/msword",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Get presentation files for a specific room and event
    /// Returns a list of FileSyncDto for Captains to sync
    /// </summary>
    public async Task<System.Collections.Generic.List<EvmeVan.Core.DTOs.FileSyncDto>> GetPresentationFilesForRoomAsync(
        string roomCode,
        string eventCode,
        DateTime? date = null,
        CancellationToken cancellationToken = default)
    {
        // Needs the session and presentation services here and the room service below. Without any
        // of them the result is an empty list, the same as when nothing matches.
        if (_sessionService == null || _presentationService == null)
        {
            _logger.LogWarning("SessionService or PresentationService not available for file sync");
            return new System.Collections.Generic.List<EvmeVan.Core.DTOs.FileSyncDto>();
        }

        // Default to today's date
        var targetDate = date ?? DateTime.UtcNow.Date;
        var result = new System.Collections.Generic.List<EvmeVan.Core.DTOs.FileSyncDto>();

        // Get rooms by room code
        if (_roomService == null)
        {
            return result;
        }
        
        var room = await _roomService.GetByRoomCodeAsync(roomCode, cancellationToken);
        if (room == null)
        {
            _logger.LogWarning("Room not found: {RoomCode}", roomCode);
            return result;
        }

        // Get sessions for this room and event
        var sessions = await _sessionService.GetByRoomAsync(Guid.Parse(room.Id), cancellationToken);
        // Keeps sessions of the given event whose start, read as Unix seconds, falls on targetDate
        // in UTC; sessions with no start time are dropped. A session starting at 23:30 UTC counts
        // for that UTC day even when locally it is the next day. Guid.Parse on a non-GUID room,
        // session or presentation id throws FormatException, and nothing in this method catches
        // it.
        var matchingSessions = sessions
            .Where(s => s.EventCode == eventCode && 
                       s.StartDateTimeUnixUTC.HasValue && 
                       DateTimeOffset.FromUnixTimeSeconds(s.StartDateTimeUnixUTC.Value).UtcDateTime.Date == targetDate)
            .ToList();

        foreach (var session in matchingSessions)
        {
            // Get presentations for this session
            var presentations = await _presentationService.GetBySessionAsync(Guid.Parse(session.Id), cancellationToken);

            foreach (var presentation in presentations)
            {
                // Skip if no file
                if (string.IsNullOrWhiteSpace(presentation.PresentationFileWebUri))
                {
                    // Presentations without a web URI are skipped before any version lookup, even
                    // if a version record exists for them.
                    continue;
                }

                // Get file info — prefer ItemVersion path, fall back to legacy URI
                long fileSize = 0;
                DateTime lastModified = DateTime.UtcNow;
                string hash = "";

                // The current version record is the preferred source. A null repository skips the
                // lookup, and the record's path is used only if that file still exists on disk.
                var currentVersion = _itemVersionRepository != null
                    ? await _itemVersionRepository.GetCurrentVersionAsync(presentation.Id)
                    : null;

                string filePath;
                if (currentVersion?.FilePath != null && File.Exists(currentVersion.FilePath))
                {
                    filePath = currentVersion.FilePath;
                    var fileInfo = new System.IO.FileInfo(filePath);
                    fileSize = fileInfo.Length;
                    lastModified = fileInfo.LastWriteTimeUtc;

                    // A stored hash is used as is. Only an empty one triggers hashing, and the
                    // result is lowercased and written back so later calls can reuse it. The
                    // null-forgiving repository access holds because currentVersion is non-null
                    // only when the repository exists. If hashing fails, the hash stays empty and
                    // the file is still listed.
                    hash = currentVersion.Sha256Hash ?? "";
                    if (hash.Length == 0)
                    {
                        try
                        {
                            hash = (await ComputeFileHashAsync(filePath, cancellationToken)).ToLowerInvariant();
                            currentVersion.Sha256Hash = hash;
                            await _itemVersionRepository!.UpdateAsync(currentVersion);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Failed to compute hash for {FilePath}", filePath);
                        }
                    }
                }
                else
                {
                    // Reached when there is no version, no version path, or the version's file is
                    // gone. The URI is turned into a path under the storage root, and a
                    // presentation whose file is still missing is left out. Here the hash keeps
                    // the uppercase hex from ComputeFileHashAsync, while the version branch stores
                    // lowercase; a failure leaves it empty.
                    filePath = ResolveFilePath(presentation.PresentationFileWebUri);
                    var fileInfo = new System.IO.FileInfo(filePath);
                    if (!fileInfo.Exists)
                    {
                        continue;
                    }
                    fileSize = fileInfo.Length;
                    lastModified = fileInfo.LastWriteTimeUtc;
                    try
                    {
                        hash = await ComputeFileHashAsync(filePath, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to compute hash for {FilePath}", filePath);
                    }
                }

                // Use ItemVersion FileName to preserve the original extension
                var fileName = currentVersion?.FileName ?? Path.GetFileName(filePath);
                // The extension comes from the physical path, while the name may come from the
                // version record, so the two can differ, for example a stored name ending in .pptx
                // for a path ending in .bin.
                var extension = Path.GetExtension(filePath);

                result.Add(new EvmeVan.Core.DTOs.FileSyncDto
                {
                    PresentationId = Guid.Parse(presentation.Id),
                    FileName = fileName,
                    FilePath = filePath,
                    FileSize = fileSize,
                    Sha256Hash = hash,
                    LastModified = lastModified,
                    SessionId = Guid.Parse(session.Id),
                    Title = presentation.Title,
                    FileExtension = extension
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Generate a manifest string for quick change detection
    /// </summary>
    public async Task<string> GetManifestAsync(
        string roomCode,
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        // Always uses today's UTC date, because no date is passed, so a room's manifest changes
        // when the UTC day changes even if no file does.
        var files = await GetPresentationFilesForRoomAsync(roomCode, eventCode, cancellationToken: cancellationToken);
        
        // Create a manifest from file info
        var manifestItems = files
            .OrderBy(f => f.PresentationId)
            .Select(f => $"{f.PresentationId}|{f.FileName}|{f.FileSize}|{f.Sha256Hash}")
            .ToList();
        
        // Each line reads id|name|size|hash, sorted by presentation id so the same files give the
        // same text whatever order the queries return. Any change in name, size or hash changes
        // the result. With no files the text is empty, and it still hashes to a fixed value.
        var manifestData = string.Join("\n", manifestItems);
        
        // Use SHA256 for the manifest hash
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(manifestData));
        // Returned as 64 uppercase hex characters, the same form ComputeFileHashAsync produces.
        return Convert.ToHexString(hashBytes);
    }

    /// <summary>
    /// Resolve a web URI to a physical file path using the configured base path.
    /// If the value is already a physical path, returns it unchanged.
    /// </summary>
    private string ResolveFilePath(string uri)
    {
        // Only the case-sensitive /files/ prefix is rewritten: /files/talks/a.pptx becomes the
        // base path combined with talks/a.pptx. Any other value, such as an absolute path, is
        // returned unchanged.
        if (uri.StartsWith("/files/"))
        {
            string relativePath = uri.Substring("/files/".Length);
            // Uses the settings' BasePath whenever settings were supplied, and the constructor's
            // resolved root otherwise.
            var basePath = _fileStorageSettings != null ? _fileStorageSettings.BasePath : _storageBasePath;
            return Path.Combine(basePath, relativePath);
        }

        // Already a physical path
        return uri;
    }
}

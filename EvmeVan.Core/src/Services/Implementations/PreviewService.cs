/*
 * Keeps presentation files on disk in step with their ItemVersion rows and Item records: it adds
 * file and validation status to a speaker schedule, lists versions, stamps validation, stores
 * uploads and moves existing files into the resolver's canonical folders. An upload resolves the
 * canonical folder and name. It then backs up and soft-deletes the versions it supersedes and
 * clears any stray file at the target name. Next it streams the new file to disk while hashing it,
 * creates the row and, for presentation types, builds a thumbnail and sets the item's file URI.
 * Audit events are written last. EnsureCanonicalPathsAsync applies the same naming to files that
 * are already stored and records a FileMoved event for each one it moves. UniquePath and
 * MoveToBackupAsync are shared by both paths.
 */
using System.Security.Cryptography;
using System.Text.Json;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services.Thumbnail;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Logging;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Implements preview/upload operations
/// </summary>
public class PreviewService : IPreviewService
{
    private readonly IPersonService _personService;
    private readonly IItemVersionRepository _itemVersionRepository;
    private readonly IItemRepository _itemRepository;
    private readonly ITrackingWriter _trackingWriter;
    private readonly IPresentationPathResolver _pathResolver;
    private readonly IThumbnailService _thumbnailService;
    private readonly ILogger<PreviewService> _logger;

    // Uploads with these extensions are treated as presentation files (counted as HasFile,
    // given a thumbnail, superseding their predecessors).
    private static readonly IReadOnlySet<string> PresentationExtensions = FileTypeCatalog.Presentations;

    public PreviewService(
        IPersonService personService,
        IItemVersionRepository itemVersionRepository,
        IItemRepository itemRepository,
        ITrackingWriter trackingWriter,
        IPresentationPathResolver pathResolver,
        IThumbnailService thumbnailService,
        ILogger<PreviewService> logger)
    {
        _personService = personService;
        _itemVersionRepository = itemVersionRepository;
        _itemRepository = itemRepository;
        _trackingWriter = trackingWriter;
        _pathResolver = pathResolver;
        _thumbnailService = thumbnailService;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<SpeakerScheduleItemDto>> GetEnrichedScheduleAsync(
        Guid personId,
        string eventCode,
        CancellationToken cancellationToken = default)
    {
        // The schedule is turned into a list so its entries can be changed in place and that same
        // list returned.
        var schedule = (await _personService.GetSpeakerScheduleAsync(personId, eventCode, cancellationToken)).ToList();

        // Only speaker-role entries with a presentation id get file data. Distinct means a
        // presentation listed in three sessions costs one pair of repository lookups, not three.
        var presentationIds = schedule
            .Where(s => s.IsSpeakerRole && s.PresentationId != null)
            .Select(s => s.PresentationId!)
            .Distinct()
            .ToList();

        // With nothing to enrich, the schedule goes back unchanged and no repository is queried.
        if (presentationIds.Count == 0)
        {
            return schedule;
        }

        // Look up versions and item once per distinct presentation.
        var versionCounts = new Dictionary<string, int>();
        var itemsById = new Dictionary<string, EvmeVan.Data.Entities.Item?>();
        foreach (var presentationId in presentationIds)
        {
            versionCounts[presentationId] = await _itemVersionRepository.GetVersionCountAsync(presentationId);
            itemsById[presentationId] = await _itemRepository.GetByIdAsync(presentationId, cancellationToken);
        }

        foreach (var scheduleItem in schedule)
        {
            if (scheduleItem.IsSpeakerRole && scheduleItem.PresentationId != null)
            {
                // The filter matches the one that built both dictionaries, so each key here was
                // filled above and the defaults only guard the lookup.
                var versionCount = versionCounts.GetValueOrDefault(scheduleItem.PresentationId, 0);
                var item = itemsById.GetValueOrDefault(scheduleItem.PresentationId);

                // HasFile needs at least one version. IsValidated needs a non-null
                // LastValidationAt. An item that was not found gives false and a null URI.
                scheduleItem.HasFile = versionCount > 0;
                scheduleItem.IsValidated = item?.LastValidationAt != null;
                scheduleItem.PresentationFileWebUri = item?.PresentationFileWebUri;
            }
        }

        return schedule;
    }

    /// <inheritdoc />
    public async Task<IEnumerable<ItemVersionDto>> GetItemVersionsAsync(
        Guid presentationId,
        CancellationToken cancellationToken = default)
    {
        // Superseded versions are soft-deleted on upload; history stays in the audit log
        // and in the backup folder, not in the folder listing.
        var versions = await _itemVersionRepository.GetByItemIdAsync(presentationId.ToString(), false);
        // ToDto turns the stored integer IsCurrentVersion into a bool.
        return versions.Select(ToDto);
    }

    /// <inheritdoc />
    public async Task<bool> ValidatePresentationAsync(
        Guid presentationId,
        string operatorName,
        CancellationToken cancellationToken = default)
    {
        // False means the item does not exist, so the caller can tell a missing presentation from
        // a stored validation.
        var item = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (item == null)
        {
            return false;
        }

        // Both timestamps are Unix seconds from separate UtcNow reads, so they can differ by a
        // second.
        item.LastValidationAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        item.LastValidationBy = operatorName;
        item.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await _itemRepository.UpdateAsync(item, cancellationToken);

        return true;
    }

    /// <inheritdoc />
    public async Task<ItemVersionDto> UploadFileAsync(
        Guid presentationId,
        string eventCode,
        string fileName,
        Stream fileStream,
        string? contentType,
        string? uploadedBy,
        string storageRoot,
        CancellationToken cancellationToken = default)
    {
        // GetExtension keeps the leading dot, for example ".pptx" from "deck.pptx", and returns an
        // empty string when there is no extension.
        var extension = Path.GetExtension(fileName);
        var isPresentationType = PresentationExtensions.Contains(extension);

        // Stored under the canonical, predictable name rather than the uploaded name,
        // so folder paths are deterministic.
        var dir = Path.Combine(storageRoot,
            await _pathResolver.GetCanonicalDirectoryAsync(presentationId.ToString(), eventCode, cancellationToken));
        Directory.CreateDirectory(dir);
        var storedName = _pathResolver.GetCanonicalFileName(fileName);
        // One local-time stamp serves every backup made in this upload, so files displaced
        // together share a stamp. UniquePath keeps colliding names apart.
        var backupStamp = DateTimeOffset.Now;

        // Holds each superseded row with its backup location or failure text, so the FileReplaced
        // events can be written once the new file is stored.
        var replaced = new List<(ItemVersion Old, string? BackupPath, string? Error)>();

        // Presentation-type uploads SUPERSEDE: the predecessor is backed up and soft-deleted
        // first. Any version already stored under the same canonical name is superseded
        // as well, so a replacement never collides with a stale row.
        var existing = (await _itemVersionRepository.GetByItemIdAsync(presentationId.ToString(), false))
            .Where(v => isPresentationType && IsPresentationTypeFile(v.FileName) || !string.IsNullOrWhiteSpace(v.FilePath) &&
                string.Equals(Path.GetFileName(v.FilePath!), storedName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // In the filter above, && binds tighter than ||. A row matches when both the upload and
        // the row's FileName are presentation types, or when the row's stored file name equals
        // storedName, ignoring case. A non-presentation upload therefore replaces only a row
        // stored under the same canonical name.
        foreach (var old in existing)
        {
            string? backupPath = null;
            string? error = null;
            // A move is tried only when the old file really exists. Its backup name comes from the
            // canonical form of the row's original name, or of the on-disk name when FileName is
            // null.
            if (!string.IsNullOrWhiteSpace(old.FilePath) && File.Exists(old.FilePath))
            {
                try
                {
                    backupPath = await MoveToBackupAsync(presentationId, eventCode, storageRoot,
                        old.FilePath!, _pathResolver.GetCanonicalFileName(old.FileName ?? Path.GetFileName(old.FilePath!)),
                        backupStamp, cancellationToken);
                    // The row is pointed at the backup copy before it is soft-deleted, so the row
                    // still locates its file.
                    old.FilePath = backupPath;
                    await _itemVersionRepository.UpdateAsync(old);
                }
                catch (Exception ex)
                {
                    // On failure FilePath keeps the old location and backupPath stays null. The
                    // row is still soft-deleted below, and this message goes into the FileReplaced
                    // audit event.
                    error = ex.Message;
                    backupPath = null;
                    _logger.LogWarning(ex, "Backup move failed for {FilePath} (presentation {PresentationId}); row is soft-deleted but the file stays in place",
                        old.FilePath, presentationId);
                }
            }
            else
            {
                error = "original file not found on disk";
                _logger.LogWarning("Replaced version {VersionId} of presentation {PresentationId} has no file on disk at {FilePath}",
                    old.Id, presentationId, old.FilePath);
            }

            // Removed from the presentation folder (backed up or not) so the folder only ever
            // shows the current file; history stays via the audit log below.
            await _itemVersionRepository.SoftDeleteAsync(old.Id);
            replaced.Add((old, backupPath, error));
        }

        // An unregistered file still sitting at the canonical name (e.g. a stray product of an
        // earlier failed run) would block the new file, so it is backed up first.
        var strandedTarget = Path.Combine(dir, storedName);
        // A failed move here is only logged. UniquePath below then picks a numbered name beside
        // the stranded file.
        if (File.Exists(strandedTarget))
        {
            try
            {
                await MoveToBackupAsync(presentationId, eventCode, storageRoot,
                    strandedTarget, storedName, backupStamp, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not move stranded file {Target} to backup", strandedTarget);
            }
        }

        // Save the new file under its canonical name; a numbered name is used only if the
        // canonical one is still taken.
        var filePath = UniquePath(dir, storedName);

        // Stream to disk while hashing.
        long fileSize;
        string sha256;
        try
        {
            using (var fs = File.Create(filePath))
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                // Each 81920-byte chunk is hashed and then written in the same order, so the hash
                // covers exactly the bytes on disk. fileSize is read from the stream after the
                // last write.
                var buffer = new byte[81920];
                int read;
                while ((read = await fileStream.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    hasher.AppendData(buffer, 0, read);
                    await fs.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                fileSize = fs.Length;
                // Gives a 64-character lowercase hex digest.
                sha256 = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
            }
        }
        catch
        {
            // Don't leave a partial file on disk that no ItemVersion row points to.
            try { File.Delete(filePath); } catch { /* best-effort cleanup */ }
            // Superseded rows were already moved and soft-deleted above and are not restored here.
            // The original exception is rethrown after the partial file is removed.
            throw;
        }

        // VersionNumber is always 0; creation order is the identifier.
        var version = new ItemVersion
        {
            Id = Guid.NewGuid().ToString(),
            ItemId = presentationId.ToString(),
            VersionNumber = 0,
            FilePath = filePath,
            FileName = fileName,
            FileSize = fileSize,
            ContentType = contentType,
            Sha256Hash = sha256,
            UploadedBy = uploadedBy,
            UploadedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            IsCurrentVersion = isPresentationType ? 1 : 0,
            CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

        ItemVersion created;
        try
        {
            // The row that CreateAsync returns, not the local object, is what the DTO is built
            // from.
            created = await _itemVersionRepository.CreateAsync(version);
        }
        catch
        {
            // Don't leave an orphan file on disk that no ItemVersion row points to.
            try { File.Delete(filePath); } catch { /* best-effort cleanup */ }
            throw;
        }

        if (isPresentationType)
        {
            // Thumbnails are made only for presentation types, and only after the row exists.
            await _thumbnailService.GenerateFolderThumbAsync(filePath, cancellationToken);

            // Stable URI for the current presentation file: presentation-scoped, so
            // it keeps working across supersedes, and storage-type-independent.
            var item = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
            if (item != null)
            {
                // The URI names the presentation, not a version id, so it stays the same when a
                // later upload supersedes this file.
                item.PresentationFileWebUri = $"/api/preview/file/{presentationId}/current";
                item.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                await _itemRepository.UpdateAsync(item, cancellationToken);
            }
        }

        // One FileReplaced event goes out per superseded row. oldPath is null and oldPathError is
        // set when no backup could be made.
        foreach (var (old, backupPath, error) in replaced)
        {
            await _trackingWriter.RecordAuditEventAsync(
                TrackingType.FileReplaced,
                "Presentation",
                presentationId.ToString(),
                eventCode,
                old.FileName,
                JsonSerializer.Serialize(new { oldFile = old.FileName, oldPath = backupPath, oldPathError = error, newFile = fileName }),
                uploadedBy,
                cancellationToken);
        }

        // The FileUploaded event records the final stored path, which may be a numbered name from
        // UniquePath.
        await _trackingWriter.RecordAuditEventAsync(
            TrackingType.FileUploaded,
            "Presentation",
            presentationId.ToString(),
            eventCode,
            fileName,
            JsonSerializer.Serialize(new { fileName, fileSize, contentType, filePath, sha256 }),
            uploadedBy,
            cancellationToken);

        _logger.LogInformation("Upload complete for presentation {PresentationId}: {FileName} ({FileSize} bytes), {ReplacedCount} predecessor(s) backed up",
            presentationId, fileName, fileSize, replaced.Count);

        return ToDto(created);
    }

    /// <inheritdoc />
    public async Task EnsureCanonicalPathsAsync(
        Guid presentationId,
        string eventCode,
        string storageRoot,
        CancellationToken cancellationToken = default)
    {
        // Rows are read with the same false argument as the listing and the upload, so only those
        // rows are examined.
        var versions = (await _itemVersionRepository.GetByItemIdAsync(presentationId.ToString(), false)).ToList();
        if (versions.Count == 0)
        {
            return;
        }

        var canonicalRoot = storageRoot;
        // GetFullPath normalizes both sides of the folder comparison below, so relative segments
        // or different separators do not make a file in the right folder look misplaced.
        var expectedDir = Path.GetFullPath(Path.Combine(canonicalRoot, await _pathResolver.GetCanonicalDirectoryAsync(presentationId.ToString(), eventCode, cancellationToken)));

        foreach (var version in versions)
        {
            // Rows with no path, or whose file is gone, are left untouched.
            if (string.IsNullOrWhiteSpace(version.FilePath) || !File.Exists(version.FilePath))
            {
                continue;
            }

            var currentDir = Path.GetFullPath(Path.GetDirectoryName(version.FilePath)!);
            if (string.Equals(currentDir, expectedDir, StringComparison.OrdinalIgnoreCase))
            {
                // Right folder — just make sure the name is canonical too.
                var canonicalName = _pathResolver.GetCanonicalFileName(version.FileName ?? Path.GetFileName(version.FilePath));
                var canonicalPath = Path.Combine(expectedDir, canonicalName);
                // A rename happens only when the name is not canonical and the canonical path is
                // free. Unlike relocation, there is no numbered fallback, so a taken name leaves
                // the file as it is.
                if (!string.Equals(Path.GetFileName(version.FilePath), canonicalName, StringComparison.OrdinalIgnoreCase)
                    && !File.Exists(canonicalPath))
                {
                    try
                    {
                        var fromPath = version.FilePath;
                        // The file moves before the row is updated. Any exception from the move,
                        // the update or the audit write is caught below, and the loop goes on to
                        // the next version.
                        File.Move(version.FilePath, canonicalPath);
                        version.FilePath = canonicalPath;
                        await _itemVersionRepository.UpdateAsync(version);
                        await _trackingWriter.RecordAuditEventAsync(
                            TrackingType.FileMoved, "Presentation", presentationId.ToString(), eventCode,
                            version.FileName, JsonSerializer.Serialize(new { fromPath, toPath = canonicalPath }),
                            null, cancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Could not rename {FilePath} to canonical name {CanonicalName}", version.FilePath, canonicalName);
                    }
                }
                continue;
            }

            // Old (cleartext) folder — relocate into the canonical one.
            try
            {
                Directory.CreateDirectory(expectedDir);
                // Relocation keeps the file's current name rather than the canonical one, and adds
                // _2, _3 and so on only if that name is taken in the target folder.
                var canonicalPath = UniquePath(expectedDir, Path.GetFileName(version.FilePath));
                var fromPath = version.FilePath;
                File.Move(version.FilePath, canonicalPath);
                version.FilePath = canonicalPath;
                await _itemVersionRepository.UpdateAsync(version);

                // Carry the folder thumbnail along
                var oldThumb = Path.Combine(currentDir, "thumb.png");
                var newThumb = Path.Combine(expectedDir, "thumb.png");
                // thumb.png follows only a presentation-type file, only if it exists, and only
                // when the target folder has none, so an existing thumbnail is never overwritten.
                if (IsPresentationTypeFile(version.FileName ?? version.FilePath) && File.Exists(oldThumb) && !File.Exists(newThumb))
                {
                    try { File.Move(oldThumb, newThumb); } catch { /* thumbnail is non-critical */ }
                }

                await _trackingWriter.RecordAuditEventAsync(
                    TrackingType.FileMoved, "Presentation", presentationId.ToString(), eventCode,
                    version.FileName, JsonSerializer.Serialize(new { fromPath, toPath = canonicalPath }),
                    null, cancellationToken);

                _logger.LogInformation("Relocated {FileName} for presentation {PresentationId}: {From} → {To}",
                    version.FileName, presentationId, fromPath, canonicalPath);

                // Runs after each relocated version. The folder is removed only once nothing is
                // left in it.
                TryCleanupOldDirectory(currentDir);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not relocate {FilePath} to canonical folder {ExpectedDir}",
                    version.FilePath, expectedDir);
            }
        }
    }

    /// <summary>
    /// `<dir>/<fileName>`, or `<name>_2.<ext>`, `<name>_3.<ext>`, … when the path is taken.
    /// </summary>
    private static string UniquePath(string dir, string fileName)
    {
        // For example, if the folder holds deck.pptx and deck_2.pptx, the loop tries deck_2.pptx
        // and then returns deck_3.pptx. Only existence is checked, so the result is free only at
        // the moment of checking.
        var candidate = Path.Combine(dir, fileName);
        var name = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 2; File.Exists(candidate); i++)
        {
            candidate = Path.Combine(dir, $"{name}_{i}{ext}");
        }
        return candidate;
    }

    /// <summary>
    /// Removes a now-empty old folder so legacy folders do not linger after a move.
    /// Never removes a folder that has anything left in it.
    /// </summary>
    private static void TryCleanupOldDirectory(string dir)
    {
        try
        {
            // The thumbnails subfolder is deleted recursively only when the folder has no
            // top-level files. The folder itself is deleted only when it is then fully empty.
            var thumb = Path.Combine(dir, "thumbnails");
            if (Directory.Exists(thumb) && !Directory.EnumerateFiles(dir).Any())
            {
                Directory.Delete(thumb, true);
            }

            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
        catch
        {
            // Cleanup is cosmetic
        }
    }

    /// <summary>
    /// Moves a superseded file into the presentation's backup directory.
    /// If a backup with that date stamp already exists, a counter is inserted.
    /// </summary>
    private async Task<string> MoveToBackupAsync(
        Guid presentationId, string eventCode, string storageRoot, string sourcePath, string storedName,
        DateTimeOffset stamp, CancellationToken ct)
    {
        // The resolver turns storedName and stamp into the backup name, and UniquePath adds a
        // counter when that name already exists. Exceptions from File.Move reach the caller, and
        // both callers catch them.
        var backupDir = Path.Combine(storageRoot,
            await _pathResolver.GetBackupDirectoryAsync(presentationId.ToString(), eventCode, ct));
        Directory.CreateDirectory(backupDir);

        var target = UniquePath(backupDir, _pathResolver.GetBackupFileName(storedName, stamp));

        File.Move(sourcePath, target);
        return target;
    }

    /// <summary>
    /// A null name counts as not a presentation file.
    /// </summary>
    private static bool IsPresentationTypeFile(string? fileName) =>
        fileName != null && PresentationExtensions.Contains(Path.GetExtension(fileName));

    /// <summary>
    /// Only a stored IsCurrentVersion of 1 maps to true. Every other value maps to false.
    /// </summary>
    private static ItemVersionDto ToDto(ItemVersion v) => new()
    {
        Id = v.Id,
        ItemId = v.ItemId,
        VersionNumber = v.VersionNumber,
        FilePath = v.FilePath,
        FileName = v.FileName,
        FileSize = v.FileSize,
        Sha256Hash = v.Sha256Hash,
        ContentType = v.ContentType,
        FormatName = v.FormatName,
        Comment = v.Comment,
        UploadedBy = v.UploadedBy,
        UploadedAt = v.UploadedAt,
        IsCurrentVersion = v.IsCurrentVersion == 1,
    };
}

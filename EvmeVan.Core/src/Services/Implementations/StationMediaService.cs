/*
 * Stores media files in numbered slots for an event and records each one as a StationMedia
 * metadata row attached to an event, room or session. SetAsync checks the extension and streams
 * the upload to a file named by its SHA-256 hash. It then inserts or updates the row for that
 * parent and slot, with the slot kept in Order, and records the change when a tracking writer is
 * present. ResolveAsync layers event, room and session rows so that narrower levels replace wider
 * ones per slot. GetForEntityAsync and ClearAsync work on a single parent. On read, ToDto drops
 * rows without a valid slot or Uri.
 */
using Microsoft.Extensions.Options;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// The upload lands as a Stream via IStationMediaService.SetAsync.
/// </summary>
public class StationMediaService : IStationMediaService
{
    private readonly IEntityMetadataRepository _metadataRepository;
    private readonly FileStorageSettings _fileStorage;
    /// <summary>
    /// Optional; when it is null, created, updated and cleared rows are not recorded.
    /// </summary>
    private readonly ITrackingWriter? _trackingWriter;

    public StationMediaService(
        IEntityMetadataRepository metadataRepository,
        IOptions<FileStorageSettings> fileStorageOptions,
        ITrackingWriter? trackingWriter = null)
    {
        _metadataRepository = metadataRepository;
        _fileStorage = fileStorageOptions.Value;
        _trackingWriter = trackingWriter;
    }

    public async Task<IReadOnlyList<StationMediaItemDto>> ResolveAsync(
        string eventCode, string? roomId = null, string? sessionId = null, CancellationToken cancellationToken = default)
    {
        // All StationMedia rows for the event are fetched once and then split per level in memory.
        var rows = (await _metadataRepository.GetByEventCodeAndTypeAsync(eventCode, (int)MetadataType.StationMedia)).ToList();

        // Overlay order (event → room → session); a row with an unknown slot number
        // or empty Uri is skipped rather than mapped to a bad slot/dead URL.
        var resolved = new Dictionary<StationMediaSlot, StationMediaItemDto>();

        // Writes into resolved keyed by slot, so a later level wins. If the event fills slots A
        // and B and the room fills B, the result has A from "Event" and B from "Room".
        void Overlay(IEnumerable<EntityMetadata> level, string source)
        {
            foreach (var row in level)
            {
                var dto = ToDto(row, source);
                if (dto != null)
                    resolved[dto.Slot] = dto;
            }
        }

        // Event rows are picked by parent type, while room and session rows are picked only by
        // parent id, whatever their parent type.
        Overlay(rows.Where(r => r.ParentEntityType == (int)EntityType.Event), "Event");
        if (!string.IsNullOrEmpty(roomId))
            Overlay(rows.Where(r => r.ParentEntityId == roomId), "Room");
        if (!string.IsNullOrEmpty(sessionId))
            Overlay(rows.Where(r => r.ParentEntityId == sessionId), "Session");

        return resolved.Values.OrderBy(v => v.Slot).ToList();
    }

    public async Task<IReadOnlyList<StationMediaItemDto>> GetForEntityAsync(
        string parentEntityId, CancellationToken cancellationToken = default)
    {
        var rows = await _metadataRepository.GetByParentEntityIdAndTypeAsync(parentEntityId, (int)MetadataType.StationMedia);
        // Rows that ToDto rejects are dropped before the cast, and the rest are labelled "Self"
        // and ordered by slot.
        return rows.Select(r => ToDto(r, "Self")).Where(d => d != null).Cast<StationMediaItemDto>().OrderBy(d => d.Slot).ToList();
    }

    public async Task<StationMediaItemDto> SetAsync(
        string eventCode, string parentEntityId, EntityType parentEntityType, StationMediaSlot slot, string fileName,
        Stream content, CancellationToken cancellationToken = default)
    {
        // Path.GetExtension returns the extension with its leading dot, or an empty string when
        // there is none.
        var extension = Path.GetExtension(fileName);
        if (!IStationMediaService.AllowedExtensions.Contains(extension))
            throw new InvalidOperationException($"File type '{extension}' is not accepted for station media.");

        // Content-addressed and event-scoped.
        var (sha256, name) = await StoreContentAddressedAsync(eventCode, extension, content, cancellationToken);
        // The URI is built from the event code and the hashed file name, not from the uploaded
        // name.
        var uri = $"/api/stationmedia/{eventCode}/{name}";

        var existingRows = await _metadataRepository.GetByParentEntityIdAndTypeAsync(parentEntityId, (int)MetadataType.StationMedia);
        // A parent has at most one row per slot as far as this lookup goes: the first row whose
        // Order equals the slot value is reused.
        var existing = existingRows.FirstOrDefault(r => r.Order == (int)slot);

        if (existing == null)
        {
            // The parent type fills both the EntityType and ParentEntityType fields. Detail keeps
            // the hash and Summary keeps the uploaded file name.
            var created = new EntityMetadata
            {
                Id = Guid.NewGuid().ToString(),
                EventCode = eventCode,
                EntityMetadataType = (int)MetadataType.StationMedia,
                EntityMetadataTypeName = MetadataType.StationMedia.ToString(),
                EntityType = (int)parentEntityType,
                EntityTypeName = parentEntityType.ToString(),
                ParentEntityId = parentEntityId,
                ParentEntityType = (int)parentEntityType,
                ParentEntityTypeName = parentEntityType.ToString(),
                Order = (int)slot,
                Title = slot.ToString(),
                Uri = uri,
                Detail = sha256,
                Summary = fileName,
                CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                CreatedAt = DateTime.UtcNow.ToString("o")
            };
            await _metadataRepository.InsertAsync(created);
            if (_trackingWriter != null)
                await EntityMetadataTracking.RecordMetadataChangeAsync(_trackingWriter, created, "Created", cancellationToken);
        }
        else
        {
            // Only the content fields and modification stamps change; Id and creation stamps stay
            // as first written.
            existing.Uri = uri;
            existing.Detail = sha256;
            existing.Summary = fileName;
            existing.Title = slot.ToString();
            existing.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            existing.ModifiedAt = DateTime.UtcNow.ToString("o");
            await _metadataRepository.UpdateAsync(existing);
            if (_trackingWriter != null)
                await EntityMetadataTracking.RecordMetadataChangeAsync(_trackingWriter, existing, "Updated", cancellationToken);
        }

        return new StationMediaItemDto { Slot = slot, Uri = uri, Sha256 = sha256, FileName = fileName, Source = "Self" };
    }

    public async Task<bool> ClearAsync(string parentEntityId, StationMediaSlot slot, CancellationToken cancellationToken = default)
    {
        var rows = await _metadataRepository.GetByParentEntityIdAndTypeAsync(parentEntityId, (int)MetadataType.StationMedia);
        var existing = rows.FirstOrDefault(r => r.Order == (int)slot);
        // Returns false when this parent has nothing in the slot, so clearing twice is harmless.
        if (existing == null) return false;

        await _metadataRepository.DeleteAsync(existing.Id);
        if (_trackingWriter != null)
            await EntityMetadataTracking.RecordMetadataChangeAsync(_trackingWriter, existing, "SoftDeleted", cancellationToken);
        return true;
    }

    /// <summary>{FilesPath}/{eventCode}/media/</summary>
    public string GetMediaDirectory(string eventCode)
        => Path.Combine(_fileStorage.GetFilesBasePath(), eventCode, "media");

    /// <summary>
    /// Returns the lowercase hex hash and the stored file name, creating the event's media
    /// directory if needed.
    /// </summary>
    private async Task<(string Sha256, string Name)> StoreContentAddressedAsync(string eventCode, string extension, Stream content, CancellationToken ct)
    {
        var dir = GetMediaDirectory(eventCode);
        Directory.CreateDirectory(dir);

        // A random temp name keeps concurrent uploads from writing to the same file before their
        // hashes are known.
        var tempPath = Path.Combine(dir, $"upload_{Guid.NewGuid():N}.tmp");
        try
        {
            string sha256;
            using (var sha = System.Security.Cryptography.SHA256.Create())
            await using (var temp = File.Create(tempPath))
            await using (var hashing = new System.Security.Cryptography.CryptoStream(temp, sha, System.Security.Cryptography.CryptoStreamMode.Write))
            {
                // The CryptoStream hashes bytes as they pass into the temp file, so the upload is
                // read only once. FlushFinalBlockAsync must finish before sha.Hash is read.
                await content.CopyToAsync(hashing, ct);
                await hashing.FlushFinalBlockAsync(ct);
                sha256 = Convert.ToHexString(sha.Hash!).ToLowerInvariant();
            }

            // A 64-character hash plus the lowercased extension, so ".PNG" and ".png" uploads of
            // the same bytes share one file.
            var name = $"{sha256}{extension.ToLowerInvariant()}";
            var finalPath = Path.Combine(dir, name);

            // Identical bytes hash to the same name — the temp file is just discarded.
            if (File.Exists(finalPath))
                File.Delete(tempPath);
            else
                File.Move(tempPath, finalPath);

            return (sha256, name);
        }
        catch
        {
            // On any failure the temp file is removed if possible and the original exception is
            // rethrown.
            try { File.Delete(tempPath); } catch { /* best-effort cleanup */ }
            throw;
        }
    }

    private static StationMediaItemDto? ToDto(EntityMetadata row, string source)
    {
        // Order must be an int that is a defined StationMediaSlot value, and Uri must be
        // non-empty; otherwise the row yields null. A missing Detail becomes an empty hash.
        if (row.Order is not int orderValue || !Enum.IsDefined(typeof(StationMediaSlot), orderValue) || string.IsNullOrEmpty(row.Uri))
            return null;
        return new StationMediaItemDto
        {
            Slot = (StationMediaSlot)orderValue,
            Uri = row.Uri,
            Sha256 = row.Detail ?? string.Empty,
            FileName = row.Summary,
            Source = source
        };
    }
}

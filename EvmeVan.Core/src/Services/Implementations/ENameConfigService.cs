/*
 * Reads and writes a room's configuration object, kept as serialized JSON in a metadata row
 * attached to the room. Both methods first find the room among the event's Room items, then fetch
 * metadata rows of the config type under that room and use only the first. Reading returns null
 * when the room, the row or its JSON is missing or unparsable. Saving throws when the room is
 * missing; otherwise it updates the existing row or inserts a new one, then reports the change to
 * the optional tracking writer.
 */
using System.Text.Json;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Models;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Stores a room's ENameConfig as JSON in one EntityMetadata row whose parent is the room item. The
/// room is looked up by its code (InternalCodeStr) or its Title, as RoomService does.
/// </summary>
public class ENameConfigService : IENameConfigService
{
    private readonly IEntityMetadataRepository _metadataRepository;
    private readonly IItemRepository _itemRepository;
    /// <summary>
    /// Optional: when null, saves are still persisted but no tracking record is written.
    /// </summary>
    private readonly ITrackingWriter? _trackingWriter;

    public ENameConfigService(
        IEntityMetadataRepository metadataRepository,
        IItemRepository itemRepository,
        ITrackingWriter? trackingWriter = null)
    {
        _metadataRepository = metadataRepository ?? throw new ArgumentNullException(nameof(metadataRepository));
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _trackingWriter = trackingWriter;
    }

    public async Task<ENameConfig?> GetConfigAsync(string eventCode, string roomCode,
        CancellationToken cancellationToken = default)
    {
        // The match below uses ordinal string equality on either the code or the title, so "A1"
        // does not match "a1".
        var rooms = await _itemRepository.GetByEventCodeAndEntityTypeAsync(eventCode, (int)EntityType.Room);
        // If several rooms match, the first one returned wins.
        var room = rooms.FirstOrDefault(r => r.InternalCodeStr == roomCode || r.Title == roomCode);
        if (room == null)
            return null;

        var metadataList = await _metadataRepository.GetByParentEntityIdAndTypeAsync(
            room.Id, (int)EntityMetadataType.ENameConfig);
        var meta = metadataList.FirstOrDefault();

        if (meta == null || string.IsNullOrWhiteSpace(meta.Detail))
            return null;

        try
        {
            // Default serializer options are the same ones SaveConfigAsync writes with, so saved
            // property names read back here; malformed JSON is treated the same as having no
            // config.
            return JsonSerializer.Deserialize<ENameConfig>(meta.Detail);
        }
        catch
        {
            return null;
        }
    }

    public async Task SaveConfigAsync(string eventCode, string roomCode, ENameConfig config,
        string serverCode, CancellationToken cancellationToken = default)
    {
        var rooms = await _itemRepository.GetByEventCodeAndEntityTypeAsync(eventCode, (int)EntityType.Room);
        var room = rooms.FirstOrDefault(r => r.InternalCodeStr == roomCode || r.Title == roomCode);
        // Unlike GetConfigAsync, which returns null, saving treats a missing room as an error.
        if (room == null)
            throw new InvalidOperationException($"Room with code '{roomCode}' not found in event '{eventCode}'");

        var existingMetadata
            = await _metadataRepository.GetByParentEntityIdAndTypeAsync(room.Id, (int)EntityMetadataType.ENameConfig);
        var existing = existingMetadata.FirstOrDefault();

        var detail =
            JsonSerializer.Serialize(config);
        // A new row gets a fresh id, the type names and a creation time. An existing row keeps its
        // id and creation time, and only the fields set below are overwritten.
        var metadata = existing ?? new EntityMetadata
        {
            Id = Guid.NewGuid().ToString(),
            EventCode = eventCode,
            EntityMetadataType = (int)EntityMetadataType.ENameConfig,
            EntityMetadataTypeName = EntityMetadataType.ENameConfig.ToString(),
            ParentEntityId = room.Id,
            ParentEntityType = (int)EntityType.Room,
            ParentEntityTypeName = EntityType.Room.ToString(),
            EntityType = (int)EntityType.Room,
            EntityTypeName = EntityType.Room.ToString(),
            CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };

        metadata.Detail = detail;
        // Uri holds the background image path outside the JSON as well; ServerCode and
        // ModifiedAtUnixUTC are refreshed on every save.
        metadata.Uri = config.BgImagePath;
        metadata.ServerCode = serverCode;
        metadata.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        if (existing != null)
        {
            await _metadataRepository.UpdateAsync(metadata);
        }
        else
        {
            await _metadataRepository.InsertAsync(metadata);
        }

        // Tracking runs only after the row is written, labelled "Updated" or "Created" to match
        // the branch taken above.
        if (_trackingWriter != null)
        {
            await EntityMetadataTracking.RecordMetadataChangeAsync(
                _trackingWriter, metadata,
                existing != null ? "Updated" : "Created",
                cancellationToken);
        }
    }
}

using System.Text.Json;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Writes sync changes and audit events as Tracking rows of the database the repository opens.
/// A change row is keyed on the changed entity (ParentEntityId) and carries its snapshot and
/// changed-fields JSON; rows without an event code are stored under "GLOBAL".
/// </summary>
public class TrackingWriter : ITrackingWriter
{
    private const string GlobalEventCode = "GLOBAL";

    private readonly ITrackingRepository _trackingRepository;

    public TrackingWriter(ITrackingRepository trackingRepository)
    {
        _trackingRepository = trackingRepository ?? throw new ArgumentNullException(nameof(trackingRepository));
    }

    /// <inheritdoc />
    public async Task RecordChangeAsync(
        string entityType,
        string entityId,
        string eventCode,
        string operation,
        string? snapshotJson = null,
        string? changedFieldsJson = null,
        string? sourceServerCode = null,
        string? createdBy = null,
        string? trackingId = null,
        long? originTimestamp = null,
        CancellationToken ct = default)
    {
        // A reused tracking id means this change was already recorded.
        if (trackingId != null && await _trackingRepository.ExistsAsync(trackingId))
            return;

        var trackingType = ToTrackingType(operation);
        var row = NewRow(trackingType, entityType, entityId, eventCode, createdBy);
        row.Id = trackingId ?? row.Id;
        row.Value = operation;
        row.SnapshotJson = snapshotJson;
        row.ChangedFieldsJson = changedFieldsJson;
        row.SourceServerCode = sourceServerCode;
        row.OriginTimestampUnixUTC = originTimestamp;

        await _trackingRepository.InsertAsync(row);
    }

    /// <inheritdoc />
    public async Task RecordAuditEventAsync(
        TrackingType type,
        string entityType,
        string entityId,
        string eventCode,
        string? value = null,
        string? detailJson = null,
        string? createdBy = null,
        CancellationToken ct = default)
    {
        var row = NewRow(type, entityType, entityId, eventCode, createdBy);
        row.Value = value;
        row.SnapshotJson = detailJson;

        await _trackingRepository.InsertAsync(row);
    }

    /// <summary>
    /// Compares the public properties of two versions of a DTO and returns the differing ones as
    /// a JSON array of ChangeFieldDiff (Field, From, To), or null when nothing differs or either
    /// version is missing.
    /// </summary>
    public static string? ComputeChangedFieldsJson<T>(T oldDto, T newDto)
    {
        if (oldDto is null || newDto is null)
            return null;

        var oldElement = JsonSerializer.SerializeToElement(oldDto);
        var newElement = JsonSerializer.SerializeToElement(newDto);
        var changes = new List<ChangeFieldDiff>();

        foreach (var property in newElement.EnumerateObject())
        {
            var oldText = oldElement.TryGetProperty(property.Name, out var oldValue) ? ValueText(oldValue) : null;
            var newText = ValueText(property.Value);
            if (oldText != newText)
                changes.Add(new ChangeFieldDiff(property.Name, oldText!, newText!));
        }

        return changes.Count > 0 ? JsonSerializer.Serialize(changes) : null;
    }

    private static string? ValueText(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.String => value.GetString(),
        _ => value.GetRawText()
    };

    private static TrackingType ToTrackingType(string operation) => operation switch
    {
        "Created" => TrackingType.ItemCreated,
        "Updated" => TrackingType.ItemUpdated,
        "Deleted" => TrackingType.ItemDeleted,
        "SoftDeleted" => TrackingType.ItemSoftDeleted,
        "Restored" => TrackingType.ItemRestored,
        "HardDeleted" => TrackingType.HardDelete,
        _ => TrackingType.Custom
    };

    private static Tracking NewRow(TrackingType type, string entityType, string entityId, string? eventCode, string? createdBy)
    {
        var now = DateTimeOffset.UtcNow;
        return new Tracking
        {
            Id = Guid.NewGuid().ToString(),
            EventCode = string.IsNullOrEmpty(eventCode) ? GlobalEventCode : eventCode,
            EntityType = Enum.TryParse<EntityType>(entityType, out var known) ? (int)known : (int)EntityType.Unknown,
            EntityTypeName = entityType,
            ParentEntityId = entityId,
            TrackingType = (int)type,
            TrackingTypeName = type.ToString(),
            CreatedAtUnixUTC = now.ToUnixTimeSeconds(),
            CreatedAt = now.ToString("o"),
            CreatedBy = createdBy
        };
    }
}

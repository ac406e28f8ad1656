/*
 * Writes audit entries for entity changes and reads them back as DTOs. RecordAsync checks the
 * required identifiers, turns the entity's before and after JSON into a per-field change list
 * through BuildFieldChanges, and inserts one row. An update whose diff comes out empty is dropped
 * instead of stored. The query methods pass straight to the repository and map each row with
 * ToAuditDto. ComputeConflictDiff is a static helper that compares a source copy and a local copy
 * of an entity the same way, but with a shorter skip list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using EvmeVan.Core.DTOs;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

public class EntityChangeService : IEntityChangeService
{
    /// <summary>
    /// Shared serializer settings for the stored change lists, which are written without
    /// indentation.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Fields left out of every create and update diff: modification timestamps and aggregate
    /// counts. Because they are ignored, an update that changes only these fields yields no diff,
    /// and RecordAsync stores nothing.
    /// </summary>
    private static readonly HashSet<string> SkipFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "ModifiedAtUnixUTC", "ModifiedAt", "UpdatedAtUnixUTC", "UpdatedAt",
        "RoomCount", "SessionCount", "PresentationCount", "ParticipantCount"
    };

    private readonly IEntityChangeRepository _repository;

    public EntityChangeService(IEntityChangeRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }

    public async Task<string> RecordAsync(
        string entityId,
        string entityType,
        string operation,
        string? oldJson,
        string? newJson,
        string serverCode,
        string? syncSource = null,
        CancellationToken cancellationToken = default)
    {
        // Each required argument rejects null, empty and whitespace-only values with an
        // ArgumentException that names the parameter.
        if (string.IsNullOrWhiteSpace(entityId))
            throw new ArgumentException("entityId is required.", nameof(entityId));
        if (string.IsNullOrWhiteSpace(entityType))
            throw new ArgumentException("entityType is required.", nameof(entityType));
        if (string.IsNullOrWhiteSpace(operation))
            throw new ArgumentException("operation is required.", nameof(operation));
        if (string.IsNullOrWhiteSpace(serverCode))
            throw new ArgumentException("serverCode is required.", nameof(serverCode));

        var now = DateTimeOffset.UtcNow;
        // An Update whose JSON fails to parse, or is not an object, also yields null here and is
        // dropped by the check below. An Update missing either JSON still gets a row, with null
        // FieldChanges.
        var fieldChanges = BuildFieldChanges(operation, oldJson, newJson);

        // Skip no-op updates where no meaningful fields changed
        if (operation == "Update" && fieldChanges == null
            && !string.IsNullOrWhiteSpace(oldJson) && !string.IsNullOrWhiteSpace(newJson))
        {
            return string.Empty; // No meaningful changes — skip audit entry
        }

        // ChangedAt holds the same instant as ChangedAtUnixUTC as round-trip ISO 8601 text;
        // ChangedBy is always null from this method.
        var entity = new EntityChange
        {
            Id = Guid.NewGuid().ToString(),
            EntityId = entityId,
            EntityType = entityType,
            Operation = operation,
            ChangedAt = now.ToString("O"),
            ChangedAtUnixUTC = now.ToUnixTimeSeconds(),
            ChangedBy = null,
            ServerCode = serverCode,
            FieldChanges = fieldChanges,
            SyncSource = syncSource
        };

        // The returned string comes from the repository insert, unlike the empty string returned
        // above for a skipped update.
        return await _repository.InsertAsync(entity);
    }

    public async Task<IEnumerable<EntityAuditDto>> GetByEntityIdAsync(string entityId,
        CancellationToken cancellationToken = default)
    {
        var entities = await _repository.GetByEntityIdAsync(entityId);
        // Select is deferred, so each row is mapped to a DTO only when the caller enumerates the
        // result, and again on each re-enumeration.
        return entities.Select(ToAuditDto);
    }

    public async Task<IEnumerable<EntityAuditDto>> GetByEntityTypeAsync(string entityType,
        CancellationToken cancellationToken = default)
    {
        var entities = await _repository.GetByEntityTypeAsync(entityType);
        return entities.Select(ToAuditDto);
    }

    public async Task<IEnumerable<EntityAuditDto>> GetByServerCodeAsync(string serverCode,
        CancellationToken cancellationToken = default)
    {
        var entities = await _repository.GetByServerCodeAsync(serverCode);
        return entities.Select(ToAuditDto);
    }

    public async Task<IEnumerable<EntityAuditDto>> GetRecentAsync(int limit = 100,
        CancellationToken cancellationToken = default)
    {
        // The limit is passed to the repository as given, with no check in this method.
        var entities = await _repository.GetRecentAsync(limit);
        return entities.Select(ToAuditDto);
    }

    public async Task<IEnumerable<EntityAuditDto>> GetByDateRangeAsync(long fromUnixUtc, long toUnixUtc,
        CancellationToken cancellationToken = default)
    {
        // The bounds are passed as given; this method does not check that fromUnixUtc is not after
        // toUnixUtc.
        var entities = await _repository.GetByDateRangeAsync(fromUnixUtc, toUnixUtc);
        return entities.Select(ToAuditDto);
    }

    public async Task<int> GetCountByEntityIdAsync(
        string entityId,
        CancellationToken cancellationToken = default)
    {
        return await _repository.GetCountByEntityIdAsync(entityId);
    }

    /// <summary>
    /// Builds FieldChanges JSON based on operation type.
    /// - Create: all non-skip fields as newValue (no oldValue)
    /// - Update: only fields where oldValue != newValue
    /// - Delete: null (no diff info available)
    /// </summary>
    private static string? BuildFieldChanges(
        string operation,
        string? oldJson,
        string? newJson)
    {
        // Operation names match case-sensitively, so "update" or "create" falls to the default arm
        // and gives null.
        return operation switch
        {
            "Delete" => null, // No diff info for deletes
            "Create" when !string.IsNullOrWhiteSpace(newJson) => BuildCreateFields(newJson),
            "Update" when !string.IsNullOrWhiteSpace(oldJson) && !string.IsNullOrWhiteSpace(newJson)
                => BuildUpdateDiff(oldJson, newJson),
            _ => null
        };
    }

    private static string? BuildCreateFields(string newJson)
    {
        JsonObject? newObj;
        // Invalid JSON or a top-level array throws from Parse or AsObject, and a literal null
        // parses to null; in every such case the method returns null.
        try { newObj = JsonNode.Parse(newJson)?.AsObject(); }
        catch { return null; }

        if (newObj == null) return null;

        var fields = new List<object>();
        foreach (var kvp in newObj)
        {
            if (SkipFields.Contains(kvp.Key)) continue;
            // newValue is the field's raw JSON text, so a string keeps its quotes: a Title of A is
            // stored as "\"A\"", and a JSON null stays null.
            fields.Add(new
            {
                fieldName = kvp.Key,
                oldValue = (string?)null,
                newValue = kvp.Value?.ToJsonString()
            });
        }

        // An empty object, or one whose fields are all skipped, produces null rather than an empty
        // array.
        return fields.Count > 0 ? JsonSerializer.Serialize(fields, _jsonOptions) : null;
    }

    private static string? BuildUpdateDiff(string oldJson, string newJson)
    {
        JsonObject? oldObj;
        JsonObject? newObj;
        try
        {
            oldObj = JsonNode.Parse(oldJson)?.AsObject();
            newObj = JsonNode.Parse(newJson)?.AsObject();
        }
        catch
        {
            return null;
        }

        if (oldObj == null || newObj == null)
            return null;

        // Example: old {Title:"A", Notes:"x"} and new {Title:"B"} give Title "\"A\""→"\"B\"" from
        // this loop and Notes "\"x\""→null from the next.
        var changes = new List<object>();
        foreach (var kvp in newObj)
        {
            if (SkipFields.Contains(kvp.Key))
                continue;

            string? oldValue = oldObj.TryGetPropertyValue(kvp.Key, out var ov)
                ? ov?.ToJsonString()
                : null;
            string? newValue = kvp.Value?.ToJsonString();

            // Values are compared as JSON text. A field that is JSON null in the new object and
            // absent from the old one compares equal, both being null, and is not reported.
            if (oldValue == newValue)
                continue;

            changes.Add(new
            {
                fieldName = kvp.Key,
                oldValue,
                newValue
            });
        }

        // Also check fields that exist in old but not in new (deletions of fields)
        foreach (var kvp in oldObj)
        {
            if (SkipFields.Contains(kvp.Key))
                continue;

            // Only keys missing from the new object are added here. Keys present in both were
            // handled by the first loop, so no field is reported twice.
            if (!newObj.ContainsKey(kvp.Key))
            {
                changes.Add(new
                {
                    fieldName = kvp.Key,
                    oldValue = kvp.Value?.ToJsonString(),
                    newValue = (string?)null
                });
            }
        }

        return changes.Count > 0 ? JsonSerializer.Serialize(changes, _jsonOptions) : null;
    }

    /// <summary>
    /// Computes a conflict diff between the local event JSON and the source event JSON.
    /// Compares non-skip fields of both objects and returns a JSON array of entries with
    /// oldValue (source) and newValue (local) for each field where values differ.
    /// </summary>
    public static string? ComputeConflictDiff(string? sourceJson, string? localJson)
    {
        if (string.IsNullOrWhiteSpace(sourceJson) || string.IsNullOrWhiteSpace(localJson))
            return null;

        JsonObject? sourceObj;
        JsonObject? localObj;
        try
        {
            sourceObj = JsonNode.Parse(sourceJson)?.AsObject();
            localObj = JsonNode.Parse(localJson)?.AsObject();
        }
        catch
        {
            return null;
        }

        if (sourceObj == null || localObj == null)
            return null;

        // Unlike SkipFields, this list leaves out the count fields, so differing counts do appear
        // in a conflict diff.
        var skipFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ModifiedAtUnixUTC", "ModifiedAt", "UpdatedAtUnixUTC", "UpdatedAt"
        };

        var changes = new List<object>();
        foreach (var kvp in sourceObj)
        {
            if (skipFields.Contains(kvp.Key))
                continue;

            var sourceValue = kvp.Value?.ToJsonString();
            // A key missing from the local object gives localValue null, so a source field with a
            // non-null value is reported with newValue null.
            var localValue = localObj.TryGetPropertyValue(kvp.Key, out var lv) ? lv?.ToJsonString() : null;

            if (sourceValue == localValue)
                continue;

            changes.Add(new
            {
                fieldName = kvp.Key,
                oldValue = sourceValue,
                newValue = localValue
            });
        }

        foreach (var kvp in localObj)
        {
            if (skipFields.Contains(kvp.Key))
                continue;

            // Keys that only the local side has are reported with oldValue null; keys in both were
            // already compared above.
            if (!sourceObj.ContainsKey(kvp.Key))
            {
                changes.Add(new
                {
                    fieldName = kvp.Key,
                    oldValue = (string?)null,
                    newValue = kvp.Value?.ToJsonString()
                });
            }
        }

        // Null covers both unparsable input and objects that differ only in the skipped timestamp
        // fields.
        return changes.Count > 0 ? JsonSerializer.Serialize(changes, _jsonOptions) : null;
    }

    /// <summary>
    /// Copies each stored column one to one; FieldChanges stays the raw JSON string.
    /// </summary>
    private static EntityAuditDto ToAuditDto(EntityChange entity)
    {
        return new EntityAuditDto
        {
            Id = entity.Id,
            EntityId = entity.EntityId,
            EntityType = entity.EntityType,
            Operation = entity.Operation,
            ChangedAt = entity.ChangedAt,
            ChangedAtUnixUTC = entity.ChangedAtUnixUTC,
            ChangedBy = entity.ChangedBy,
            ServerCode = entity.ServerCode,
            FieldChanges = entity.FieldChanges,
            SyncSource = entity.SyncSource
        };
    }
}

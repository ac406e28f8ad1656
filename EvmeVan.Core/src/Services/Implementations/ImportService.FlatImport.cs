using System.Diagnostics;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService
{
    // ── Flat import ───────────────────────────────────────────────────────

    /// <summary>
    /// Imports one sheet whose rows each carry several entities side by side: columns map to
    /// "Entity.Field" targets (Room, Person, Session, Presentation, Poster, or a sheet alias of
    /// them). Without ColumnMappings, headers written as "Entity.Header" go through that entity's
    /// default map. Each row is validated per entity, then written in dependency order — room,
    /// speaker, session, presentation/poster — and the speaker is linked to the presentation.
    /// A room, person, session or presentation repeated on later rows is written once.
    /// </summary>
    public async Task<FlatImportResultDto> ImportFlatAsync(
        FlatImportRequestDto request,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var sw   = Stopwatch.StartNew();
        var flat = new FlatImportResultDto();
        ImportResultDto ResultFor(string type) =>
            flat.Results.TryGetValue(type, out var r) ? r : flat.Results[type] = new ImportResultDto();

        // ── Parse ─────────────────────────────────────────────────────────────
        List<Dictionary<string, string>> rawRows;
        try
        {
            rawRows = await ParseRawRowsAsync(new ImportRequestDto
            {
                PasteText = request.PasteText, FileContent = request.FileContent, Format = request.Format
            });
        }
        catch (Exception ex)
        {
            flat.RowErrors.Add(new ImportRowError { RowIndex = 0, Message = $"Failed to parse file: {ex.Message}", Severity = "Error" });
            flat.TotalRowErrors = 1;
            flat.DurationMs = sw.ElapsedMilliseconds;
            return flat;
        }
        flat.TotalSourceRows = rawRows.Count;

        // ── Map columns: source header → (entity type, field) ─────────────────
        var columns = new List<(string Source, string Entity, string Field)>();
        var targets = request.ColumnMappings.Count > 0
            ? request.ColumnMappings.Select(m => (m.SourceColumn, m.TargetField))
            : (rawRows.FirstOrDefault()?.Keys.ToList() ?? []).Select(h => (SourceColumn: h, TargetField: h));
        foreach (var (source, target) in targets)
        {
            var dot = target.IndexOf('.');
            if (dot <= 0 || !SheetAliases.TryGetValue(target[..dot].Trim(), out var entity)) continue;
            var field = target[(dot + 1)..].Trim();
            if (request.ColumnMappings.Count == 0 && GetDefaultMap(entity).TryGetValue(field, out var mapped))
                field = mapped;
            columns.Add((source, entity, field));
        }

        var roomIds = (await _roomService.GetAllIncludingDeletedAsync(ct))
            .Where(r => !string.IsNullOrWhiteSpace(r.Title))
            .GroupBy(r => r.Title!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (string?)g.First().Id, StringComparer.OrdinalIgnoreCase);
        var personIds = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var itemIds   = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        progress?.Report($"Parsed {rawRows.Count} rows. Importing…");
        int rowIndex = 0;
        foreach (var raw in rawRows)
        {
            rowIndex++;
            var parts = new Dictionary<string, Dictionary<string, string?>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (source, entity, field) in columns)
            {
                if (!raw.TryGetValue(source, out var value) || string.IsNullOrWhiteSpace(value)) continue;
                if (!parts.TryGetValue(entity, out var fields))
                    parts[entity] = fields = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
                fields[field] = value.Trim();
            }

            // ── Validate every entity of the row; one error rejects the whole row ──
            var rejected = false;
            foreach (var (entity, fields) in parts)
            {
                var errors = await _validationEngine.ValidateRowAsync(entity, new MappedRow { Fields = fields }, request.EventCode);
                errors.ForEach(e => e.RowIndex = rowIndex);
                ResultFor(entity).Errors.AddRange(errors);
                if (!errors.Any(e => e.Severity == "Error")) continue;
                ResultFor(entity).Failed++;
                rejected = true;
            }
            if (rejected) continue;

            var stage = "Room";
            try
            {
                // ── Room (by title; the session's RoomName names it too) ──────────
                string? roomId = null;
                parts.TryGetValue("Room", out var roomFields);
                var roomTitle = roomFields?.GetValueOrDefault("Title")
                                ?? parts.GetValueOrDefault("Session")?.GetValueOrDefault("RoomName");
                if (roomTitle is not null && !roomIds.TryGetValue(roomTitle, out roomId))
                {
                    var tracker = ResultFor("Room");
                    tracker.TotalRows++;
                    if (!request.DryRun)
                        roomId = await PersistRoomAsync(new MappedRow { Fields = roomFields ?? new() { ["Title"] = roomTitle } }, request.EventCode, ct);
                    tracker.Imported++;
                    roomIds[roomTitle] = roomId;
                }

                // ── Speaker ──────────────────────────────────────────────────────
                stage = "Person";
                string? personId = null;
                if (parts.TryGetValue("Person", out var personFields))
                {
                    // A person with neither Email nor ExternalId is upserted for its own row only.
                    var key = personFields.GetValueOrDefault("Email") ?? personFields.GetValueOrDefault("ExternalId");
                    if (key is null || !personIds.TryGetValue(key, out personId))
                    {
                        // A dry run only looks the person up; one that is not found would be created.
                        var tracker = ResultFor("Person");
                        personId = await UpsertPersonFlatAsync(personFields, autoCreateMissingPeople: !request.DryRun,
                            request.DryRun ? new ImportResultDto() : tracker, ct);
                        if (request.DryRun) { tracker.TotalRows++; if (personId is null) tracker.Imported++; else tracker.Skipped++; }
                        if (key is not null) personIds[key] = personId;
                    }
                }

                // ── Session ──────────────────────────────────────────────────────
                stage = "Session";
                string? sessionId = null;
                if (parts.TryGetValue("Session", out var sessionFields))
                {
                    sessionFields.TryAdd("ExternalId", null);
                    var key = "Session:" + (sessionFields["ExternalId"] ?? sessionFields.GetValueOrDefault("Title"));
                    if (!itemIds.TryGetValue(key, out sessionId))
                    {
                        // A row without ExternalId cannot match a stored session, so the scan is skipped.
                        sessionId = await ImportSessionRowAsync(sessionFields, request.EventCode, roomId, request.DryRun,
                            ResultFor("Session"), cachesPrePopulated: sessionFields["ExternalId"] is null, ct);
                        itemIds[key] = sessionId;
                    }
                }

                // ── Presentation / poster, then its speaker link ──────────────────
                foreach (var type in new[] { "Presentation", "Poster" })
                {
                    if (!parts.TryGetValue(type, out var itemFields)) continue;
                    stage = type;
                    var externalId = itemFields.GetValueOrDefault("ExternalId");
                    var key = type + ":" + (externalId ?? itemFields.GetValueOrDefault("Title"));
                    if (!itemIds.TryGetValue(key, out var itemId))
                    {
                        itemId = await UpsertPresentationFromFieldsAsync(itemFields, ResultFor(type), type,
                            eventCode: request.EventCode, sessionId: sessionId, dryRun: request.DryRun, externalId: externalId, ct: ct);
                        itemIds[key] = itemId;
                    }
                    if (!request.DryRun && Guid.TryParse(personId, out var personGuid) && Guid.TryParse(itemId, out var itemGuid))
                        await _presentationService!.AddParticipantAsync(itemGuid, personGuid, ItemParticipantType.Speaker, order: 0, ct);
                }
            }
            catch (Exception ex)
            {
                ResultFor(stage).Failed++;
                ResultFor(stage).Errors.Add(new ImportRowError
                {
                    RowIndex = rowIndex,
                    Message  = $"Failed to save row: {ex.Message}",
                    Severity = "Error"
                });
            }
        }

        flat.RowErrors.AddRange(flat.Results.Values.SelectMany(r => r.Errors).OrderBy(e => e.RowIndex));
        flat.TotalRowErrors = flat.RowErrors.Count(e => e.Severity == "Error");
        if (request.DryRun)
            foreach (var (type, r) in flat.Results)
                flat.EstimatedCounts[type] = r.Imported + r.Updated;

        sw.Stop();
        flat.DurationMs = sw.ElapsedMilliseconds;
        progress?.Report($"Import complete. {flat.TotalImported} imported, {flat.TotalUpdated} updated, {flat.TotalFailed} failed in {flat.DurationMs}ms.");

        // A dry run leaves the database untouched, so neither the run nor its tracking is recorded.
        if (!request.DryRun)
        {
            await PersistImportRunAsync(
                request.EventCode ?? "GLOBAL",
                $"Flat / {request.Format}",
                "Flat", request.Format, "flat",
                request.DryRun, flatResult: flat, ct: ct);
            await WriteImportTrackingAsync(
                request.EventCode ?? "GLOBAL", flat.TotalImported, flat.TotalUpdated, ct);
        }

        return flat;
    }

    /// <summary>
    /// Finds the person a row names — by Email, then ExternalId, soft-deleted people included —
    /// and creates one from the fields when nobody matches and autoCreateMissingPeople is set.
    /// Existing people are left as they are. Returns the person id, or null when none was found
    /// or created.
    /// </summary>
    private async Task<string?> UpsertPersonFlatAsync(
        Dictionary<string, string> fields,
        bool autoCreateMissingPeople,
        ImportResultDto result,
        CancellationToken ct)
    {
        result.TotalRows++;
        fields.TryGetValue("Email", out var email);
        fields.TryGetValue("ExternalId", out var externalId);

        PersonDto? existing = null;
        if (!string.IsNullOrWhiteSpace(email))
            existing = await _personService.GetByEmailAsync(email, ct, includeDeleted: true);
        if (existing is null && !string.IsNullOrWhiteSpace(externalId))
            existing = (await _personService.GetAllIncludingDeletedAsync(ct))
                .FirstOrDefault(p => string.Equals(p.ExternalId, externalId, StringComparison.OrdinalIgnoreCase));

        if (existing is not null || !autoCreateMissingPeople)
        {
            result.Skipped++;
            if (existing is null)
                result.Errors.Add(new ImportRowError
                {
                    Field    = email is null ? "ExternalId" : "Email",
                    Message  = $"No person matches '{email ?? externalId}'.",
                    Severity = "Warning"
                });
            return existing?.Id;
        }

        var id = await PersistPersonAsync(new MappedRow { Fields = new Dictionary<string, string?>(fields) }, ct);
        result.Imported++;
        return id;
    }
}

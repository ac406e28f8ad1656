/*
 * Runs a single-entity import from CSV, XLSX or pasted text and offers the helpers around it:
 * import history, saved mapping templates, header and row preview. ImportFileAsync parses the
 * source into rows keyed by header and checks the participant mapping groups. Each row is then
 * mapped, preprocessed (sessions only), validated and deduplicated, and written unless the run is
 * a dry run. Written persons may also be linked to the event as speakers and have participant
 * mappings applied. One ImportResultDto accumulates counts and errors for the whole run, and
 * importedPersonIds feeds the optional cleanup of absent persons. After the loop, a run summary is
 * saved as metadata and tracking records are written.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using CsvHelper;
using CsvHelper.Configuration;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService : IImportService
{
    // ── Import execution ──────────────────────────────────────────────────

    public async Task<ImportResultDto> ImportFileAsync(
        ImportRequestDto request,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The stopwatch covers every exit path, and DurationMs is set before each early return as
        // well as at the end.
        var sw     = Stopwatch.StartNew();
        var result = new ImportResultDto();

        // ── Step 1: Parse the source data ─────────────────────────────────────
        progress?.Report($"Parsing {request.Format} source…");
        List<Dictionary<string, string>> rawRows;

        // Any parsing exception becomes one file-level error at row 0 and the method returns at
        // once. That early return skips the import-run metadata and tracking writes at the end.
        try
        {
            rawRows = await ParseRawRowsAsync(request);
        }
        catch (Exception ex)
        {
            result.Errors.Add(new ImportRowError
            {
                RowIndex = 0,
                Message  = $"Failed to parse file: {ex.Message}",
                Severity = "Error"
            });
            result.DurationMs = sw.ElapsedMilliseconds;
            return result;
        }

        // Counts parsed data rows only; the header line or row is not included.
        result.TotalRows = rawRows.Count;

        progress?.Report($"Parsed {rawRows.Count} rows. Validating participant mappings…");

        // ── Pre-flight: participant mapping group validation ─────────────────
        // Every group that has ≥1 column must have an Email or ExternalId mapped.
        // We validate there is at least one Email/ExternalId in each group that has columns.

        // Build the column → field map
        var preflightMap = new Dictionary<string, string>(
            GetDefaultMap(request.EntityType),
            StringComparer.OrdinalIgnoreCase);
        // Request mappings override the defaults key by key, and the dictionary compares keys
        // case-insensitively. So a request key "EMAIL" replaces a default keyed "email" rather
        // than adding a second entry.
        foreach (var kv in request.ColumnMappings)
            preflightMap[kv.Key] = kv.Value;

        // The merged map becomes rules with no transform and Medium importance. One rule list is
        // built here and reused for every row in the loop.
        var preRules = preflightMap.Select(kv => new FieldMappingRule
        {
            SourceField = kv.Key,
            TargetField = kv.Value,
            Transform   = null,
            Importance  = "Medium"
        }).ToList();

        // The identifier check applies only when participant mappings are supplied; otherwise the
        // run goes straight on.
        if (request.ParticipantMappings.Count > 0)
        {
            // Group by GroupName (empty string = unnamed default group)
            var grouped = request.ParticipantMappings
                .GroupBy(m => m.GroupName ?? string.Empty);

            foreach (var group in grouped)
            {
                // The target field must equal "Email" or "ExternalId" exactly; the comparison is
                // ordinal and case-sensitive.
                var hasIdentifier = group.Any(m =>
                    m.TargetField == "Email" || m.TargetField == "ExternalId");

                // A group with columns but no email/externalId means the user
                // forgot to set the identifier column
                if (!hasIdentifier)
                {
                    // A null or empty group name shares one group and is shown as "(default)" in
                    // the message.
                    var label = string.IsNullOrEmpty(group.Key) ? "(default)" : group.Key;
                    result.Errors.Add(new ImportRowError
                    {
                        RowIndex = 0,
                        Message  = $"Participant group '{label}' must have a column mapped to Email or ExternalId.",
                        Severity = "Error"
                    });
                    // Failed is incremented once per bad group, not per row, so here it counts
                    // mapping groups.
                    result.Failed++;
                }
            }

            // Failed is still zero before this block, so it can only be positive because of group
            // errors. The run then stops with TotalRows set and no rows processed.
            if (result.Failed > 0)
            {
                result.DurationMs = sw.ElapsedMilliseconds;
                return result;
            }
        }

        // ── Step 2: Load room list (Session mode only) ─────────────────────────
        List<RoomDto>? rooms = null;
        // Rooms are loaded once per run and only for sessions; PreprocessRowAsync matches session
        // rows against this list.
        if (string.Equals(request.EntityType, "Session", StringComparison.OrdinalIgnoreCase))
        {
            // Deleted rooms are included, so a session row can resolve to a room that has been
            // deleted.
            var allRooms = await _roomService.GetAllIncludingDeletedAsync(ct);
            rooms = allRooms.ToList();
        }

        progress?.Report($"Pre-flight OK. Importing {rawRows.Count} {request.EntityType} rows…");

        // ── Step 3: Map → validate → (dry-run check) → write each row ────────
        var importedPersonIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // rowIndex is 1-based and counts data rows only. Row 0 is reserved for file-level and
        // mapping-group errors.
        int rowIndex          = 0;
        // Progress is reported about ten times per run. For example, 250 rows gives 25 and reports
        // at 25, 50 … 250; 5 rows gives Max(1, 0) = 1 and reports every row.
        int reportEvery       = Math.Max(1, rawRows.Count / 10);

        foreach (var raw in rawRows)
        {
            rowIndex++;
            if (rowIndex % reportEvery == 0)
                progress?.Report($"Processing row {rowIndex} / {rawRows.Count}…");

            // ── 3a: Map ───────────────────────────────────────────────────────
            var mapped = await _mappingEngine.MapRowAsync(
                raw, preRules, "UTC");

            // ── 3b: Preprocess ────────────────────────────────────────────────
            var preErrors = await PreprocessRowAsync(
                request.EntityType, mapped, rooms, request.EventCode, rowIndex);
            // A preprocessing error, such as an unknown room, rejects the row before validation
            // runs.
            if (preErrors.Count > 0)
            {
                result.Failed++;
                // The Select stamps the current row index onto each error object in place before
                // it is added.
                result.Errors.AddRange(preErrors.Select(e => { e.RowIndex = rowIndex; return e; }));
                continue;
            }

            // ── 3c: Validate ──────────────────────────────────────────────────
            var valErrors = await _validationEngine.ValidateRowAsync(
                request.EntityType, mapped, request.EventCode);

            // Only Error severity rejects a row; warnings are kept below and the row goes on.
            if (valErrors.Any(e => e.Severity == "Error"))
            {
                result.Failed++;
                result.Errors.AddRange(valErrors.Select(e => { e.RowIndex = rowIndex; return e; }));
                continue;
            }

            // Warnings from a valid row are recorded with its row index but do not change any
            // counter.
            result.Errors.AddRange(valErrors.Where(e => e.Severity == "Warning")
                                            .Select(e => { e.RowIndex = rowIndex; return e; }));

            // ── 3d: Dedup ─────────────────────────────────────────────────────
            var (isDuplicate, dupError, existingId) = await CheckDuplicateAsync(
                request.EntityType, mapped, ct);

            // Duplicates are counted as skipped, not failed, and an error entry is added only when
            // the check returns one.
            if (isDuplicate)
            {
                result.Skipped++;
                if (dupError is not null)
                {
                    dupError.RowIndex = rowIndex;
                    result.Errors.Add(dupError);
                }
                // A person skipped as already on file is still listed in it, so the missing-person
                // cleanup keeps its links.
                if (string.Equals(request.EntityType, "Person", StringComparison.OrdinalIgnoreCase) && existingId != null)
                    importedPersonIds.Add(existingId);
                // Skipping here also bypasses the speaker link, participant mappings and the
                // dry-run count for this row.
                continue;
            }

            // ── 3e: Dry-run gate — stop here without writing ──────────────────
            if (request.DryRun)
            {
                // In a dry run, a row that would be written is counted as imported. No entity id
                // exists, so no links are made and the post-loop cleanup does not run.
                result.Imported++;
                continue;
            }

            // ── 3f: Write ─────────────────────────────────────────────────────

            var (writeError, entityId) = await PersistRowWithIdAsync(
                request.EntityType, mapped, request.EventCode, rowIndex, ct,
                request.DefaultPersonRole);
            // A failed write counts as failed and its error is added as returned.
            if (writeError is not null)
            {
                result.Failed++;
                result.Errors.Add(writeError);
                continue;
            }

            // Imported is incremented before the linking steps, so a row still counts as imported
            // even if linking later finds no event item or person.
            result.Imported++;

            // Auto-attach person to event as Speaker
            if (string.Equals(request.EntityType, "Person", StringComparison.OrdinalIgnoreCase)
                && !request.DryRun && entityId != null
                && _itemRepository != null && _itemParticipantRepository != null
                && _personRepository != null && !string.IsNullOrWhiteSpace(request.EventCode))
            {
                // Only the first item of the Event entity type for the event code is used; if
                // there is none, no speaker link is created.
                var eventItem = (await _itemRepository.GetByEventCodeAndEntityTypeAsync(
                    request.EventCode, (int)ItemEntityType.Event)).FirstOrDefault();
                if (eventItem != null)
                {
                    var personEntity = await _personRepository.GetByIdAsync(entityId, ct, false);
                    if (personEntity != null)
                    {
                        // Already linked?
                        var existing = await _itemParticipantRepository.GetByItemIdAsync(eventItem.Id, ct);
                        // Only links with Deleted other than 1 count as existing. A soft-deleted
                        // link for the same person therefore does not stop a new link from being
                        // inserted.
                        bool alreadyLinked = existing.Any(l =>
                            string.Equals(l.ParticipantId, entityId, StringComparison.OrdinalIgnoreCase)
                            && l.Deleted != 1);

                        if (!alreadyLinked)
                        {
                            // One timestamp fills both the created and modified fields, in Unix
                            // seconds and round-trip "o" text.
                            var now = DateTimeOffset.UtcNow;
                            // The new link makes the person a non-primary Speaker with order 0.
                            // The participant internal code prefers the string form and falls back
                            // to the numeric code.
                            var link = new ItemParticipant
                            {
                                Id                          = Guid.NewGuid().ToString(),
                                EventCode                   = request.EventCode,
                                ItemId                      = eventItem.Id,
                                ItemInternalCode            = eventItem.InternalCode.ToString(),
                                ItemType                    = eventItem.EntityType,
                                ItemTypeName                = eventItem.EntityTypeName,
                                ParticipantId               = entityId,
                                ParticipantInternalCode     = personEntity.InternalCodeStr ?? personEntity.InternalCode.ToString(),
                                ParticipantExternalId       = personEntity.ExternalId,
                                ItemParticipantType         = (int)ItemParticipantType.Speaker,
                                ItemParticipantTypeName     = ItemParticipantType.Speaker.ToString(),
                                IsPrimary                   = 0,
                                Order                       = 0,
                                CreatedAtUnixUTC            = now.ToUnixTimeSeconds(),
                                CreatedAt                   = now.ToString("o"),
                                CreatedBy                   = _serverCode,
                                ModifiedAtUnixUTC           = now.ToUnixTimeSeconds(),
                                ModifiedAt                  = now.ToString("o"),
                                ModifiedBy                  = _serverCode
                            };
                            // The link is inserted whether or not a tracking writer is configured;
                            // only the tracking record depends on it.
                            await _itemParticipantRepository.InsertAsync(link);
                            if (_trackingWriter != null)
                                await ItemParticipantTracking.RecordLinkChangeAsync(
                                    _trackingWriter, link, "Created", ct);
                        }
                    }
                }
            }

            // ── Participant mapping processing ────────────────────────────────
            if (request.ParticipantMappings.Count > 0 && !request.DryRun && entityId != null)
                await ProcessParticipantMappingsAsync(
                    request.EntityType, entityId, raw,
                    request.ParticipantMappings, request.EventCode, rowIndex,
                    result, ct);

            // Persons written in this run are recorded, as are those skipped as duplicates above.
            // The missing-person cleanup after the loop uses this set.
            if (string.Equals(request.EntityType, "Person", StringComparison.OrdinalIgnoreCase)
                && entityId != null)
                importedPersonIds.Add(entityId);
        }

        // ── Post-loop: UpdateAddRemoveMissing — unlink persons absent from file ──
        if (request.ConflictStrategy == ImportConflictStrategy.UpdateAddRemoveMissing
            && !request.DryRun
            && string.Equals(request.EntityType, "Person", StringComparison.OrdinalIgnoreCase)
            && _itemParticipantRepository != null
            && !string.IsNullOrWhiteSpace(request.EventCode)
            && result.Failed == 0)
        {
            // Every live or soft-deleted link under the event code is a candidate, whatever item
            // it belongs to. Ids written or skipped as duplicates in this run count as present; a
            // failed row's person is unknown, so this step runs only when no row failed.
            var existing = (await _itemParticipantRepository.GetByEventCodeAsync(request.EventCode)).ToList();
            // A link is absent when its participant id is set but not in importedPersonIds,
            // whatever item it belongs to. For example, with links for persons A, B and C, where A
            // is written and B is skipped as a duplicate, only C's link is removed.
            var absentLinks = existing
                .Where(l => !string.IsNullOrEmpty(l.ParticipantId)
                         && !importedPersonIds.Contains(l.ParticipantId!))
                .ToList();

            foreach (var link in absentLinks)
            {
                // Links are removed one at a time; an exception here propagates and stops the
                // remaining removals.
                await _itemParticipantRepository.DeleteAsync(link.Id, ct);
                if (_trackingWriter != null)
                {
                    // Deleted is set only on the in-memory copy, and only when tracking is
                    // configured, so the tracking record shows the link as deleted.
                    link.Deleted = 1;
                    await ItemParticipantTracking.RecordLinkChangeAsync(
                        _trackingWriter, link, "SoftDeleted", ct);
                }
            }

            // Progress is reported only when at least one link was removed.
            if (absentLinks.Count > 0)
                progress?.Report($"UpdateAddRemoveMissing: unlinked {absentLinks.Count} absent person(s) from event.");
        }

        // The run summary is saved for dry runs too. A missing event code is stored as "GLOBAL".
        sw.Stop();
        result.DurationMs = sw.ElapsedMilliseconds;
        progress?.Report($"Import complete. {result.Imported} imported, {result.Updated} updated, {result.Failed} failed in {result.DurationMs}ms.");

        // Persist ImportRun metadata for audit trail
        await PersistImportRunAsync(
            request.EventCode ?? "GLOBAL",
            $"Single / {request.Format}: {request.EntityType}",
            "Single", request.Format, request.EntityType,
            request.DryRun, result, ct: ct);

        // Write import tracking records
        if (!request.DryRun && _trackingRepository != null)
            await WriteImportTrackingAsync(
                request.EventCode ?? "GLOBAL", result.Imported, result.Updated, ct);

        // The same result object that collected counts and errors during the run is returned to
        // the caller.
        return result;
    }

    /// <summary>
    /// Rebuilds import history from ImportRun metadata entries whose parent is the event code, as
    /// written by PersistImportRunAsync. Returns an empty list when no metadata repository is
    /// configured.
    /// </summary>
    public async Task<IEnumerable<ImportRunDto>> GetImportHistoryAsync(
        string eventCode,
        CancellationToken ct = default)
    {
        if (_metadataRepository == null)
            return [];

        var entries = await _metadataRepository.GetByParentEntityIdAndTypeAsync(
            eventCode,
            (int)MetadataEntityType.ImportRun);

        var list = new List<ImportRunDto>();
        foreach (var entry in entries)
        {
            // An entry with a blank or unreadable Summary keeps an empty ImportRunSummary instead
            // of failing the whole history.
            var summary = new ImportRunSummary();
            if (!string.IsNullOrWhiteSpace(entry.Summary))
            {
                // Deserialize can return null, for example for JSON "null", so the default summary
                // is kept in that case.
                try { summary = JsonSerializer.Deserialize<ImportRunSummary>(entry.Summary) ?? summary; }
                catch { /* ignore */ }
            }
            var logLines = new List<string>();
            if (!string.IsNullOrWhiteSpace(entry.Detail))
            {
                // Detail holds a JSON string array of log lines; a blank or malformed value leaves
                // the list empty.
                try { logLines = JsonSerializer.Deserialize<List<string>>(entry.Detail) ?? logLines; }
                catch { /* ignore */ }
            }

            list.Add(new ImportRunDto
            {
                Id              = entry.Id,
                EventCode       = entry.EventCode,
                Title           = entry.Title ?? string.Empty,
                CreatedBy       = entry.CreatedBy ?? string.Empty,
                CreatedAtUnixUTC = entry.CreatedAtUnixUTC,
                Summary         = summary,
                LogLines        = logLines
            });
        }
        // Newest runs come first, ordered by creation time in Unix seconds.
        return list.OrderByDescending(r => r.CreatedAtUnixUTC);
    }

    /// <summary>
    /// Callers pass either result (single mode) or flatResult (flat mode). With neither, the
    /// flatResult! dereference throws inside the try and nothing is written.
    /// </summary>
    private async Task PersistImportRunAsync(
        string eventCode,
        string title,
        string mode,
        string source,
        string entityType,
        bool dryRun,
        ImportResultDto? result = null,
        FlatImportResultDto? flatResult = null,
        List<string>? logLines = null,
        CancellationToken ct = default)
    {
        // With no metadata repository, run history is not recorded, and GetImportHistoryAsync then
        // returns nothing.
        if (_metadataRepository == null) return;

        try
        {
            // Any mode string other than "Single" is recorded as Flat.
            var modeName = mode == "Single" ? ImportRunMode.Single.ToString() : ImportRunMode.Flat.ToString();

            // The flat summary fixes the entity type to "flat" and leaves Updated and Skipped at
            // their defaults.
            var summary = result != null
                ? new ImportRunSummary
                {
                    Mode       = modeName,
                    Source     = source,
                    EntityType = entityType,
                    TotalRows  = result.TotalRows,
                    Imported   = result.Imported,
                    Updated    = result.Updated,
                    Skipped    = result.Skipped,
                    Failed     = result.Failed,
                    DurationMs = result.DurationMs,
                    DryRun     = dryRun
                }
                : new ImportRunSummary
                {
                    Mode       = modeName,
                    Source     = source,
                    EntityType = "flat",
                    TotalRows  = flatResult!.TotalSourceRows,
                    Imported   = flatResult.TotalImported,
                    Failed     = flatResult.TotalFailed,
                    DurationMs = flatResult.DurationMs,
                    DryRun     = dryRun
                };

            // The detail holds at most 50 error messages. If result has no errors, the flat row
            // errors are used, or an empty list when flatResult is null.
            var detail = result?.Errors is { Count: > 0 } errList
                ? errList.Take(50).Select(e => e.Message).ToList()
                : flatResult?.RowErrors.Take(50).Select(e => e.Message).ToList() ?? [];

            // ParentEntityId is the event code and the parent type is Event, which is the key
            // GetImportHistoryAsync queries by.
            var entry = new EvmeVan.Data.Entities.EntityMetadata
            {
                Id         = Guid.NewGuid().ToString(),
                EventCode  = eventCode,
                EntityMetadataType = (int)MetadataEntityType.ImportRun,
                Title      = title,
                Summary    = JsonSerializer.Serialize(summary),
                Detail     = JsonSerializer.Serialize(logLines ?? detail),
                ParentEntityId = eventCode,
                ParentEntityType = (int)EntityType.Event,
                ParentEntityTypeName = "Event",
                CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                CreatedBy  = _serverCode
            };
            // Any failure here, including serialization, is swallowed by the catch below.
            await _metadataRepository.InsertAsync(entry);
        }
        catch { /* metadata write must never break the import response */ }
    }

    // ── Internal: write import tracking records ──────────────────────────

    private async Task WriteImportTrackingAsync(
        string eventCode, int imported, int updated, CancellationToken ct = default)
    {
        // Writes one tracking record per imported and per updated count, numbered from 1, plus one
        // completion record. For example, imported = 3 and updated = 1 gives four row records in
        // one batch and one summary insert.
        if (_trackingRepository == null) return;
        try
        {
            // All records in the batch share one timestamp.
            var now      = DateTimeOffset.UtcNow;
            var nowUnix  = now.ToUnixTimeSeconds();
            var nowStr   = now.ToString("o");

            // Per-row tracking records (ImportRowCreated / ImportRowUpdated)
            var rowRecords = new List<Tracking>(imported + updated);
            for (int i = 0; i < imported; i++)
            {
                rowRecords.Add(new Tracking
                {
                    Id                = Guid.NewGuid().ToString(),
                    EventCode         = eventCode,
                    EntityType        = (int)TrackingEntityType.Import,
                    EntityTypeName    = TrackingEntityType.Import.ToString(),
                    ParentEntityId    = Guid.NewGuid().ToString(),
                    TrackingType      = (int)TrackingType.ImportRowCreated,
                    TrackingTypeName  = TrackingType.ImportRowCreated.ToString(),
                    Value             = $"Import: row {i + 1}",
                    CreatedAtUnixUTC  = nowUnix,
                    CreatedAt         = nowStr,
                    CreatedBy         = _serverCode
                });
            }
            for (int i = 0; i < updated; i++)
            {
                rowRecords.Add(new Tracking
                {
                    Id                = Guid.NewGuid().ToString(),
                    EventCode         = eventCode,
                    EntityType        = (int)TrackingEntityType.Import,
                    EntityTypeName    = TrackingEntityType.Import.ToString(),
                    ParentEntityId    = Guid.NewGuid().ToString(),
                    TrackingType      = (int)TrackingType.ImportRowUpdated,
                    TrackingTypeName  = TrackingType.ImportRowUpdated.ToString(),
                    Value             = $"Import: updated row {i + 1}",
                    CreatedAtUnixUTC  = nowUnix,
                    CreatedAt         = nowStr,
                    CreatedBy         = _serverCode
                });
            }
            // The batch insert is skipped when both counts are zero, but the completion record is
            // still written.
            if (rowRecords.Count > 0)
                await _trackingRepository.InsertBatchAsync(rowRecords);

            // Summary tracking — ImportRunCompleted audit record
            await _trackingRepository.InsertAsync(new Tracking
            {
                Id                = Guid.NewGuid().ToString(),
                EventCode         = eventCode,
                EntityType        = (int)TrackingEntityType.Import,
                EntityTypeName    = TrackingEntityType.Import.ToString(),
                ParentEntityId    = eventCode,
                TrackingType      = (int)TrackingType.ImportRunCompleted,
                TrackingTypeName  = TrackingType.ImportRunCompleted.ToString(),
                Value             = $"Import completed: {imported} created, {updated} updated",
                CreatedAtUnixUTC  = nowUnix,
                CreatedAt         = nowStr,
                CreatedBy         = _serverCode
            });
        }
        catch { /* tracking is supplementary — never break the import */ }
    }

    // ── Templates ─────────────────────────────────────────────────────────

    public async Task<IEnumerable<ImportTemplateDto>> GetTemplatesAsync(
        string? mode, string? entityType, CancellationToken ct = default)
    {
        // With no template repository, an empty list is returned instead of an error.
        if (_templateRepository == null) return [];

        IEnumerable<ImportTemplate> entities;
        // A null mode returns all templates and ignores entityType.
        if (mode is null)
            entities = await _templateRepository.GetAllAsync(ct);
        else
            entities = await _templateRepository.GetByModeAsync(mode, entityType, ct: ct);

        return entities.Select(MapToDto);
    }

    public async Task<ImportTemplateDto> SaveTemplateAsync(
        ImportTemplateDto dto, CancellationToken ct = default)
    {
        // Unlike the read methods, saving requires the repository and throws when it is absent.
        if (_templateRepository == null)
            throw new InvalidOperationException("IImportTemplateRepository is not registered.");

        var entity = new ImportTemplate
        {
            Id           = dto.Id,
            Name         = dto.Name,
            Mode         = dto.Mode,
            EntityType   = dto.EntityType,
            MappingsJson = dto.MappingsJson
        };

        // An empty id means a new template; the DTO is built from what the repository's insert
        // returns.
        if (string.IsNullOrEmpty(entity.Id))
            return MapToDto(await _templateRepository.InsertAsync(entity, ct));

        // Updates stamp UpdatedAt in Unix seconds, and the DTO is built from the entity assembled
        // here, not reloaded.
        entity.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await _templateRepository.UpdateAsync(entity, ct);
        return MapToDto(entity);
    }

    public async Task<bool> DeleteTemplateAsync(string id, CancellationToken ct = default)
    {
        // Returns false when no repository is configured, without calling delete.
        return _templateRepository != null && await _templateRepository.DeleteAsync(id, ct);
    }

    private static ImportTemplateDto MapToDto(ImportTemplate e) => new()
    {
        Id        = e.Id,
        Name      = e.Name,
        Mode      = e.Mode,
        EntityType = e.EntityType,
        MappingsJson = e.MappingsJson,
        CreatedAt = e.CreatedAt,
        UpdatedAt = e.UpdatedAt
    };

    // ── Parsing helpers ───────────────────────────────────────────────────

    public Task<IEnumerable<string>> GetHeadersAsync(byte[] fileContent, string format)
    {
        // Headers come from the keys of the first data row, so a source with a header line but no
        // data rows yields no headers. For paste input, blank header names are already dropped.
        var rows    = ParseBytes(fileContent, format);
        IEnumerable<string>? headers = rows.FirstOrDefault()?.Keys;
        return Task.FromResult<IEnumerable<string>>(headers ?? []);
    }

    public Task<IEnumerable<Dictionary<string, string>>> PreviewRowsAsync(
        byte[] fileContent, string format, int maxRows = 10)
    {
        var rows = ParseBytes(fileContent, format);
        // Take is lazy; for the CSV and XLSX iterators, parsing happens when the caller
        // enumerates, up to maxRows rows.
        return Task.FromResult(rows.Take(maxRows));
    }

    private Task<List<Dictionary<string, string>>> ParseRawRowsAsync(ImportRequestDto request)
    {
        // Pasted text takes precedence over file bytes. With neither, the list is empty and the
        // run processes zero rows.
        if (!string.IsNullOrWhiteSpace(request.PasteText))
            return Task.FromResult(ParsePaste(request.PasteText));

        // The file parsers are lazy iterators, so ToList forces the whole file to be parsed inside
        // the caller's try block.
        var rows = request.FileContent is { Length: > 0 }
            ? ParseBytes(request.FileContent, request.Format).ToList()
            : [];

        return Task.FromResult(rows);
    }

    /// <summary>
    /// The format is trimmed and compared case-insensitively. Anything other than XLSX or PASTE,
    /// including an unknown value, is read as CSV.
    /// </summary>
    private static IEnumerable<Dictionary<string, string>> ParseBytes(byte[] bytes, string format)
        => format.Trim().ToUpperInvariant() switch
        {
            "XLSX"  => ParseXlsx(bytes),
            "PASTE" => ParsePaste(Encoding.UTF8.GetString(bytes)),
            _       => ParseCsv(bytes)
        };

    private static IEnumerable<Dictionary<string, string>> ParseCsv(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes);
        // Reading line by line and re-joining with AppendLine drops any byte-order mark and
        // normalises line endings before CsvHelper reads the text.
        using var reader = new StreamReader(stream, encoding: Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var sb        = new StringBuilder();
        string? line;
        while ((line = reader.ReadLine()) is not null)
            sb.AppendLine(line);

        using var csv = new CsvReader(
            new StringReader(sb.ToString()),
            new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture));

        // The first record is taken as the header; if there is none, headers fall back to an empty
        // array and no rows are produced.
        csv.Read(); csv.ReadHeader();
        var headers = csv.HeaderRecord ?? [];

        while (csv.Read())
        {
            // Keys are case-insensitive, so headers that differ only in case collapse to one key.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in headers)
                dict[h] = csv.GetField(h) ?? string.Empty;
            yield return dict;
        }
    }

    private static IEnumerable<Dictionary<string, string>> ParseXlsx(byte[] bytes)
    {
        using var stream   = new MemoryStream(bytes);
        using var workbook = new XLWorkbook(stream);
        // Only the first worksheet is read; an empty sheet has no used range and produces no rows.
        var ws             = workbook.Worksheets.First();
        var used           = ws.RangeUsed();
        if (used == null) yield break;

        // Headers come from the first row of the used range. row.Cell(i + 1) is relative to that
        // range, so values line up with headers even when the range does not start at column A.
        var headers = used.FirstRow().Cells().Select(c => c.GetString()).ToArray();
        // RowsUsed skips empty rows inside the range, so they produce no dictionaries.
        foreach (var row in used.RowsUsed().Skip(1))
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < headers.Length; i++)
                dict[headers[i]] = row.Cell(i + 1).GetString();
            yield return dict;
        }
    }

    private static List<Dictionary<string, string>> ParsePaste(string text)
    {
        // Blank lines are removed, and fewer than two remaining lines (header plus one row) gives
        // no rows.
        var lines = text.ReplaceLineEndings("\n")
                        .Split('\n', StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 2) return [];

        // The separator is chosen from the header line: a tab if one is present, otherwise a
        // comma. Values are split plainly, with no handling of quotes.
        var sep     = lines[0].Contains('\t') ? '\t' : ',';
        var headers = lines[0].Split(sep).Select(h => h.Trim()).ToArray();
        var rows    = new List<Dictionary<string, string>>();

        foreach (var line in lines.Skip(1))
        {
            var vals = line.Split(sep);
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Columns with blank headers are ignored. A short line fills the missing values with
            // empty strings, and extra values are dropped; for example, headers "Name,Email,Room"
            // and line "Ann,a@x" give an empty Room.
            for (int i = 0; i < headers.Length; i++)
                if (!string.IsNullOrWhiteSpace(headers[i]))
                    dict[headers[i]] = i < vals.Length ? vals[i].Trim() : string.Empty;
            rows.Add(dict);
        }
        return rows;
    }

    /// <summary>Enriches mapped row with RoomId and date normalisation for Session entities.</summary>
    private async Task<List<ImportRowError>> PreprocessRowAsync(
        string entityType, MappedRow mapped,
        List<RoomDto>? rooms, string? eventCode, int rowIndex)
    {
        // Rows of any entity type other than Session pass through unchanged with no errors.
        var errors = new List<ImportRowError>();
        if (!string.Equals(entityType, "Session", StringComparison.OrdinalIgnoreCase))
            return errors;

        mapped.Fields.TryGetValue("RoomName", out var roomName);
        // The room is looked up only when RoomName is non-blank and rooms were loaded. The title
        // match ignores case, and the first matching room wins.
        if (!string.IsNullOrWhiteSpace(roomName) && rooms != null)
        {
            var room = rooms.FirstOrDefault(r =>
                string.Equals(r.Title, roomName, StringComparison.OrdinalIgnoreCase));

            if (room == null)
            {
                errors.Add(new ImportRowError
                {
                    RowIndex = rowIndex,
                    Field    = "RoomName",
                    Message  = $"Room '{roomName}' was not found in the system.",
                    Severity = "Error"
                });
                // Returning here skips the date and EventCode steps; the caller rejects the row
                // anyway.
                return errors;
            }

            // The resolved id is written into the mapped fields as RoomId before validation and
            // persistence read them.
            mapped.Fields["RoomId"] = room.Id.ToString();
        }

        NormaliseDateField(mapped, "StartDateTime");
        NormaliseDateField(mapped, "EndDateTime");

        // A row's own EventCode is kept; the request's event code only fills a missing or blank
        // value.
        if (!mapped.Fields.TryGetValue("EventCode", out var rowEc) || string.IsNullOrWhiteSpace(rowEc))
        {
            if (!string.IsNullOrWhiteSpace(eventCode))
                mapped.Fields["EventCode"] = eventCode;
        }

        // The method does no asynchronous work, and this await only satisfies the async signature.
        await Task.CompletedTask;
        return errors;
    }
}

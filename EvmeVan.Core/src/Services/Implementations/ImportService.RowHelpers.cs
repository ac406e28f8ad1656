using System;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using ClosedXML.Excel;
using CsvHelper;
using ItemDataEntity = EvmeVan.Data.Entities.Item;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService : IImportService
{
    /// <summary>
    /// If <paramref name="fieldName"/> holds a date in one of the common formats (no <c>T</c> time segment),
    /// rewrite it as an ISO-8601 UTC string so the deserializer produces <c>DateTimeKind.Utc</c>.
    /// </summary>
    private static void NormaliseDateField(MappedRow mapped, string fieldName)
    {
        if (!mapped.Fields.TryGetValue(fieldName, out var raw) || string.IsNullOrWhiteSpace(raw))
            return;

        // Already in ISO-8601 'T' form — leave it alone.
        if (raw.Length >= 19 && raw[10] == 'T')
            return;

        // Try a selection of common date-only / datetime formats and stamp as UTC.
        var formats = new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss",
                              "MM/dd/yyyy HH:mm", "MM/dd/yyyy HH:mm:ss", "yyyy-MM-dd" };
        // Day-first formats come before month-first, so a value valid both ways is read day-first.
        // A month-first format only matches when the first number is above 12.
        if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
        {
            // The parsed clock time is kept and only labelled UTC, so a cell reading "dd/MM/yyyy
            // 14:30" becomes "yyyy-MM-ddT14:30:00Z". Shifting it into the event's zone is left to
            // ApplyEventTimezone.
            mapped.Fields[fieldName] = DateTime.SpecifyKind(dt, DateTimeKind.Utc).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Tries to parse a flexible date string (ISO-8601 or common locale formats) into a UTC DateTimeOffset.
    /// </summary>
    internal static DateTimeOffset? TryParseFlexibleDate(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // Try ISO-8601 first (handles YYYY-MM-DDTHH:mm:ssZ).
        if (raw.Length >= 19 && raw[10] == 'T' &&
            DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var iso))
            return iso;

        // Common date / datetime formats (day-first and invariant).
        var formats = new[] { "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss",
                              "MM/dd/yyyy HH:mm", "MM/dd/yyyy HH:mm:ss", "yyyy-MM-dd", "dd/MM/yyyy", "MM/dd/yyyy" };
        // Exact formats are tried before the culture parse, so slash dates never depend on the
        // server culture. Date-only matches give midnight.
        if (DateTime.TryParseExact(raw, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            return new DateTimeOffset(DateTime.SpecifyKind(parsed, DateTimeKind.Utc));

        // Final fallback: culture-specific parse.
        if (DateTimeOffset.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
            return result;

        return null;
    }

    private async Task<(bool IsDuplicate, ImportRowError? DupError, string? ExistingId)> CheckDuplicateAsync(
        string entityType, MappedRow mapped, CancellationToken ct)
    {
        switch (entityType.Trim())
        {
            case "Person":
            {
                if (!mapped.Fields.TryGetValue("Email", out var email) || string.IsNullOrWhiteSpace(email))
                    return (false, null, null);

                // Deleted people are included, so a soft-deleted person with this email still
                // blocks the row.
                var existing = await _personService.GetByEmailAsync(email, ct, includeDeleted: true);
                if (existing is null) return (false, null, null);

                // A duplicate is a warning: the row is skipped, but the import goes on.
                return (true, new ImportRowError
                {
                    Field = "Email",
                    Message = $"Duplicate email '{email}' — row skipped (person already exists).",
                    Severity = "Warning"
                }, existing.Id);
            }

            case "Session":
            {
                // Without an ExternalId or a session service, a session row is never treated as a
                // duplicate.
                if (!mapped.Fields.TryGetValue("ExternalId", out var extId) || string.IsNullOrWhiteSpace(extId) || _sessionService is null)
                    return (false, null, null);

                // Every session, deleted ones too, is fetched on each call and matched on
                // ExternalId ignoring case.
                var existing = (await _sessionService.GetAllIncludingDeletedAsync(ct))
                    .FirstOrDefault(s => string.Equals(s.ExternalId, extId, StringComparison.OrdinalIgnoreCase));
                if (existing is null) return (false, null, null);

                return (true, new ImportRowError
                {
                    Field = "ExternalId",
                    Message = $"Duplicate ExternalId '{extId}' — session already exists.",
                    Severity = "Warning"
                }, existing.Id);
            }

            // Room, Presentation and Poster rows are never flagged as duplicates.
            default:
                return (false, null, null);
        }
    }

    private async Task<ImportRowError?> PersistRowAsync(
        string entityType,
        MappedRow mapped,
        string? eventCode,
        int rowIndex,
        CancellationToken ct,
        int defaultPersonRole = (int)AppRole.Participant)
    {
        return (await PersistRowWithIdAsync(entityType, mapped, eventCode, rowIndex, ct, defaultPersonRole)).Error;
    }

    /// <summary>
    /// Persists a single mapped row via the appropriate service. Returns an error (or null on success)
    /// AND echoes back the assigned entity Id so callers can wire post-persist relationships.
    /// </summary>
    private async Task<(ImportRowError? Error, string? EntityId)> PersistRowWithIdAsync(
        string entityType,
        MappedRow mapped,
        string? eventCode,
        int rowIndex,
        CancellationToken ct,
        int defaultPersonRole = (int)AppRole.Participant)
    {
        // Any exception, cancellation included, becomes an error for this row, so the remaining
        // rows still run.
        try
        {
            string? entityId = null;
            switch (entityType.Trim())
            {
                case "Person":
                    entityId = await PersistPersonAsync(mapped, ct, defaultPersonRole);
                    break;
                case "Session":
                    entityId = await ImportSessionRowAsync(mapped, eventCode, ct);
                    break;
                case "Room":
                    entityId = await PersistRoomAsync(mapped, eventCode, ct);
                    break;
                case "Presentation":
                case "Poster":
                    entityId = await ImportPresentationRowAsync(mapped, eventCode, ct, entityType);
                    break;
                // Any other type, Event included, returns an error with no id.
                default:
                    return (new ImportRowError
                    {
                        RowIndex = rowIndex,
                        Message = $"Persistence not yet implemented for entity type '{entityType}'.",
                        Severity = "Error"
                    }, null);
            }

            return (null, entityId);
        }
        catch (Exception ex)
        {
            return (new ImportRowError
            {
                RowIndex = rowIndex,
                Message = $"Failed to save row: {ex.Message}",
                Severity = "Error"
            }, null);
        }
    }

    /// <summary>
    /// For every participant-link group on the mapping, resolves the person (Email / ExternalId)
    /// and creates the appropriate link. Roles driven by ItemParticipantType.
    /// </summary>
    private async Task ProcessParticipantMappingsAsync(
        string entityType,
        string entityId,
        Dictionary<string, string> rawRow,
        List<ParticipantColumnMapping> participantMappings,
        string? eventCode,
        int rowIndex,
        ImportResultDto result,
        CancellationToken ct)
    {
        // Mappings without a GroupName all fall into one group keyed by the empty string.
        var groups = participantMappings.GroupBy(m => m.GroupName ?? string.Empty);
        foreach (var grp in groups)
        {
            // Build a person qualifier dict from this group's mappings.
            var qualifiers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in grp)
            {
                if (!rawRow.TryGetValue(map.SourceColumn, out var val)) continue;
                if (string.IsNullOrWhiteSpace(val)) continue;
                // If two mappings in a group share a TargetField, the later non-blank value wins.
                qualifiers[map.TargetField] = val;
            }

            if (qualifiers.Count == 0) continue;
            if (qualifiers.Values.All(string.IsNullOrWhiteSpace)) continue;

            // Need at least one identifier to find/create.
            if (!qualifiers.ContainsKey("Email") && !qualifiers.ContainsKey("ExternalId")) continue;

            // Role and IsPrimary come from the first mapping in the group, whatever the others
            // say. Role defaults to Speaker.
            var roleName = grp.First().Role ?? "Speaker";

            var personResult = new ImportResultDto();
            // Existing people are only looked up here, never created. When nobody matches, the
            // group is skipped, and personResult's messages never reach the caller's result.
            var personId = await UpsertPersonFlatAsync(qualifiers, autoCreateMissingPeople: false, personResult, ct);
            if (personId is null) continue;
            // Both ids must be GUID strings because the presentation API takes Guids. The session
            // API gets the same ids as strings.
            if (!Guid.TryParse(personId, out var personGuid) || !Guid.TryParse(entityId, out var entityGuid))
                continue;

            try
            {
                // Roles named ModeratorLine<n> carry the 1-based moderator line position;
                // they apply to Session entities only.
                var isModeratorLine = roleName.StartsWith("ModeratorLine", StringComparison.OrdinalIgnoreCase);

                if (isModeratorLine
                    && string.Equals(entityType, "Session", StringComparison.OrdinalIgnoreCase)
                    && _sessionService is not null)
                {
                    var lineRemainder = roleName.Replace("ModeratorLine", string.Empty, StringComparison.OrdinalIgnoreCase);
                    var linePosition = int.TryParse(lineRemainder, out var p) ? p : 1;
                    // The group's IsPrimary is passed on. The continue keeps the moderator
                    // from also being linked through the branches below.
                    await _sessionService.AddModeratorAsync(entityId, personId, lineNumber: linePosition, order: 0, isPrimary: grp.First().IsPrimary, ct: ct);
                    continue;
                }

                // A ModeratorLine role on a Presentation or Poster matches neither branch, so
                // nothing is linked. On a Session, any other role that parses as
                // ItemParticipantType is added as a line-1 moderator. A role that does not parse
                // is skipped without a message.
                if (!isModeratorLine
                    && (string.Equals(entityType, "Presentation", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(entityType, "Poster", StringComparison.OrdinalIgnoreCase)))
                {
                    if (_presentationService is null) continue;
                    if (!Enum.TryParse<ItemParticipantType>(roleName, ignoreCase: true, out var ippType)) continue;
                    await _presentationService.AddParticipantAsync(entityGuid, personGuid, ippType, order: 0, ct);
                }
                else if (string.Equals(entityType, "Session", StringComparison.OrdinalIgnoreCase)
                         && _sessionService is not null
                         && Enum.TryParse<ItemParticipantType>(roleName, ignoreCase: true, out var sessType))
                {
                    // Map role concept onto the session API. Moderator → AddModeratorAsync (line 1).
                    await _sessionService.AddModeratorAsync(entityId, personId, lineNumber: 1, order: 0, isPrimary: grp.First().IsPrimary, ct: ct);
                }
            }
            catch (Exception ex)
            {
                // A failed link is only a warning. The entity row is already saved and stays
                // saved.
                result.Errors.Add(new ImportRowError
                {
                    RowIndex = rowIndex,
                    Message = $"Failed to link participant '{grp.Key}' to {entityType}: {ex.Message}",
                    Severity = "Warning"
                });
            }
        }
    }

    private async Task<string> PersistPersonAsync(MappedRow mapped, CancellationToken ct, int defaultRole = (int)AppRole.Participant)
    {
        var dto = new PersonDto
        {
            FirstName = GetField(mapped, "FirstName"),
            LastName = GetField(mapped, "LastName"),
            Email = GetField(mapped, "Email") ?? string.Empty,
            Title = GetField(mapped, "Title"),
            Organisation = GetField(mapped, "Organisation"),
            Country = GetField(mapped, "Country"),
            Mobile = GetField(mapped, "Mobile"),
            ExternalId = GetField(mapped, "ExternalId")
        };

        // Honor an explicit mapped Role field first; otherwise fall back to the user-selected default.
        dto.Role = defaultRole;
        // An integer from 1 to 4 is used as is. Other text is matched against AppRole names
        // ignoring case. Text matching neither keeps defaultRole.
        if (mapped.Fields.TryGetValue("Role", out var roleRaw) && !string.IsNullOrWhiteSpace(roleRaw))
        {
            // Try integer.
            if (int.TryParse(roleRaw, out var roleInt) && roleInt >= 1 && roleInt <= 4)
            {
                dto.Role = roleInt;
            }
            else if (Enum.TryParse<AppRole>(roleRaw, ignoreCase: true, out var roleEnum))
            {
                dto.Role = (int)roleEnum;
            }
        }
        // RoleName is always derived from the final numeric role, so the two cannot disagree.
        dto.RoleName = ((AppRole)dto.Role).ToString();

        var created = await _personService.CreateAsync(dto, ct);
        // People are not tied to an event, so history is written without an event code. This runs
        // after the create, so a history failure cannot undo it.
        await RecordTrackingAsync("Person", created.Id, eventCode: null, "Created", created, ct);
        return created.Id;
    }

    private async Task<string?> PersistRoomAsync(MappedRow mapped, string? eventCode, CancellationToken ct)
    {
        var dto = new RoomDto
        {
            Title = GetField(mapped, "Title") ?? string.Empty,
            EventCode = GetField(mapped, "EventCode") ?? eventCode ?? string.Empty
        };

        // A blank or non-integer Capacity leaves the DTO default.
        if (int.TryParse(GetField(mapped, "Capacity"), out var cap))
            dto.Capacity = cap;

        var created = await _roomService.CreateAsync(dto, ct);
        await RecordTrackingAsync("Room", created.Id, created.EventCode, "Created", created, ct);
        return created.Id;
    }

    private static string? FormatDuration(long ms)
    {
        // Examples: 999 gives "999ms", 1500 gives "1.500s", 61500 gives "1m 1.500s", and 3723000
        // gives "1h 2m 3s". Milliseconds are dropped from an hour up.
        if (ms < 1000) return $"{ms}ms";
        if (ms / 1000.0 < 60) { int s = (int)(ms / 1000); long r = ms % 1000; return $"{s}.{r:D3}s"; }
        int totalMin = (int)(ms / 60000); int totalSec = (int)((ms % 60000) / 1000); long remMs = ms % 1000;
        if (totalMin < 60) return $"{totalMin}m {totalSec}.{remMs:D3}s";
        int h = totalMin / 60, m = totalMin % 60; return $"{h}h {m}m {totalSec}s";
    }

    /// <summary>
    /// Every type other than Session and Room, including Presentation, Poster and Event, falls back
    /// to the person map.
    /// </summary>
    private static Dictionary<string, string> GetDefaultMap(string entityType) => entityType.Trim() switch
    {
        "Session" => DefaultSessionMap,
        "Room" => DefaultRoomMap,
        _ => DefaultPersonMap
    };

    /// <summary>
    /// Keys are source headers, matched ignoring case; values are target fields. Both spellings of
    /// Organisation map to one field.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultPersonMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["FirstName"] = "FirstName",
        ["LastName"] = "LastName",
        ["Email"] = "Email",
        ["Title"] = "Title",
        ["Organisation"] = "Organisation",
        ["Organization"] = "Organisation",
        ["Country"] = "Country",
        ["Mobile"] = "Mobile",
        ["Role"] = "Role",
        ["ExternalId"] = "ExternalId"
    };

    private static readonly Dictionary<string, string> DefaultSessionMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Title"] = "Title",
        ["EventCode"] = "EventCode",
        ["RoomName"] = "RoomName",
        ["Start"] = "StartDateTime",
        ["End"] = "EndDateTime",
        ["ExternalId"] = "ExternalId",
        ["SubTitle"] = "SubTitle",
        ["Description"] = "Description"
    };

    private static readonly Dictionary<string, string> DefaultRoomMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Title"] = "Title",
        ["Capacity"] = "Capacity",
        ["Building"] = "Building",
        ["EventCode"] = "EventCode"
    };

    /// <summary>Maps common Excel tab names to the canonical entity type names used throughout the system.</summary>
    private static readonly Dictionary<string, string> SheetAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["People"]   = "Person",
        ["Person"]   = "Person",
        ["Persons"]  = "Person",
        ["Participants"] = "Person",
        ["Rooms"]    = "Room",
        ["Room"]     = "Room",
        ["Sessions"] = "Session",
        ["Session"]  = "Session",
        ["Presentations"] = "Presentation",
        ["Presentation"]  = "Presentation",
        ["Posters"]  = "Poster",
        ["Poster"]   = "Poster",
        ["Events"]   = "Event",
        ["Event"]    = "Event",
    };

    /// <summary>Canonical entity types in the required import order (Event first, Poster last).</summary>
    private static readonly string[] MultiImportOrder = { "Event", "Room", "Person", "Session", "Presentation", "Poster" };

    /// <summary>
    /// Returns the value for the given normalised field name, or null if not present.
    /// </summary>
    private static string? GetField(MappedRow mapped, string fieldName)
    {
        // Blank values become null so callers can chain ?? defaults.
        if (mapped.Fields.TryGetValue(fieldName, out var val))
            return string.IsNullOrWhiteSpace(val) ? null : val;
        return null;
    }

    /// <summary>Parses a flexible datetime field value; tries ISO-8601 first, then common locale formats.</summary>
    private static DateTimeOffset? ParseDateField(MappedRow mapped, string fieldName) =>
        TryParseFlexibleDate(GetField(mapped, fieldName));

    /// <summary>
    /// Converts a naive UTC datetime (as parsed from an import file) into the matching UTC instant
    /// for the given event's IANA timezone. Returns the input unchanged when <paramref name="ianaId"/>
    /// is null/empty or when the service isn't wired.
    /// </summary>
    private DateTimeOffset ApplyEventTimezone(DateTimeOffset naiveUtc, string? ianaId)
    {
        // The input is a wall-clock time stamped UTC. ConvertToUtc reads it as local time in
        // ianaId and returns the real instant.
        if (_timeZoneService is null || string.IsNullOrWhiteSpace(ianaId)) return naiveUtc;
        return _timeZoneService.ConvertToUtc(naiveUtc, ianaId);
    }

    /// <summary>
    /// Looks up the event's IANA timezone via <see cref="IEventService.GetByEventCodeAsync"/> and
    /// converts <paramref name="naiveUtc"/> to the equivalent UTC instant. Caches per (eventCode)
    /// for the duration of an import so a 5 000-row import doesn't trigger 5 000 lookups.
    /// </summary>
    private async Task<DateTimeOffset> ApplyEventTimezone(DateTimeOffset naiveUtc, string? eventCode, CancellationToken ct)
    {
        // Events that are not found or have no TimeZone are cached as an empty string. Later rows
        // for that code skip the lookup and get no conversion.
        if (_timeZoneService is null || string.IsNullOrWhiteSpace(eventCode)) return naiveUtc;

        if (!_eventTimezoneCache.TryGetValue(eventCode, out var iana))
        {
            var evt = await _eventService.GetByEventCodeAsync(eventCode, ct, true);
            iana = evt?.TimeZone ?? string.Empty;
            _eventTimezoneCache[eventCode] = iana;
        }

        return ApplyEventTimezone(naiveUtc, iana);
    }

    // ── XLSX multi-sheet parsing ───────────────────────────────────────────

    /// <summary>
    /// Parses an XLSX stream into a dictionary of sheet-name → list-of-row-dicts.
    /// First row of each sheet is treated as headers; blank-only rows are skipped.
    /// </summary>
    private static Dictionary<string, List<Dictionary<string, string>>> ParseXlsxMultiSheet(byte[] bytes)
    {
        var result = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        using var ms = new MemoryStream(bytes);
        using var workbook = new XLWorkbook(ms);

        foreach (var worksheet in workbook.Worksheets)
        {
            var rows = new List<Dictionary<string, string>>();
            var range = worksheet.RangeUsed();
            // An empty sheet is still listed with no rows, so callers can see it was present.
            if (range is null) { result[worksheet.Name] = rows; continue; }

            var headerCells = range.FirstRow().Cells().Select(c => c.GetString().Trim()).ToList();

            foreach (var excelRow in range.Rows().Skip(1))
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var cells = excelRow.Cells().ToList();
                // Columns past the last header are dropped, and blank headers skip their column.
                // With a repeated header, the later column's value wins.
                for (var i = 0; i < headerCells.Count; i++)
                {
                    if (string.IsNullOrWhiteSpace(headerCells[i])) continue;
                    // Header names are trimmed but cell values are not.
                    dict[headerCells[i]] = i < cells.Count ? cells[i].GetString() : string.Empty;
                }
                if (!dict.Values.All(string.IsNullOrWhiteSpace))
                    rows.Add(dict);
            }

            result[worksheet.Name] = rows;
        }

        return result;
    }

    /// <summary>
    /// Parses newline-delimited structured paste text into per-section row lists.
    /// Section headers: <c>[Person]</c>, <c>[Room]</c>, <c>[Session]</c>.
    /// First non-header row within each section is treated as the column names.
    /// </summary>
    private static Dictionary<string, List<Dictionary<string, string>>> ParseStructuredPaste(string text)
    {
        var result = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);
        var lines = text.ReplaceLineEndings("\n").Split('\n');
        string? currentSection = null;
        string[]? headers = null;   // resolved from first data line of each section
        char delimiter = '\t';      // auto-detected on first line

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Section header
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                headers        = null;
                // Repeating a section header starts its row list again, discarding the earlier
                // rows.
                result[currentSection] = new List<Dictionary<string, string>>();
                continue;
            }

            // Lines before the first section header are ignored.
            if (currentSection is null) continue;

            // Detect delimiter on first data row in section
            if (headers is null)
            {
                // The delimiter is chosen per section from its header row: a tab if one is
                // present, otherwise a comma.
                delimiter = line.Contains('\t') ? '\t' : ',';
                // This line becomes the column header row
                headers = line.Split(delimiter).Select(h => h.Trim()).ToArray();
                continue;
            }

            // Splitting is literal, with no quote handling, so a delimiter inside a value starts a
            // new column.
            var values = line.Split(delimiter);
            var dict   = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < headers.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(headers[i])) continue;
                dict[headers[i]] = i < values.Length ? values[i].Trim() : string.Empty;
            }
            if (!dict.Values.All(string.IsNullOrWhiteSpace))
                result[currentSection].Add(dict);
        }

        return result;
    }

    /// <summary>Returns the section names found in a structured paste, in order.</summary>
    private static IEnumerable<string> ParseStructuredPasteSectionNames(string text)
    {
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                var name = t[1..^1].Trim();
                // Empty "[]" headers are left out. A repeated section name is yielded once per
                // occurrence.
                if (!string.IsNullOrWhiteSpace(name))
                    yield return name;
            }
        }
    }

    /// <summary>Converts a list of dict rows to UTF-8 CSV bytes so they can be parsed uniformly.</summary>
    private static byte[] ConvertRowsToCsvBytes(List<Dictionary<string, string>> rows)
    {
        // With no rows there is no header line either, just zero bytes.
        if (rows.Count == 0) return Array.Empty<byte>();
        var sb = new StringBuilder();
        // Columns come from the first row's keys only. Keys appearing only in later rows are
        // dropped, and missing keys are written empty.
        var headers = rows[0].Keys.ToList();
        sb.AppendLine(string.Join(",", headers.Select(EscapeCsvField)));
        foreach (var row in rows)
        {
            var line = string.Join(",", headers.Select(h => row.TryGetValue(h, out var v) ? EscapeCsvField(v) : string.Empty));
            sb.AppendLine(line);
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>Best-effort entity-history row recorder. Swallows all exceptions so a tracking
    /// failure can't take down the import itself.</summary>
    private async Task RecordTrackingAsync(string entityType, string entityId, string? eventCode, string operation, object snapshot, CancellationToken ct)
    {
        if (_trackingWriter is null) return;
        try
        {
            // Serialising by runtime type includes the properties of derived types, not just
            // object's.
            var snapshotJson = JsonSerializer.Serialize(snapshot, snapshot.GetType());
            await _trackingWriter.RecordChangeAsync(entityType, entityId, eventCode, operation, snapshotJson, createdBy: "import", ct: ct);
        }
        catch
        {
            // Tracking is non-critical — never fail the import over a history-table hiccup.
        }
    }

    private static string EscapeCsvField(string value)
    {
        // For example, a"b is written as "a""b". Fields with a comma or newline are quoted the
        // same way.
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n'))
            return $"\"{value.Replace("\"", "\"\"")}\"";
        return value;
    }
}

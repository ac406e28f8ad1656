/*
 * Imports one session row from mapped fields and counts the outcome on the shared ImportResultDto
 * tracker. If a session with the same ExternalId is found, that session is updated; otherwise a
 * new one is created. Updates restore a deleted session, replace a differing title, and fill start
 * or end times only where none were stored. Dates pass through TryParseFlexibleDate and then
 * ApplyEventTimezone with the event code before their Unix seconds are stored. A dry run moves
 * counters without writing, and each real write is followed by RecordTrackingAsync.
 */
using System.Text.Json;
using Azure.Storage.Blobs;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService
{
    // ── Session rows ──────────────────────────────────────────────────────────

    private async Task<string?> ImportSessionRowAsync(
        Dictionary<string, string?> fields,
        string? eventCode,
        string? roomId,
        bool dryRun,
        ImportResultDto tracker,
        bool cachesPrePopulated,
        CancellationToken ct)
    {
        // The ExternalId key must be present; if it is missing, the indexer throws
        // KeyNotFoundException before any counter moves.
        var externalId = fields["ExternalId"]!;
        tracker.TotalRows++;

        // TotalRows has already counted this row, so a missing session service shows up as one
        // skipped row of the total.
        if (_sessionService is null)
        {
            tracker.Skipped++;
            return null;
        }

        // Classify Updated vs. Created. When the caches are pre-populated the
        // per-row GetAllIncludingDeleted scan is skipped.
        SessionDto? existing = null;
        if (!cachesPrePopulated && _sessionService is not null)
        {
            // The scan includes soft-deleted sessions, so a re-imported ExternalId revives the old
            // record through the update branch below.
            var all = await _sessionService.GetAllIncludingDeletedAsync(ct);
            existing = all.FirstOrDefault(x => x.ExternalId == externalId);
        }

        if (existing is not null)
        {
            tracker.Updated++;
            // A dry-run update counts as Updated and returns the existing ID without comparing or
            // writing any field.
            if (dryRun) return existing.Id;

            fields.TryGetValue("Title", out var newTitle);
            var changed = false;

            if (existing.IsDeleted)
            {
                existing.IsDeleted = false;
                changed = true;
            }

            if (newTitle is not null && existing.Title != newTitle)
            {
                existing.Title = newTitle;
                changed = true;
            }

            fields.TryGetValue("StartDateTime", out var startRaw);
            fields.TryGetValue("EndDateTime", out var endRaw);

            var newStart = TryParseFlexibleDate(startRaw);
            var newEnd   = TryParseFlexibleDate(endRaw);
            var newStartUtc = newStart.HasValue ? await ApplyEventTimezone(newStart.Value, eventCode, ct) : (DateTimeOffset?)null;
            var newEndUtc   = newEnd.HasValue   ? await ApplyEventTimezone(newEnd.Value,   eventCode, ct) : (DateTimeOffset?)null;

            // A stored positive time is never overwritten; only a null, zero or negative value is
            // filled. For example, a stored 0 plus a parsed start sets both the DateTimeOffset and
            // its Unix seconds.
            if (newStartUtc.HasValue && existing.StartDateTimeUnixUTC is null or <= 0L)
            {
                existing.StartDateTime         = newStartUtc;
                existing.StartDateTimeUnixUTC  = newStartUtc.Value.ToUnixTimeSeconds();
                changed = true;
            }
            if (newEndUtc.HasValue && existing.EndDateTimeUnixUTC is null or <= 0L)
            {
                existing.EndDateTime         = newEndUtc;
                existing.EndDateTimeUnixUTC  = newEndUtc.Value.ToUnixTimeSeconds();
                changed = true;
            }
            // This epoch default changes only the in-memory DTO and is persisted only if an
            // earlier step already set changed.
            if (existing.StartDateTimeUnixUTC is null or <= 0L && existing.StartDateTime is null)
            {
                existing.StartDateTime        = DateTimeOffset.UnixEpoch;
                existing.StartDateTimeUnixUTC = 0L;
            }

            // Unchanged rows still count as Updated but skip both the write and the tracking
            // record.
            if (changed)
            {
                await _sessionService.UpdateAsync(existing, ct);
                await RecordTrackingAsync("Session", existing.Id, existing.EventCode!, "Updated", existing, ct);
            }

            return existing.Id;
        }

        // Create new session.
        if (dryRun)
        {
            // A dry-run create counts as Imported but returns null, because no ID exists yet.
            tracker.Imported++;
            return null;
        }

        fields.TryGetValue("Title", out var title);
        fields.TryGetValue("StartDateTime", out var sd);
        fields.TryGetValue("EndDateTime", out var ed);

        DateTimeOffset? start = null, end = null;
        long? startUnix = null, endUnix = null;

        var parsedStart = TryParseFlexibleDate(sd);
        if (parsedStart.HasValue)
        {
            var utcStart = await ApplyEventTimezone(parsedStart.Value, eventCode, ct);
            start     = utcStart;
            startUnix = utcStart.ToUnixTimeSeconds();
        }

        var parsedEnd = TryParseFlexibleDate(ed);
        if (parsedEnd.HasValue)
        {
            var utcEnd = await ApplyEventTimezone(parsedEnd.Value, eventCode, ct);
            end     = utcEnd;
            endUnix = utcEnd.ToUnixTimeSeconds();
        }

        // Fallback: ensure the start timestamps are non-null
        if (start is null && startUnix is null)
        {
            start     = DateTimeOffset.UnixEpoch;
            startUnix = 0L;
        }

        // The title falls back to the ExternalId, and a null event code becomes an empty string.
        var dto = new SessionDto
        {
            ExternalId = externalId,
            Title = title ?? externalId,
            EventCode = eventCode ?? string.Empty,
            RoomId = roomId,
            StartDateTime = start,
            EndDateTime = end,
            StartDateTimeUnixUTC = startUnix,
            EndDateTimeUnixUTC = endUnix
        };

        // SubTitle and Description are copied whenever the key exists, even when its value is
        // null.
        if (fields.TryGetValue("SubTitle", out var sub)) dto.SubTitle = sub;
        if (fields.TryGetValue("Description", out var desc)) dto.Description = desc;

        var created = await _sessionService.CreateAsync(dto, ct);
        // Imported is counted only after CreateAsync returns, so an exception from the create
        // propagates before the row is counted.
        tracker.Imported++;
        await RecordTrackingAsync("Session", created.Id, created.EventCode!, "Created", created, ct);
        return created.Id;
    }
}

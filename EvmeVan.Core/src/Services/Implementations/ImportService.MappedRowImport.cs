/*
 * Turns one mapped import row into a new presentation or session record. Each method reads named
 * fields from the row, parses the start and end dates and converts them through the event's
 * timezone, then builds a DTO and creates it through the injected service. A "Created" tracking
 * entry is then recorded for the new record, and its id is returned. The two paths differ on a
 * missing start: presentations fall back to the Unix epoch, while sessions leave it null.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService : IImportService
{
    private async Task<string> ImportPresentationRowAsync(MappedRow mapped, string eventCode, CancellationToken ct, string entityType)
    {
        // Checked first, so a missing service fails the row before any field parsing or timezone
        // lookup.
        if (_presentationService == null)
            throw new InvalidOperationException("IPresentationService was not registered for import.");

        var start = ParseDateField(mapped, "StartDateTime");
        var end = ParseDateField(mapped, "EndDateTime");

        // A date that ParseDateField returns as null skips the timezone lookup and stays null.
        var startUtc = start != null ? await ApplyEventTimezone(start.Value, eventCode, ct) : (DateTimeOffset?)null;
        var endUtc = end != null ? await ApplyEventTimezone(end.Value, eventCode, ct) : (DateTimeOffset?)null;

        // StartDateTimeUnixUTC below reads startUtc.Value, so a row without a start gets the epoch
        // and 0 Unix seconds.
        if (startUtc == null)
            startUtc = DateTimeOffset.UnixEpoch;

        // EventCode uses the row's value first, then the eventCode argument, then an empty string.
        var dto = new PresentationDto
        {
            Title       = GetField(mapped, "Title") ?? "Untitled",
            EventCode   = GetField(mapped, "EventCode") ?? eventCode ?? string.Empty,
            ExternalId  = GetField(mapped, "ExternalId"),
            SubTitle    = GetField(mapped, "SubTitle"),
            Description = GetField(mapped, "Description"),
            AbstractText= GetField(mapped, "AbstractText"),
            Type        = entityType,
            StartDateTime = startUtc,
            EndDateTime   = endUtc,
            StartDateTimeUnixUTC = startUtc.Value.ToUnixTimeSeconds(),
            EndDateTimeUnixUTC   = endUtc?.ToUnixTimeSeconds()
        };

        var created = await _presentationService.CreateAsync(dto, ct);

        // Tracking reads the id and event code from the created record, not from the DTO that was
        // sent.
        await RecordTrackingAsync(entityType, created.Id, created.EventCode, "Created", created, ct);
        return created.Id;
    }

    private async Task<string> ImportSessionRowAsync(MappedRow mapped, string eventCode, CancellationToken ct)
    {
        if (_sessionService == null)
            throw new InvalidOperationException("ISessionService was not registered for import.");

        var start = ParseDateField(mapped, "StartDateTime");
        var end = ParseDateField(mapped, "EndDateTime");

        var startUtc = start != null ? await ApplyEventTimezone(start.Value, eventCode, ct) : (DateTimeOffset?)null;
        var endUtc = end != null ? await ApplyEventTimezone(end.Value, eventCode, ct) : (DateTimeOffset?)null;

        var dto = new SessionDto
        {
            Title       = GetField(mapped, "Title") ?? string.Empty,
            EventCode   = GetField(mapped, "EventCode") ?? eventCode ?? string.Empty,
            SubTitle    = GetField(mapped, "SubTitle"),
            Description = GetField(mapped, "Description"),
            ExternalId  = GetField(mapped, "ExternalId"),
            StartDateTime = startUtc,
            EndDateTime   = endUtc,
            StartDateTimeUnixUTC = startUtc?.ToUnixTimeSeconds(),
            EndDateTimeUnixUTC   = endUtc?.ToUnixTimeSeconds()
        };

        // RoomId is set only for a parsable GUID and is rewritten in the lowercase hyphenated
        // form, so a braced or uppercase value is normalised.
        if (Guid.TryParse(GetField(mapped, "RoomId"), out var roomGuid))
            dto.RoomId = roomGuid.ToString();

        var created = await _sessionService.CreateAsync(dto, ct);

        await RecordTrackingAsync("Session", created.Id, created.EventCode, "Created", created, ct);
        return created.Id;
    }
}

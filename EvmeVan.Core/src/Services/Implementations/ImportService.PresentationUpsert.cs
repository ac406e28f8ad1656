/*
 * Imports one presentation row from a field dictionary by updating the presentation whose
 * ExternalId matches (case-insensitive, soft-deleted ones included) or else creating a new one,
 * and counts the outcome on the shared tracker. Start and end dates come from the StartDateTime
 * and EndDateTime fields, adjusted through ApplyEventTimezone with the event code, and fall back
 * to the parent session's dates when no start is known. A dry run counts the row but writes
 * nothing. Each real write goes through the presentation service and is then recorded with
 * RecordTrackingAsync as "Updated" or "Created".
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services.Implementations;

public partial class ImportService : IImportService
{
	// ===== Presentation Import =====
	public async Task<string?> UpsertPresentationFromFieldsAsync(
		Dictionary<string, string?> fields,
		ImportResultDto tracker,
		string entityType = "Presentation",
		bool cachesPrePopulated = false,
		string? eventCode = null,
		string? sessionId = null,
		bool dryRun = false,
		string? externalId = null,
		CancellationToken ct = default)
	{
		// Counted first, so a row skipped for lack of a presentation service still adds to
		// TotalRows.
		tracker.TotalRows++;

		if (_presentationService == null)
		{
			tracker.Skipped++;
			return null;
		}

		// Check if presentation exists by ExternalId (skip if caches were pre-populated - we know it doesn't exist)
		PresentationDto? existing = null;
		// Without an externalId, or with pre-populated caches, no lookup runs and the row always
		// takes the create path. The lookup includes deleted rows so that a soft-deleted match is
		// restored instead of duplicated.
		if (!cachesPrePopulated && _presentationService != null && externalId != null)
		{
			var allPresentations = await _presentationService.GetAllIncludingDeletedAsync(ct);
			existing = allPresentations.FirstOrDefault(t => 
				string.Equals(t.ExternalId, externalId, StringComparison.OrdinalIgnoreCase));
		}

		if (existing != null)
		{
			// Update existing presentation
			tracker.Updated++;
			// Counts as Updated even when nothing would change.
			if (dryRun) return existing.Id;

			// Update fields
			fields.TryGetValue("Title", out var title);
			bool hasChanged = false;
			
			// Auto-restore if soft-deleted
			if (existing.IsDeleted)
			{
				existing.IsDeleted = false;
				hasChanged = true;
			}
			
			if (title is not null && existing.Title != title) { existing.Title = title; hasChanged = true; }

			// Parse dates from fields
			fields.TryGetValue("StartDateTime", out var startStr);
			fields.TryGetValue("EndDateTime", out var endStr);
			
			DateTimeOffset? startDto = TryParseFlexibleDate(startStr);
			DateTimeOffset? endDto = TryParseFlexibleDate(endStr);

			if (startDto != null)
			{
				startDto = await ApplyEventTimezone(startDto.Value, eventCode, ct);
			}
			if (endDto != null)
			{
				endDto = await ApplyEventTimezone(endDto.Value, eventCode, ct);
			}

			// Only a missing or non-positive stored date is filled, so an import never overwrites
			// a date already set. For example, a stored start of 0 takes the parsed value, while a
			// stored start of 1700000000 is kept.
			if (startDto != null && (existing.StartDateTimeUnixUTC == null || existing.StartDateTimeUnixUTC <= 0))
			{
				existing.StartDateTime = startDto;
				existing.StartDateTimeUnixUTC = startDto.Value.ToUnixTimeSeconds();
				hasChanged = true;
			}
			if (endDto != null && (existing.EndDateTimeUnixUTC == null || existing.EndDateTimeUnixUTC <= 0))
			{
				existing.EndDateTime = endDto;
				existing.EndDateTimeUnixUTC = endDto.Value.ToUnixTimeSeconds();
				hasChanged = true;
			}

			// Inherit dates from the parent session if unresolved
			if ((existing.StartDateTimeUnixUTC == null || existing.StartDateTimeUnixUTC <= 0) && !string.IsNullOrWhiteSpace(sessionId))
			{
				if (_sessionService != null)
				{
					var sessionDto = await _sessionService.GetByIdAsync(Guid.Parse(sessionId), ct);
					if (sessionDto != null && sessionDto.StartDateTimeUnixUTC is > 0)
					{
						existing.StartDateTime = sessionDto.StartDateTime;
						existing.StartDateTimeUnixUTC = sessionDto.StartDateTimeUnixUTC;
						existing.EndDateTime = sessionDto.EndDateTime;
						existing.EndDateTimeUnixUTC = sessionDto.EndDateTimeUnixUTC;
						hasChanged = true;
					}
				}
			}

			// Unchanged rows skip both the update and the tracking record.
			if (hasChanged)
			{
				await _presentationService.UpdateAsync(existing, ct);
				await RecordTrackingAsync(entityType, existing.Id, existing.EventCode, "Updated", existing, ct);
			}
			
			return existing.Id;
		}
		else
		{
			// No id exists yet, so the dry run returns null after counting the row as Imported.
			if (dryRun)
			{
				tracker.Imported++;
				return null;
			}
			
			// Create new presentation
			fields.TryGetValue("Title", out var title);
			fields.TryGetValue("StartDateTime", out var startStr);
			fields.TryGetValue("EndDateTime", out var endStr);
			
			DateTimeOffset? startDto = null;
			DateTimeOffset? endDto = null;
			long? startLong = null;
			long? endLong = null;

			var startParsed = TryParseFlexibleDate(startStr);
			if (startParsed != null)
			{
				var parsedDto = await ApplyEventTimezone(startParsed.Value, eventCode, ct);
				startDto = parsedDto;
				startLong = parsedDto.ToUnixTimeSeconds();
			}
			var endParsed = TryParseFlexibleDate(endStr);
			if (endParsed != null)
			{
				var parsedDto = await ApplyEventTimezone(endParsed.Value, eventCode, ct);
				endDto = parsedDto;
				endLong = parsedDto.ToUnixTimeSeconds();
			}

			// Inherit from the parent session
			if (startDto == null && !string.IsNullOrWhiteSpace(sessionId))
			{
				if (_sessionService != null)
				{
					var sessionDto = await _sessionService.GetByIdAsync(Guid.Parse(sessionId), ct);
					if (sessionDto != null && sessionDto.StartDateTimeUnixUTC is > 0)
					{
						startDto = sessionDto.StartDateTime;
						startLong = sessionDto.StartDateTimeUnixUTC;
						endDto = sessionDto.EndDateTime;
						endLong = sessionDto.EndDateTimeUnixUTC;
					}
				}
			}

			// Default to the Unix epoch if no date is found
			if (startDto == null && startLong == null)
			{
				startDto = DateTimeOffset.UnixEpoch;
				startLong = 0;
			}

			var presentation = new PresentationDto
			{
				ExternalId = externalId,
				Title = title ?? externalId ?? "Untitled",
				EventCode = eventCode ?? string.Empty,
				SessionId = sessionId, // Parent session ID
				Type = entityType,
				StartDateTime = startDto,
				EndDateTime = endDto,
				StartDateTimeUnixUTC = startLong,
				EndDateTimeUnixUTC = endLong
			};

			// Map additional fields
			if (fields.TryGetValue("SubTitle", out var subTitle)) presentation.SubTitle = subTitle;
			if (fields.TryGetValue("Description", out var description)) presentation.Description = description;
			if (fields.TryGetValue("AbstractText", out var abstractText)) presentation.AbstractText = abstractText;

			var created = await _presentationService.CreateAsync(presentation, ct);
			// Counted only after CreateAsync returns, so a failed create is not counted as
			// Imported.
			tracker.Imported++;
			await RecordTrackingAsync(entityType, created.Id, created.EventCode, "Created", created, ct);
			return created.Id;
		}
	}
}

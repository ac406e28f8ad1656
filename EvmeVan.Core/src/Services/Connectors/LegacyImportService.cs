/*
 * Immutable records carry legacy-import data: an event listing row, final per-kind counts with
 * error messages, and progress updates.
 */
using System.Collections.Generic;

namespace EvmeVan.Core.Services.Connectors;

public record LegacyEventSummary(string Id, string Title, string ShortTitle, string Start, string End, int SessionCount, int PresentationCount, int ParticipantCount);
public record LegacyImportResult(int EventsImported, int RoomsImported, int SessionsImported, int PresentationsImported, int PeopleImported, int ItemParticipantsLinked, int Updated, int Skipped, List<string> Errors);
/// <summary>
/// Current and Total are nullable, so a progress update may carry no item count.
/// </summary>
public record LegacyImportProgress(string Phase, string Detail, int? Current, int? Total, double PercentOverall);

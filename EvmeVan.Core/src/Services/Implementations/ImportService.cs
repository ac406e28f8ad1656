/*
 * Imports several entity types in one request, from an XLSX workbook or a structured paste, and
 * lists the sheet or section names of such input. ImportMultiAsync parses the input into rows
 * grouped by sheet key and maps each key to a canonical entity type through SheetAliases. It walks
 * MultiImportOrder, turns each matching group back into CSV bytes and hands it to ImportFileAsync
 * one at a time. The constructor needs five services, and every other dependency may be null.
 */
using System.Diagnostics;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using EvmeVan.Core.Configuration;
using System.Text.Json;
using System.Collections.Concurrent;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Imports persons, events, and rooms from CSV, XLSX, or PASTE (TSV) format.
/// </summary>
public partial class ImportService : IImportService
{
    /// <summary>
    /// Keys are compared case-insensitively, so "abc" and "ABC" share one entry, and the cache
    /// lives as long as this service instance.
    /// </summary>
    private readonly Dictionary<string, string> _eventTimezoneCache = new(StringComparer.OrdinalIgnoreCase);

    private readonly IMappingEngine _mappingEngine;
    private readonly IValidationEngine _validationEngine;
    private readonly IPersonService _personService;
    private readonly IEventService _eventService;
    private readonly IRoomService _roomService;
    private readonly ISessionService? _sessionService;
    private readonly IPresentationService? _presentationService;
    private readonly IEntityMetadataRepository? _metadataRepository;
    private readonly IItemRepository? _itemRepository;
    private readonly IItemParticipantRepository? _itemParticipantRepository;
    private readonly IPersonRepository? _personRepository;
    private readonly IImportTemplateRepository? _templateRepository;
    private readonly ITrackingRepository? _trackingRepository;
    private readonly ITimeZoneService? _timeZoneService;
    private readonly ITrackingWriter? _trackingWriter;
    private readonly IPurgeSafetyService? _purgeSafety;
    private readonly string _serverCode;

    /// <summary>
    /// The first five dependencies throw ArgumentNullException when null; the remaining ones are
    /// stored as given, null included.
    /// </summary>
    public ImportService(
        IMappingEngine mappingEngine,
        IValidationEngine validationEngine,
        IPersonService personService,
        IEventService eventService,
        IRoomService roomService,
        ISessionService? sessionService = null,
        IPresentationService? presentationService = null,
        IEntityMetadataRepository? metadataRepository = null,
        IItemRepository? itemRepository = null,
        IItemParticipantRepository? itemParticipantRepository = null,
        IImportTemplateRepository? templateRepository = null,
        ITrackingRepository? trackingRepository = null,
        AppSettings? appSettings = null,
        IPersonRepository? personRepository = null,
        ITimeZoneService? timeZoneService = null,
        ITrackingWriter? trackingWriter = null,
        IPurgeSafetyService? purgeSafety = null)
    {
        _purgeSafety = purgeSafety;
        _mappingEngine = mappingEngine ?? throw new ArgumentNullException(nameof(mappingEngine));
        _validationEngine = validationEngine ?? throw new ArgumentNullException(nameof(validationEngine));
        _personService = personService ?? throw new ArgumentNullException(nameof(personService));
        _eventService = eventService ?? throw new ArgumentNullException(nameof(eventService));
        _roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        _sessionService = sessionService;
        _presentationService = presentationService;
        _metadataRepository = metadataRepository;
        _itemRepository = itemRepository;
        _itemParticipantRepository = itemParticipantRepository;
        _templateRepository = templateRepository;
        _trackingRepository = trackingRepository;
        // Falls back from ServerCode to ComputerName to the literal "import", which also covers a
        // null appSettings.
        _serverCode = appSettings?.ServerCode ?? appSettings?.ComputerName ?? "import";
        _personRepository = personRepository;
        _timeZoneService = timeZoneService;
        _trackingWriter = trackingWriter;
    }

    public async Task<MultiImportResultDto> ImportMultiAsync(MultiImportRequestDto request, CancellationToken ct = default)
    {
        var sw = Stopwatch.StartNew();
        var multiResult = new MultiImportResultDto();

        // ── Parse incoming rows grouped by canonical entity type ──────────────
        Dictionary<string, List<Dictionary<string, string>>> entityRows;
        // A parse failure returns at once with a single "_error" result at row 0, so no entity
        // type is imported; DurationMs is still filled in.
        try
        {
            // The format test ignores case, and any format other than XLSX is read as a structured
            // paste; null content or text becomes empty input rather than an exception.
            entityRows = request.Format.Equals("XLSX", StringComparison.OrdinalIgnoreCase)
                ? ParseXlsxMultiSheet(request.FileContent ?? Array.Empty<byte>())
                : ParseStructuredPaste(request.PasteText ?? string.Empty);
        }
        catch (Exception ex)
        {
            multiResult.Results["_error"] = new ImportResultDto
            {
                Errors = new List<ImportRowError>
                {
                    new() { RowIndex = 0, Message = "Failed to parse file: " + ex.Message, Severity = "Error" }
                }
            };
            multiResult.DurationMs = sw.ElapsedMilliseconds;
            return multiResult;
        }

        // Track unrecognised sheet names
        foreach (var sheetKey in entityRows.Keys)
        {
            // Keys missing from SheetAliases are reported here and can never be imported, because
            // the lookup below requires an alias.
            if (!SheetAliases.ContainsKey(sheetKey))
                multiResult.UnrecognisedSheets.Add(sheetKey);
        }

        // ── Import in dependency order ─────────────────────────────────────────
        foreach (var entityType in MultiImportOrder)
        {
            // Find the sheet key that maps to this entity type
            var sheetKey = entityRows.Keys.FirstOrDefault(k =>
                SheetAliases.TryGetValue(k, out var canonical) &&
                string.Equals(canonical, entityType, StringComparison.OrdinalIgnoreCase));
            // When several sheet names alias the same entity type, only the first key found is
            // imported; the others are neither imported nor reported as unrecognised.
            if (sheetKey is null) continue;
            var rows = entityRows[sheetKey];
            // Empty sheets add no entry to Results, so a caller sees only the entity types that
            // had rows.
            if (rows.Count == 0) continue;

            // Convert rows back to CSV bytes
            var csvBytes = ConvertRowsToCsvBytes(rows);

            // Each per-type request inherits EventCode and DryRun from the multi request, and its
            // format is fixed to CSV because the rows were just re-encoded that way.
            var entityRequest = new ImportRequestDto
            {
                EntityType = entityType,
                Format     = "CSV",
                FileContent = csvBytes,
                EventCode  = request.EventCode,
                DryRun     = request.DryRun,
            };

            // Calls are awaited one after another in MultiImportOrder, and each result is stored
            // under its canonical entity type.
            var importResult = await ImportFileAsync(entityRequest, null, ct);
            multiResult.Results[entityType] = importResult;
        }

        sw.Stop();
        // The duration covers parsing plus every per-type import.
        multiResult.DurationMs = sw.ElapsedMilliseconds;
        return multiResult;
    }

    /// <summary>
    /// The work runs synchronously and is returned as a completed task. XLSX is read only when
    /// content is non-empty; otherwise non-blank paste text is used, even if the format says XLSX,
    /// and with neither the result is empty.
    /// </summary>
    public Task<IEnumerable<string>> ParseSheetNamesAsync(byte[]? fileContent, string? pasteText, string format)
    {
        IEnumerable<string> sheetNames;
        if (format.Equals("XLSX", StringComparison.OrdinalIgnoreCase) && fileContent != null && fileContent.Length > 0)
        {
            using var stream = new MemoryStream(fileContent);
            using var workbook = new XLWorkbook(stream);
            // ToList runs the query before the workbook and stream are disposed at the end of this
            // block; a lazy Select would be enumerated only after disposal.
            sheetNames = workbook.Worksheets.Select(ws => ws.Name).ToList();
        }
        else if (!string.IsNullOrWhiteSpace(pasteText))
        {
            sheetNames = ParseStructuredPasteSectionNames(pasteText);
        }
        else
        {
            sheetNames = Enumerable.Empty<string>();
        }

        return Task.FromResult(sheetNames);
    }
}

/*
 * Drives ImportService end to end: each test creates the base data it needs through the services,
 * feeds bytes or paste text to ImportFileAsync, ImportMultiAsync or ImportFlatAsync, then reads
 * entities, event links and recorded runs back through the same services, so both the returned
 * counts and what was written are checked. Single imports target one entity type, multi imports
 * route sheets or bracketed paste sections by name, and flat imports split one wide table into
 * rooms, sessions, presentations and people.
 */
using System.Text;
using ClosedXML.Excel;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

/// <summary>
/// ImportService over the real people, event, room, session and presentation services on a migrated
/// database, with CSV, XLSX and pasted inputs written here.
/// </summary>
public class ImportServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test starts from its own empty database,
    /// released in Dispose.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly ItemRepository _items;
    private readonly ItemParticipantRepository _links;
    private readonly PersonService _people;
    private readonly EventService _events;
    private readonly RoomService _rooms;
    private readonly SessionService _sessions;
    private readonly PresentationService _presentations;
    private readonly ImportService _import;

    public ImportServiceTests()
    {
        // All repositories share one factory, so the services and ImportService read and write the
        // same database.
        var f = _db.Factory;
        _items = new ItemRepository(f);
        _links = new ItemParticipantRepository(f);
        var persons = new PersonRepository(f);
        var metadata = new EntityMetadataRepository(f);
        // Server code L01 goes to both the code service and ImportService; the history test
        // expects it back as a run's CreatedBy.
        var codes = new InternalCodeService(metadata, Options.Create(new AppSettings { ServerCode = "L01" }));
        _people = new PersonService(persons, _items, _links, new PersonDtoValidator(), NullLogger<PersonService>.Instance, codes);
        _events = new EventService(_items, persons, new EventDtoValidator());
        _rooms = new RoomService(_items, new RoomDtoValidator(), codes, itemParticipantRepository: _links);
        _sessions = new SessionService(_items, new SessionDtoValidator(), codes, _links, persons);
        _presentations = new PresentationService(_items, persons, _links, new PresentationDtoValidator(), codes);
        _import = new ImportService(new MappingEngine(), new ValidationEngine(), _people, _events, _rooms, _sessions, _presentations,
            metadata, _items, _links, new ImportTemplateRepository(f), new TrackingRepository(f), new AppSettings { ServerCode = "L01" },
            persons, new TimeZoneService(), new TrackingWriter(new TrackingRepository(f)));
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Lines are joined with a bare newline and no trailing one; Encoding.UTF8.GetBytes adds no
    /// byte order mark.
    /// </summary>
    private static byte[] Csv(params string[] lines) => Encoding.UTF8.GetBytes(string.Join("\n", lines));

    /// <summary>One worksheet per (name, tab-separated lines).</summary>
    private static byte[] Xlsx(params (string Name, string[] Lines)[] sheets)
    {
        using var workbook = new XLWorkbook();
        foreach (var (name, lines) in sheets)
        {
            var ws = workbook.AddWorksheet(name);
            for (var r = 0; r < lines.Length; r++)
            {
                // A trailing tab yields extra empty cells, which the multi-sheet test uses to add
                // a blank row.
                var cells = lines[r].Split('\t');
                for (var c = 0; c < cells.Length; c++) ws.Cell(r + 1, c + 1).Value = cells[c];
            }
        }
        using var ms = new MemoryStream();
        workbook.SaveAs(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// The event's Europe/Paris zone is what the session and flat tests convert local times from.
    /// </summary>
    private Task<EventDto> Event() => _events.CreateAsync(new EventDto
    {
        EventCode = "CONF", Title = "Conference", TimeZone = "Europe/Paris",
        StartDateTimeUnixUTC = 1710000000, EndDateTimeUnixUTC = 1710500000
    });

    /// <summary>
    /// Expected times are UTC, e.g. Utc(10, 13, 30) is 10 March 2024 13:30Z.
    /// </summary>
    private static long Utc(int day, int hour, int minute = 0) => new DateTimeOffset(2024, 3, day, hour, minute, 0, TimeSpan.Zero).ToUnixTimeSeconds();

    /// <summary>
    /// The fixed header spells "Organization"; the first test expects it to land in the person's
    /// Organisation field.
    /// </summary>
    private Task<ImportResultDto> People(string eventCode, ImportConflictStrategy strategy, bool dryRun, params string[] lines) =>
        _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Person", Format = "CSV", EventCode = eventCode, ConflictStrategy = strategy, DryRun = dryRun,
            FileContent = Csv(["FirstName,LastName,Email,Organization,Role", .. lines])
        });

    /// <summary>
    /// Links with Deleted equal to 1 are left out, so a removed link stops counting; each remaining
    /// participant is assumed to resolve, and sorting makes the comparison order-free.
    /// </summary>
    private async Task<List<string>> LiveEventLinkEmails()
    {
        var emails = new List<string>();
        foreach (var link in (await _links.GetByEventCodeAsync("CONF")).Where(l => l.Deleted != 1))
            emails.Add((await _people.GetByIdAsync(Guid.Parse(link.ParticipantId!)))!.Email);
        return emails.Order().ToList();
    }

    // ── One test per job ──────────────────────────────────────────────────────

    [Fact]
    public async Task Person_csv_creates_people_with_roles_and_links_them_to_the_event()
    {
        await Event();

        // Ann's role is given by name and Bo's by number; "Admin" must become role 1, "2" stays
        // role 2, and an empty organisation is accepted.
        var result = await People("CONF", default, false, "Ann,Lee,ann@x.org,Acme,Admin", "Bo,Ng,bo@x.org,,2");

        Assert.Equal((2, 2, 0), (result.TotalRows, result.Imported, result.Failed));
        var ann = await _people.GetByEmailAsync("ann@x.org");
        Assert.Equal(("Acme", 1, "Admin"), (ann!.Organisation, ann.Role, ann.RoleName));
        Assert.Equal(2, (await _people.GetByEmailAsync("bo@x.org"))!.Role);
        Assert.Equal(["ann@x.org", "bo@x.org"], await LiveEventLinkEmails());
        // Every event link created by a person import is expected to be typed "Speaker".
        Assert.All(await _links.GetByEventCodeAsync("CONF"), l => Assert.Equal("Speaker", l.ItemParticipantTypeName));
    }

    [Fact]
    public async Task Session_xlsx_resolves_room_names_and_converts_times_from_the_event_zone()
    {
        await Event();
        var room = await _rooms.CreateAsync(new RoomDto { Title = "Hall A", EventCode = "CONF" });
        // Room names match regardless of case ("hall a"), the first start is written day first,
        // and the second row names a room that does not exist.
        var bytes = Xlsx(("Sheet1", [
            "Title\tRoomName\tStart\tEnd\tExternalId",
            "Opening\thall a\t10/03/2024 14:30\t2024-03-10 15:00\tS1",
            "Lost\tNowhere\t2024-03-10 16:00\t\tS2"]));

        var result = await _import.ImportFileAsync(new ImportRequestDto { EntityType = "Session", Format = "XLSX", EventCode = "CONF", FileContent = bytes });

        Assert.Equal((1, 1), (result.Imported, result.Failed));
        var error = Assert.Single(result.Errors);
        // Row indexes count data rows from 1, so the failing second data row reports 2.
        Assert.Equal((2, "RoomName"), (error.RowIndex, error.Field));
        var session = Assert.Single(await _sessions.GetAllAsync());
        Assert.Equal(("Opening", room.Id, "CONF"), (session.Title, session.RoomId, session.EventCode));
        // Paris is UTC+1 on 10 March; the day-first cell reads as 10 March.
        Assert.Equal((Utc(10, 13, 30), Utc(10, 14)), (session.StartDateTimeUnixUTC, session.EndDateTimeUnixUTC));
    }

    [Fact]
    public async Task Room_paste_creates_rooms_with_capacity()
    {
        // The paste uses tabs and CRLF line ends and has a blank line that is not counted; "many"
        // as a capacity does not stop Hall B from being created.
        var result = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Room", Format = "PASTE", EventCode = "CONF", PasteText = "Title\tCapacity\r\nHall A\t120\r\n\r\nHall B\tmany\r\n"
        });

        Assert.Equal((2, 2), (result.TotalRows, result.Imported));
        var rooms = (await _rooms.GetAllAsync()).OrderBy(r => r.Title).ToList();
        Assert.Equal(["Hall A", "Hall B"], rooms.Select(r => r.Title));
        Assert.Equal(120, rooms[0].Capacity);
    }

    [Fact]
    public async Task Presentation_csv_links_the_mapped_speaker()
    {
        var ann = await _people.CreateAsync(new PersonDto { FirstName = "Ann", LastName = "Lee", Email = "ann@x.org" });

        // No event is created here; the speaker column matches an existing person by email, while
        // the chair email matches nobody and the row still imports with Ann as its only
        // participant.
        var result = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Presentation", Format = "CSV", EventCode = "CONF",
            FileContent = Csv("Title,ExternalId,Speaker,Chair", "Keynote,P1,ann@x.org,nobody@x.org"),
            ParticipantMappings =
            [
                new() { SourceColumn = "Speaker", TargetField = "Email", Role = "Speaker" },
                new() { GroupName = "chair", SourceColumn = "Chair", TargetField = "Email", Role = "Moderator" }
            ]
        });

        Assert.Equal(1, result.Imported);
        var presentation = Assert.Single(await _presentations.GetAllAsync());
        Assert.Equal(("Keynote", "P1", "CONF", "Presentation"), (presentation.Title, presentation.ExternalId, presentation.EventCode, presentation.Type));
        Assert.Equal([ann.Id], (await _presentations.GetParticipantsAsync(Guid.Parse(presentation.Id!))).Select(p => p.Id));
    }

    [Fact]
    public async Task Multi_sheet_xlsx_imports_in_dependency_order_and_lists_unknown_sheets()
    {
        // Sheets arrive as Sessions, Notes, Rooms, People, yet results come back Room, Person,
        // Session, so rooms exist before sessions look up "Hall A"; the tab-only row is blank and
        // not counted, and "Notes" is reported rather than imported.
        var bytes = Xlsx(
            ("Sessions", ["Title\tRoomName\tStart\tExternalId", "Opening\tHall A\t2024-03-10 09:00\tS1"]),
            ("Notes", ["Text", "ignore me"]),
            ("Rooms", ["Title\tCapacity", "Hall A\t80", "\t"]),
            ("People", ["FirstName\tLastName\tEmail", "Ann\tLee\tann@x.org"]));

        var result = await _import.ImportMultiAsync(new MultiImportRequestDto { FileContent = bytes, EventCode = "CONF" });

        Assert.Equal(["Room", "Person", "Session"], result.Results.Keys);
        Assert.Equal((3, 3, 0), (result.TotalRows, result.TotalImported, result.TotalFailed));
        Assert.Equal(["Notes"], result.UnrecognisedSheets);
        var room = Assert.Single(await _rooms.GetAllAsync());
        Assert.Equal(room.Id, Assert.Single(await _sessions.GetAllAsync()).RoomId);
    }

    [Fact]
    public async Task Sectioned_paste_imports_each_section_and_posters_keep_their_type()
    {
        // Text before the first section is ignored, sections may use commas or tabs, a Posters
        // section creates presentations typed "Poster", and an unknown section is reported like an
        // unknown sheet.
        var paste = "notes before any section\n[Rooms]\nTitle,Capacity\nHall A,50\n[Posters]\nTitle\tExternalId\nCells\tPO1\n[Misc]\nA\n1";

        var result = await _import.ImportMultiAsync(new MultiImportRequestDto { PasteText = paste, Format = "PASTE", EventCode = "CONF" });

        Assert.Equal((1, 1), (result.Results["Room"].Imported, result.Results["Poster"].Imported));
        Assert.Equal(["Misc"], result.UnrecognisedSheets);
        var poster = Assert.Single(await _presentations.GetAllAsync());
        Assert.Equal(("Cells", "Poster"), (poster.Title, poster.Type));
    }

    [Fact]
    public async Task ParseSheetNamesAsync_lists_workbook_sheets_or_paste_sections()
    {
        var bytes = Xlsx(("Rooms", ["Title"]), ("People", ["Email"]));

        // With workbook format the names come from the bytes and the paste is ignored; with empty
        // bytes the paste sections are listed instead, trimmed, duplicates kept and a blank "[ ]"
        // dropped; blank paste with no bytes yields nothing.
        Assert.Equal(["Rooms", "People"], await _import.ParseSheetNamesAsync(bytes, "[Ignored]", "xlsx"));
        Assert.Equal(["Rooms", "Rooms", "Posters"], await _import.ParseSheetNamesAsync([], "x\n[Rooms]\n[ ]\n [Rooms] \n[Posters]", "XLSX"));
        Assert.Empty(await _import.ParseSheetNamesAsync(null, " ", "PASTE"));
    }

    [Fact]
    public async Task Flat_csv_writes_room_session_presentations_and_speakers_once_each()
    {
        await Event();
        // Headers are Entity.Field pairs plus an unprefixed Notes column; all three rows share one
        // room and session, P2 appears twice with two speakers, and Ann appears on two rows.
        var csv = Csv(
            "Room.Title,Session.ExternalId,Session.Title,Session.Start,Presentation.ExternalId,Presentation.Title,Person.Email,Person.FirstName,Person.LastName,Notes",
            "Hall A,S1,Opening,2024-03-10 09:00,P1,Welcome,ann@x.org,Ann,Lee,x",
            "Hall A,S1,Opening,2024-03-10 09:00,P2,Keynote,bo@x.org,Bo,Ng,y",
            "Hall A,S1,Opening,2024-03-10 09:00,P2,Keynote,ann@x.org,Ann,Lee,z");

        var result = await _import.ImportFlatAsync(new FlatImportRequestDto { FileContent = csv, EventCode = "CONF" });

        // Imported counts distinct entities: one room, one session, P1 and P2, Ann and Bo.
        Assert.Equal(3, result.TotalSourceRows);
        Assert.Equal(0, result.TotalRowErrors);
        Assert.Equal(new Dictionary<string, int> { ["Room"] = 1, ["Session"] = 1, ["Presentation"] = 2, ["Person"] = 2 },
            result.Results.ToDictionary(r => r.Key, r => r.Value.Imported));
        var room = Assert.Single(await _rooms.GetAllAsync());
        var session = Assert.Single(await _sessions.GetAllAsync());
        Assert.Equal((room.Id, Utc(10, 8)), (session.RoomId, session.StartDateTimeUnixUTC));
        var keynote = (await _presentations.GetAllAsync()).Single(p => p.ExternalId == "P2");
        // No presentation start column exists, yet the keynote carries the session start, 09:00
        // Paris or 08:00Z.
        Assert.Equal((session.Id, Utc(10, 8)), (keynote.SessionId, keynote.StartDateTimeUnixUTC));
        Assert.Equal(["Ann", "Bo"], (await _presentations.GetParticipantsAsync(Guid.Parse(keynote.Id!))).Select(p => p.FirstName).Order());
        var run = Assert.Single(await _import.GetImportHistoryAsync("CONF"));
        // The recorded run totals 6 imported, the sum 1 + 1 + 2 + 2 across entity types, against 3
        // source rows.
        Assert.Equal(("Flat", "flat", 3, 6), (run.Summary.Mode, run.Summary.EntityType, run.Summary.TotalRows, run.Summary.Imported));
    }

    [Fact]
    public async Task Headers_and_preview_rows_read_csv_xlsx_and_paste_bytes()
    {
        var csv = Csv("Title,Capacity", "Hall A,10", "Hall B,20");

        Assert.Equal(["Title", "Capacity"], await _import.GetHeadersAsync(csv, "csv"));
        // The format is matched after trimming and ignoring case, and paste bytes split on tabs.
        Assert.Equal(["A", "B"], await _import.GetHeadersAsync(Encoding.UTF8.GetBytes("A\tB\n1\t2"), " paste "));
        // A header line with no data rows yields no headers.
        Assert.Empty(await _import.GetHeadersAsync(Csv("Title,Capacity"), "CSV"));
        // A limit of 1 keeps only the first data row, whose value is read back by the lower-case
        // key "title".
        var preview = (await _import.PreviewRowsAsync(Xlsx(("S", ["Title\tCapacity", "Hall A\t10", "Hall B\t20"])), "XLSX", 1)).ToList();
        Assert.Equal("Hall A", Assert.Single(preview)["title"]);
        Assert.Equal(2, (await _import.PreviewRowsAsync(csv, "CSV")).Count());
    }

    [Fact]
    public async Task Import_history_lists_runs_per_event_with_summary_and_errors()
    {
        // The all-empty second row counts as a row and fails validation, giving 2 rows with 1
        // imported and 1 failed.
        await People("CONF", default, false, "Ann,Lee,ann@x.org,,", ",,,,");
        await People("CONF", default, true, "Bo,Ng,bo@x.org,,");
        await People("OTHER", default, false, "Cy,Ma,cy@x.org,,");

        // The dry run is listed alongside the real one, the run for OTHER is not, and an event
        // with no runs gives an empty list.
        var runs = (await _import.GetImportHistoryAsync("CONF")).ToList();

        Assert.Equal(2, runs.Count);
        var real = runs.Single(r => !r.Summary.DryRun);
        Assert.Equal(("Single / CSV: Person", "L01", "Single", "Person"), (real.Title, real.CreatedBy, real.Summary.Mode, real.Summary.EntityType));
        Assert.Equal((2, 1, 1), (real.Summary.TotalRows, real.Summary.Imported, real.Summary.Failed));
        Assert.Contains("First name or last name is required.", real.LogLines);
        Assert.True(real.CreatedAtUnixUTC > 0);
        Assert.Empty(await _import.GetImportHistoryAsync("NONE"));
    }

    [Fact]
    public async Task Templates_save_update_list_and_delete()
    {
        // Saving the returned DTO again after changing its mappings updates that template in
        // place, so the list later holds one "People".
        var saved = await _import.SaveTemplateAsync(new ImportTemplateDto { Name = "People", Mode = "Single", EntityType = "Person", MappingsJson = "{\"Mail\":\"Email\"}" });
        await _import.SaveTemplateAsync(new ImportTemplateDto { Name = "Any", Mode = "Single", MappingsJson = "{}" });
        await _import.SaveTemplateAsync(new ImportTemplateDto { Name = "Flat", Mode = "Flat", MappingsJson = "{}" });
        saved.MappingsJson = "{\"E-mail\":\"Email\"}";
        await _import.SaveTemplateAsync(saved);

        // A Single/Person query also returns "Any", which has no entity type, leaves out the Flat
        // template and orders by name; null filters return all three.
        var forPeople = (await _import.GetTemplatesAsync("Single", "Person")).ToList();
        Assert.Equal(["Any", "People"], forPeople.Select(t => t.Name));
        Assert.Equal("{\"E-mail\":\"Email\"}", forPeople[1].MappingsJson);
        Assert.Equal(3, (await _import.GetTemplatesAsync(null!, null!)).Count());
        // Deleting an id that is already gone returns false.
        Assert.True(await _import.DeleteTemplateAsync(saved.Id));
        Assert.False(await _import.DeleteTemplateAsync(saved.Id));
        Assert.Equal(["Any"], (await _import.GetTemplatesAsync("Single", "Person")).Select(t => t.Name));
    }

    // ── Rules and error paths ─────────────────────────────────────────────────

    [Fact]
    public async Task Dry_runs_count_rows_but_write_nothing()
    {
        await Event();
        await _people.CreateAsync(new PersonDto { FirstName = "Ann", Email = "ann@x.org" });

        // The file import reports two rooms imported though it writes none.
        var file = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Room", Format = "CSV", EventCode = "CONF", DryRun = true, FileContent = Csv("Title", "Hall A", "Hall B")
        });
        // Column mappings rename free-form headers onto Entity.Field targets, and the plural
        // "Rooms" prefix is accepted as the room entity; Ann already exists, so her row counts as
        // skipped and Bo's as imported.
        var flat = await _import.ImportFlatAsync(new FlatImportRequestDto
        {
            PasteText = "Talk\tMail\tName\tRoom\nKeynote\tann@x.org\tAnn\tHall A\nPanel\tbo@x.org\tBo\tHall A", EventCode = "CONF", DryRun = true,
            ColumnMappings =
            [
                new() { SourceColumn = "Talk", TargetField = "Presentation.Title" },
                new() { SourceColumn = "Mail", TargetField = "Person.Email" },
                new() { SourceColumn = "Name", TargetField = "Person.FirstName" },
                new() { SourceColumn = "Room", TargetField = "Rooms.Title" }
            ]
        });

        Assert.Equal(2, file.Imported);
        Assert.Equal((1, 2, 1, 1), (flat.Results["Room"].Imported, flat.Results["Presentation"].Imported,
            flat.Results["Person"].Imported, flat.Results["Person"].Skipped));
        Assert.Equal(2, flat.EstimatedCounts["Presentation"]);
        // After both dry runs only the pre-existing Ann is stored, and a single run is recorded
        // for CONF, flagged as a dry run.
        Assert.Empty(await _rooms.GetAllAsync());
        Assert.Empty(await _presentations.GetAllAsync());
        Assert.Single(await _people.GetAllAsync());
        Assert.True(Assert.Single(await _import.GetImportHistoryAsync("CONF")).Summary.DryRun);
    }

    [Fact]
    public async Task Duplicate_people_and_sessions_are_skipped_with_warnings()
    {
        await _people.CreateAsync(new PersonDto { FirstName = "Ann", Email = "ann@x.org" });
        await _sessions.CreateAsync(new SessionDto { Title = "Old", EventCode = "CONF", ExternalId = "S1", StartDateTime = DateTimeOffset.UnixEpoch.AddDays(1) });

        // With the default strategy a person whose email already exists is skipped, not updated,
        // and reported as a warning on Email for row 1.
        var people = await People("CONF", default, false, "Ann,Again,ann@x.org,,", "Bo,Ng,bo@x.org,,");
        // The ExternalId "s1" matches the stored "S1" regardless of case, so that row is skipped
        // and "Old" keeps its title.
        var sessions = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Session", Format = "CSV", EventCode = "CONF", FileContent = Csv("Title,ExternalId,Start", "Copy,s1,2024-03-10 09:00", "New,S2,2024-03-10 09:00")
        });

        Assert.Equal((1, 1), (people.Imported, people.Skipped));
        Assert.Equal((1, "Email", "Warning"), (people.Errors[0].RowIndex, people.Errors[0].Field, people.Errors[0].Severity));
        Assert.Equal((1, 1), (sessions.Imported, sessions.Skipped));
        Assert.Equal(["New", "Old"], (await _sessions.GetAllAsync()).Select(s => s.Title).Order());
    }

    [Fact]
    public async Task Unparseable_input_is_one_file_level_error()
    {
        var garbage = Encoding.UTF8.GetBytes("not a workbook");

        // The same unreadable bytes go through all three entry points, the multi import with no
        // format given; each reports one row 0 error with the parse prefix, the multi one under
        // the "_error" key.
        var file = await _import.ImportFileAsync(new ImportRequestDto { EntityType = "Room", Format = "XLSX", FileContent = garbage });
        var multi = await _import.ImportMultiAsync(new MultiImportRequestDto { FileContent = garbage });
        var flat = await _import.ImportFlatAsync(new FlatImportRequestDto { FileContent = garbage, Format = "XLSX" });

        Assert.All(new[] { Assert.Single(file.Errors), Assert.Single(multi.Results["_error"].Errors), Assert.Single(flat.RowErrors) },
            e => Assert.Equal((0, "Error", true), (e.RowIndex, e.Severity, e.Message.StartsWith("Failed to parse file:"))));
        Assert.Equal((0, 1), (flat.TotalSourceRows, flat.TotalRowErrors));
        Assert.Empty(await _rooms.GetAllAsync());
    }

    [Fact]
    public async Task Remove_missing_unlinks_people_absent_from_the_file()
    {
        await Event();
        await People("CONF", default, false, "Ann,Lee,ann@x.org,,", "Bo,Ng,bo@x.org,,");

        // A dry run with the remove-missing strategy leaves both links live.
        await People("CONF", ImportConflictStrategy.UpdateAddRemoveMissing, true, "Cy,Ma,cy@x.org,,");
        Assert.Equal(2, (await LiveEventLinkEmails()).Count);
        // The real run drops Bo's event link and adds Cy's while Ann's stays, and Ann's person
        // record still resolves afterward.
        await People("CONF", ImportConflictStrategy.UpdateAddRemoveMissing, false, "Ann,Lee,ann@x.org,,", "Cy,Ma,cy@x.org,,");

        Assert.Equal(["ann@x.org", "cy@x.org"], await LiveEventLinkEmails());
        Assert.NotNull(await _people.GetByEmailAsync("ann@x.org"));
    }

    [Fact]
    public async Task Invalid_rows_fail_with_their_row_index_and_bad_participant_groups_stop_the_run()
    {
        // Row 1 ends before it starts, row 2 has no title and row 3 has only a start; rows 1 and 2
        // must fail and row 3 import with an empty end.
        var sessions = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Session", Format = "CSV", EventCode = "CONF",
            FileContent = Csv("Title,Start,End", "Backwards,2024-03-10 10:00,2024-03-10 09:00", ",2024-03-10 10:00,", "Fine,2024-03-10 11:00,")
        });
        // Unlike the chair group in the presentation test, this group has no Role and a lower-case
        // target field; its only row fails with one error naming 'chair' and no presentation is
        // written.
        var grouped = await _import.ImportFileAsync(new ImportRequestDto
        {
            EntityType = "Presentation", Format = "CSV", EventCode = "CONF", FileContent = Csv("Title,Speaker", "Talk,Ann"),
            ParticipantMappings = [new() { GroupName = "chair", SourceColumn = "Speaker", TargetField = "email" }]
        });

        Assert.Equal((3, 1, 2), (sessions.TotalRows, sessions.Imported, sessions.Failed));
        Assert.Equal([1, 2], sessions.Errors.Select(e => e.RowIndex).Distinct());
        Assert.Contains(sessions.Errors, e => e.RowIndex == 2 && e.Field == "Title");
        Assert.Equal("Fine", Assert.Single(await _sessions.GetAllAsync()).Title);
        Assert.Equal((1, 0, 1), (grouped.TotalRows, grouped.Imported, grouped.Failed));
        Assert.Contains("'chair'", Assert.Single(grouped.Errors).Message);
        Assert.Empty(await _presentations.GetAllAsync());
    }
}

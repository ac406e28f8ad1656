/*
 * Tests for PreviewService, PresentationPathResolver and FileSyncService, all run on one seeded
 * event. Uploads land under a storage root inside the database folder, at CONF/presentations
 * followed by a canonical folder. The folder is named from the session's local start date and
 * time, the room code, the presentation's order, the speaker's surname and the first eight
 * characters of the item id. Replaced decks move to the matching CONF/backup/presentations folder.
 * Version rows and tracking rows record each step. The room file list and its manifest hash are
 * then read back from the uploaded versions.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Services.Thumbnail;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

/// <summary>Preview upload, agenda, canonical folders and the room file manifest, on one seeded event.</summary>
public class PreviewServiceTests : IDisposable
{
    private readonly TestDatabase _db = new();
    private readonly string _root;
    private readonly ItemRepository _items;
    private readonly PersonRepository _people;
    private readonly ItemParticipantRepository _links;
    private readonly ItemVersionRepository _versions;
    private readonly TrackingRepository _tracking;
    private readonly InternalCodeService _codes;
    private readonly PresentationPathResolver _paths;
    private readonly PreviewService _preview;
    /// <summary>
    /// Fixed ids let tests build expected folder names and query rows without reading them back.
    /// </summary>
    private readonly string _room = Guid.NewGuid().ToString(), _session = Guid.NewGuid().ToString();
    private readonly string _pres = Guid.NewGuid().ToString(), _pres2 = Guid.NewGuid().ToString();
    private readonly Guid _person = Guid.NewGuid();

    public PreviewServiceTests()
    {
        // FullName makes the root absolute, so it compares equal to the paths the service stores.
        _root = Directory.CreateDirectory(Path.Combine(_db.Folder, "storage")).FullName;
        _items = new ItemRepository(_db.Factory);
        _people = new PersonRepository(_db.Factory);
        _links = new ItemParticipantRepository(_db.Factory);
        _versions = new ItemVersionRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        // Default AppSettings are used here. The room's code is not generated but set directly in
        // the seed.
        _codes = new InternalCodeService(new EntityMetadataRepository(_db.Factory), Options.Create(new AppSettings()));
        var events = new EventService(_items, _people, new EventDtoValidator());
        // Folder names use the session's local time, which is why the resolver also gets the event
        // service and a time zone service.
        _paths = new PresentationPathResolver(_items, _links, _people, events, new TimeZoneService());
        var persons = new PersonService(_people, _items, _links, new PersonDtoValidator(), NullLogger<PersonService>.Instance, _codes);
        _preview = new PreviewService(persons, _versions, _items, new TrackingWriter(_tracking), _paths,
            new ThumbnailService(NullLogger<ThumbnailService>.Instance), NullLogger<PreviewService>.Instance);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>Event in Paris; room R-L06-001; a session starting at sessionStart with two talks; O'Brien speaks on both and moderates.</summary>
    private async Task SeedAsync(DateTimeOffset sessionStart)
    {
        // A local builder for item rows that all share the CONF event code and start live.
        Item Row(string id, EntityType type, string title) =>
            new() { Id = id, EventCode = "CONF", EntityType = (int)type, EntityTypeName = type.ToString(), Title = title, Deleted = 0 };
        var ev = Row(Guid.NewGuid().ToString(), EntityType.Event, "Conference");
        // The Paris time zone turns the 08:30 UTC start used by most tests into 10:30 local summer
        // time. That is the 1030 in folder names.
        ev.TimeZone = "Europe/Paris";
        var room = Row(_room, EntityType.Room, "Hall A");
        // The room code is set directly. It becomes the room part of folder names and the key
        // FileSync uses to find the room.
        room.InternalCodeStr = "R-L06-001";
        var session = Row(_session, EntityType.Session, "Opening");
        (session.RoomId, session.StartDateTimeUnixUTC) = (_room, sessionStart.ToUnixTimeSeconds());
        var pres = Row(_pres, EntityType.Presentation, "Keynote");
        (pres.SessionId, pres.Order) = (_session, 2);
        var pres2 = Row(_pres2, EntityType.Presentation, "Panel");
        pres2.SessionId = _session;
        foreach (var item in new[] { ev, room, session, pres, pres2 })
            await _items.InsertAsync(item);

        await _people.CreateAsync(new Person { Id = _person.ToString(), FirstName = "Ann", LastName = "O'Brien", Deleted = 0 });
        // One person is linked to three items: speaker on the keynote, co-speaker on the panel and
        // moderator on the session. The agenda test expects one row per link.
        foreach (var (item, role) in new[] { (_pres, ItemParticipantType.Speaker), (_pres2, ItemParticipantType.CoSpeaker), (_session, ItemParticipantType.Moderator) })
            await _links.InsertAsync(new ItemParticipant
            {
                Id = Guid.NewGuid().ToString(), EventCode = "CONF", ItemId = item, ParticipantId = _person.ToString(),
                ItemParticipantType = (int)role, ItemParticipantTypeName = role.ToString(), Deleted = 0
            });
    }

    /// <summary>A PPTX-like zip with an embedded preview picture.</summary>
    private static MemoryStream Deck(string slideText)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // The slide text differs per deck, so two decks hash differently.
            using (var s = zip.CreateEntry("ppt/slides/slide1.xml").Open()) s.Write(Encoding.UTF8.GetBytes(slideText));
            // The upload test expects this embedded picture to end up as thumb.png beside the
            // deck.
            using (var s = zip.CreateEntry("docProps/thumbnail.png").Open()) s.Write(FileServicesTests.Png(640, 480));
        }
        // The archive was closed with leaveOpen true, so the stream survives. It is rewound for
        // the caller to read from the start.
        ms.Position = 0;
        return ms;
    }

    /// <summary>
    /// The stream is rewound before and after hashing, so the same stream can still be uploaded
    /// afterwards.
    /// </summary>
    private static string Sha(Stream s) { s.Position = 0; var h = Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant(); s.Position = 0; return h; }

    /// <summary>
    /// The expected folder name is built from the local date, room code and 1030 local start. Then
    /// come the order (2 for the keynote, 0 otherwise), the speaker's surname with the apostrophe
    /// removed, and the first eight characters of the id.
    /// </summary>
    private string Folder(string id) => $"2025-06-12_R-L06-001_1030_{(id == _pres ? 2 : 0)}_OBrien_{id[..8]}";

    [Fact]
    public async Task Upload_replaces_the_deck_keeps_a_backup_and_writes_a_thumbnail()
    {
        await SeedAsync(new DateTimeOffset(2025, 6, 12, 8, 30, 0, TimeSpan.Zero));
        var dir = Path.Combine(_root, "CONF", "presentations", Folder(_pres));
        using var first = Deck("v1");
        using var second = Deck("v2");
        var firstHash = Sha(first);

        // The upload name "Talk Final.PPTX" is stored as pres.pptx: the base name is replaced and
        // the extension lower-cased.
        var v1 = await _preview.UploadFileAsync(Guid.Parse(_pres), "CONF", "Talk Final.PPTX", first, "application/x", "ann", _root);
        Assert.Equal((Path.Combine(dir, "pres.pptx"), firstHash, true), (v1.FilePath, v1.Sha256Hash, v1.IsCurrentVersion));
        Assert.True(File.Exists(Path.Combine(dir, "thumb.png")));

        // The second deck replaces the first. The old file moves into the backup folder and its
        // version row is repointed there.
        var v2 = await _preview.UploadFileAsync(Guid.Parse(_pres), "CONF", "v2.pptx", second, null, "ann", _root);
        // A non-presentation file keeps its own name beside the deck and does not become the
        // current version.
        var notes = await _preview.UploadFileAsync(Guid.Parse(_pres), "CONF", "notes.txt", new MemoryStream([1, 2]), "text/plain", "ann", _root);

        var versions = (await _preview.GetItemVersionsAsync(Guid.Parse(_pres))).ToList();
        // GetItemVersionsAsync leaves out the replaced first version. Sorting current-first makes
        // the comparison independent of the order returned.
        Assert.Equal(new[] { (v2.Id, true), (notes.Id, false) }, versions.Select(v => (v.Id, v.IsCurrentVersion)).OrderBy(v => v.Item2 ? 0 : 1));
        Assert.Equal(Sha(second), Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(v2.FilePath!))).ToLowerInvariant());
        Assert.Equal(Path.Combine(dir, "notes.txt"), notes.FilePath);
        // Indexing the unsorted list assumes the current deck is returned first.
        Assert.True(versions[0].IsPresentationType);

        // Exactly one backup exists. Its name ends in _pres.pptx and it holds the first deck's
        // bytes.
        var backup = Directory.GetFiles(Path.Combine(_root, "CONF", "backup", "presentations", Folder(_pres))).Single();
        Assert.EndsWith("_pres.pptx", backup);
        Assert.Equal(firstHash, Convert.ToHexString(SHA256.HashData(await File.ReadAllBytesAsync(backup))).ToLowerInvariant());
        // Asked with true, the repository still returns the replaced version row, now pointing at
        // the backup file.
        Assert.Equal(backup, (await _versions.GetByItemIdAsync(_pres, true)).Single(v => v.Id == v1.Id).FilePath);

        // The item's web URI is the API route that serves the current version, not a disk path.
        Assert.Equal($"/api/preview/file/{_pres}/current", (await _items.GetByIdAsync(_pres))!.PresentationFileWebUri);
        var audit = (await _tracking.GetByParentEntityIdAsync(_pres)).ToList();
        // There is one FileUploaded row per upload, notes included, and one FileReplaced row whose
        // snapshot stores the backup path as oldPath.
        Assert.Equal(3, audit.Count(t => t.TrackingType == (int)TrackingType.FileUploaded));
        var replaced = JsonDocument.Parse(audit.Single(t => t.TrackingType == (int)TrackingType.FileReplaced).SnapshotJson!).RootElement;
        Assert.Equal(backup, replaced.GetProperty("oldPath").GetString());
    }

    [Fact]
    public async Task Agenda_flags_files_and_validation_on_speaker_rows_only()
    {
        await SeedAsync(new DateTimeOffset(2025, 6, 12, 8, 30, 0, TimeSpan.Zero));
        await _preview.UploadFileAsync(Guid.Parse(_pres), "CONF", "deck.pptx", Deck("x"), null, "ann", _root);
        // Validation marks the uploaded presentation. An unknown id returns false.
        Assert.True(await _preview.ValidatePresentationAsync(Guid.Parse(_pres), "op"));
        Assert.False(await _preview.ValidatePresentationAsync(Guid.NewGuid(), "op"));

        // The agenda has one row per link of the person: both presentations and the moderated
        // session.
        var agenda = (await _preview.GetEnrichedScheduleAsync(_person, "CONF")).ToList();

        // Session rows have no PresentationId, so they are identified by the session id.
        var rows = agenda.Select(s => (s.PresentationId ?? s.SessionId, s.IsSpeakerRole, s.HasFile, s.IsValidated, s.PresentationFileWebUri)).ToList();
        Assert.Contains((_pres, true, true, true, $"/api/preview/file/{_pres}/current"), rows);
        // The co-speaker row counts as a speaker role but has no file and is not validated.
        Assert.Contains((_pres2, true, false, false, null), rows);
        // The moderator row carries no file flag.
        Assert.Contains(agenda, s => s.IsModeratorRole && !s.HasFile);
        Assert.Equal(3, agenda.Count);
    }

    [Fact]
    public async Task Canonical_folder_uses_local_start_room_code_order_and_speaker_and_files_move_into_it()
    {
        await SeedAsync(new DateTimeOffset(2025, 6, 12, 8, 30, 0, TimeSpan.Zero));
        // Both paths are relative, starting at the event code without the storage root.
        Assert.Equal(Path.Combine("CONF", "presentations", Folder(_pres)), await _paths.GetCanonicalDirectoryAsync(_pres, "CONF"));
        Assert.Equal(Path.Combine("CONF", "backup", "presentations", Folder(_pres2)), await _paths.GetBackupDirectoryAsync(_pres2, "CONF"));
        // The canonical name drops the directory part, replaces the base name with pres and
        // lower-cases the extension. The backup name prefixes the given timestamp, unconverted, as
        // yyyy-MM-dd-HHmm.
        Assert.Equal("2025-06-12-1030_pres.key", _paths.GetBackupFileName(_paths.GetCanonicalFileName("../x/My:Talk.KEY"), new DateTimeOffset(2025, 6, 12, 10, 30, 0, TimeSpan.Zero)));
        // Non-presentation names keep their base name, with the pipe replaced by an underscore.
        Assert.Equal("a_b.txt", _paths.GetCanonicalFileName("a|b.txt"));
        // An unknown id falls back to placeholder parts (unscheduled, room, 0000, 0, speaker)
        // followed by the raw id.
        Assert.EndsWith("unscheduled_room_0000_0_speaker_" + "nothere", await _paths.GetCanonicalDirectoryAsync("nothere", "CONF"));

        // This legacy folder holds the current version and a thumbnail, outside the canonical
        // layout.
        var legacy = Directory.CreateDirectory(Path.Combine(_root, "legacy", "Keynote")).FullName;
        await File.WriteAllBytesAsync(Path.Combine(legacy, "Old Name.pptx"), [7]);
        await File.WriteAllBytesAsync(Path.Combine(legacy, "thumb.png"), [8]);
        await _versions.CreateAsync(new ItemVersion { Id = "v1", ItemId = _pres, FileName = "Old Name.pptx", FilePath = Path.Combine(legacy, "Old Name.pptx"), IsCurrentVersion = 1 });

        // The first pass moves the files into the canonical folder under their old names, repoints
        // the version row, and removes the emptied legacy folder.
        await _preview.EnsureCanonicalPathsAsync(Guid.Parse(_pres), "CONF", _root);
        var dir = Path.Combine(_root, "CONF", "presentations", Folder(_pres));
        Assert.Equal(Path.Combine(dir, "Old Name.pptx"), (await _versions.GetByIdAsync("v1"))!.FilePath);
        Assert.True(File.Exists(Path.Combine(dir, "thumb.png")));
        Assert.False(Directory.Exists(legacy));

        // Once in the right folder, a second pass gives the file its canonical name.
        await _preview.EnsureCanonicalPathsAsync(Guid.Parse(_pres), "CONF", _root);
        Assert.Equal(Path.Combine(dir, "pres.pptx"), (await _versions.GetByIdAsync("v1"))!.FilePath);
        // Each pass writes one FileMoved row, two in all.
        Assert.Equal(2, (await _tracking.GetByParentEntityIdAsync(_pres)).Count(t => t.TrackingType == (int)TrackingType.FileMoved));
    }

    [Fact]
    public async Task FileSync_lists_todays_room_files_with_hashes_and_a_manifest_hash()
    {
        // The session is set at noon UTC today, because the room file list defaults to the current
        // date.
        await SeedAsync(new DateTimeOffset(DateTime.UtcNow.Date.AddHours(12), TimeSpan.Zero));
        var uploaded = await _preview.UploadFileAsync(Guid.Parse(_pres), "CONF", "deck.pptx", Deck("x"), null, "ann", _root);
        // FileSyncService reads presentations, sessions and rooms through their services and reads
        // versions from the repository. Its storage is rooted at the same folder.
        var service = new FileSyncService(NullLogger<FileSyncService>.Instance, new AppSettings(),
            new PresentationService(_items, _people, _links, new PresentationDtoValidator(), _codes),
            new SessionService(_items, new SessionDtoValidator(), _codes),
            new RoomService(_items, new RoomDtoValidator(), _codes),
            new FileStorageSettings { BasePath = _root }, _versions);

        // Only one file is listed: the current deck of the one presentation that has a file. The
        // panel has none.
        var file = Assert.Single(await service.GetPresentationFilesForRoomAsync("R-L06-001", "CONF"));
        Assert.Equal((Guid.Parse(_pres), Guid.Parse(_session), "deck.pptx", uploaded.FilePath, uploaded.FileSize, uploaded.Sha256Hash, ".pptx"),
            (file.PresentationId, file.SessionId, file.FileName, file.FilePath, (long?)file.FileSize, file.Sha256Hash, file.FileExtension));
        // The integrity check rehashes the file on disk against the stored hash.
        Assert.True(await service.VerifyFileIntegrityAsync(file.FilePath, file.Sha256Hash));
        // Another date, or an unknown room code, yields an empty list.
        Assert.Empty(await service.GetPresentationFilesForRoomAsync("R-L06-001", "CONF", DateTime.UtcNow.Date.AddDays(1)));
        Assert.Empty(await service.GetPresentationFilesForRoomAsync("R-NONE", "CONF"));

        var line = $"{_pres}|deck.pptx|{file.FileSize}|{file.Sha256Hash}";
        // The manifest hashes one line of id|name|size|hash per file, as UTF-8 with SHA-256.
        // Unlike the lowercase file hashes, it is returned as upper-case hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(line))), await service.GetManifestAsync("R-L06-001", "CONF"));
        // With no files, the manifest is the SHA-256 of empty input.
        Assert.Equal(Convert.ToHexString(SHA256.HashData([])), await service.GetManifestAsync("R-NONE", "CONF"));
    }
}

/*
 * Integration tests for PosterService, each running on its own TestDatabase. The constructor wires
 * repositories, a poster validator, an internal-code service set to server code Local6, and a
 * tracking writer, all sharing one connection factory. The tests then drive the service through
 * several paths: creation with internal codes, ordered author links, status changes, soft delete
 * and undelete, and file upload, checksum and backup handling. Events and people are written
 * straight through repositories. Posters always go through the service, so they get codes and
 * tracking rows.
 */
using System.Security.Cryptography;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Core.Validation;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using FluentValidation;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace EvmeVan.Tests.Core;

public class PosterServiceTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets a fresh database. Every repository
    /// below shares its Factory, so service writes and direct repository reads see the same rows.
    /// </summary>
    private readonly TestDatabase _db = new();
    private readonly ItemRepository _items;
    private readonly PersonRepository _people;
    private readonly ItemParticipantRepository _links;
    private readonly TrackingRepository _tracking;
    private readonly PosterService _service;

    public PosterServiceTests()
    {
        _items = new ItemRepository(_db.Factory);
        _people = new PersonRepository(_db.Factory);
        _links = new ItemParticipantRepository(_db.Factory);
        _tracking = new TrackingRepository(_db.Factory);
        // The same settings object feeds both the code service and the poster service. The
        // assertions expect server code Local6 to appear as the L06 segment of codes such as
        // PO-L06-00001.
        var settings = new AppSettings { ServerCode = "Local6" };
        _service = new PosterService(_items, _people, _links, new PosterDtoValidator(), NullLogger<PosterService>.Instance,
            new InternalCodeService(new EntityMetadataRepository(_db.Factory), Options.Create(settings)),
            appSettings: settings, trackingWriter: new TrackingWriter(_tracking));
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Every poster gets the same fixed start, Unix second 1000, so validation passes. The event
    /// code defaults to CONF, the event seeded in the first test.
    /// </summary>
    private Task<PosterDto> Create(string title, string code = "CONF")
        => _service.CreateAsync(new PosterDto { Title = title, EventCode = code, StartDateTime = DateTimeOffset.FromUnixTimeSeconds(1000) });

    private async Task<Guid> AddPerson(string first, string last)
    {
        // The person is written directly through the repository with a fresh GUID id. The email is
        // derived from the first name, so first names must differ within a test. The id is parsed
        // back to a Guid because the service methods take Guid ids.
        var person = await _people.CreateAsync(new Person { Id = Guid.NewGuid().ToString(), FirstName = first, LastName = last, Email = $"{first}@example.org", Deleted = 0 });
        return Guid.Parse(person.Id!);
    }

    private string WriteFile(string name, string content)
    {
        // Files are written into the database's own folder, so each test's files stay apart.
        var path = Path.Combine(_db.Folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task Poster_crud_with_authors_status_and_internal_code_lookup()
    {
        // The event is inserted directly, not through the service, so it takes no poster code. It
        // only supplies the event id used for per-event counts and statistics.
        var evt = new Item { Id = Guid.NewGuid().ToString(), EventCode = "CONF", EntityType = (int)ItemType.Event, Title = "Conference", Deleted = 0 };
        await _items.CreateAsync(evt);
        var poster = await Create("Cell growth");
        // This poster sits under another event code. It must stay out of the CONF event's totals,
        // yet it is the one row GetAllAsync still returns after the first poster is deleted.
        await Create("Other event poster", "OTHER");
        var id = Guid.Parse(poster.Id!);
        // The first poster created gets sequence 1, padded to 00001.
        Assert.Equal("PO-L06-00001", poster.InternalCodeStr);
        Assert.Equal(poster.Id, (await _service.GetByInternalCodeAsync("PO-L06-00001"))!.Id);

        var coAuthor = await AddPerson("Zed", "Co");
        var author = await AddPerson("Amy", "Main");
        // The co-author is added first with order 2 and the author second with order 1. The sorted
        // author list therefore proves that ordering follows order, not insertion.
        Assert.True(await _service.AddParticipantAsync(id, coAuthor, ItemParticipantType.CoAuthor, order: 2));
        Assert.True(await _service.AddParticipantAsync(id, author, ItemParticipantType.Author, order: 1));
        // The same person in the same role a second time is refused with false rather than an
        // exception.
        Assert.False(await _service.AddParticipantAsync(id, author, ItemParticipantType.Author));
        var read = (await _service.GetByIdAsync(id))!;
        Assert.Equal(new[] { "Amy Main", "Zed Co" }, read.Authors.Select(a => a.FullName));
        // SpeakerName resolves to the order-1 Author, not to the co-author.
        Assert.Equal("Amy Main", read.SpeakerName);

        read.Title = "Cell growth 2";
        var updated = await _service.UpdateAsync(read);
        // Updating the title keeps the existing internal code instead of issuing a new one.
        Assert.Equal(("Cell growth 2", "PO-L06-00001"), (updated.Title, updated.InternalCodeStr));
        var approved = await _service.UpdateStatusAsync(id, PresentationStatus.Approved);
        Assert.Equal(PresentationStatus.Approved, approved.Status);
        Assert.Single(await _service.GetByStatusAsync(PresentationStatus.Approved));
        // Statistics and counts are filtered by event id. The OTHER poster falls outside this
        // event, so each value here is 1.
        Assert.Equal(1, (await _service.GetStatusStatisticsAsync(Guid.Parse(evt.Id)))[PresentationStatus.Approved]);
        Assert.Equal(1, await _service.GetCountAsync(Guid.Parse(evt.Id)));
        Assert.Single(await _service.GetByParticipantAsync(author));

        Assert.True(await _service.RemoveParticipantAsync(id, coAuthor));
        Assert.Single((await _service.GetByIdAsync(id))!.Authors);
        // This is a soft delete. GetByIdAsync then returns null, while GetAllIncludingDeletedAsync
        // still lists the row next to the OTHER poster, for a count of 2.
        Assert.True(await _service.DeleteAsync(id));
        Assert.Null(await _service.GetByIdAsync(id));
        Assert.Single(await _service.GetAllAsync());
        Assert.Equal(2, (await _service.GetAllIncludingDeletedAsync()).Count());
        // The values are sorted alphabetically, so the order of operations is not checked. The two
        // Updated rows come from the title update and the status change. The exact list leaves no
        // room for rows from adding or removing participants.
        var history = (await _tracking.GetByParentEntityIdAsync(poster.Id!)).Select(t => t.Value).OrderBy(v => v);
        Assert.Equal(new[] { "Created", "SoftDeleted", "Updated", "Updated" }, history);
    }

    [Fact]
    public async Task File_upload_validation_checksum_and_backup_restore()
    {
        var poster = await Create("Poster with file");
        var id = Guid.Parse(poster.Id!);
        // The upper-case extension checks that format detection ignores case.
        var path = WriteFile("poster.PDF", "original");

        var withFile = await _service.ProcessFileUploadAsync(id, path, "poster.PDF");
        // The upload stores the local path itself as the web URI.
        Assert.Equal((FileFormat.PDF, path), (withFile.Format, withFile.PresentationFileWebUri));
        // The default algorithm matches SHA-256 and "md5" selects MD5. Both come back as lowercase
        // hex.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData("original"u8)), await _service.CalculateChecksumAsync(path));
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData("original"u8)), await _service.CalculateChecksumAsync(path, "md5"));
        var metadata = await _service.ExtractMetadataAsync(path);
        // FileSize is 8 because "original" is eight bytes in UTF-8.
        Assert.Equal(("poster.PDF", 8L), (metadata["FileName"], metadata["FileSize"]));

        var backup = await _service.CreateBackupAsync(id);
        // The backup sits beside the file, named with the path plus .backup_ and a suffix.
        Assert.StartsWith(path + ".backup_", backup);
        File.WriteAllText(path, "overwritten");
        Assert.True(await _service.RestoreFromBackupAsync(id, backup!));
        Assert.Equal("original", File.ReadAllText(path));
        // Restoring from a path that does not exist returns false instead of throwing.
        Assert.False(await _service.RestoreFromBackupAsync(id, path + ".missing"));
    }

    [Theory]
    [InlineData("notes.txt", true, "Unsupported file format: .txt")]
    [InlineData("absent.pptx", false, "File does not exist.")]
    public async Task Invalid_files_are_rejected(string name, bool exists, string error)
    {
        var poster = await Create("Poster");
        var path = exists ? WriteFile(name, "x") : Path.Combine(_db.Folder, name);

        // Each case must produce exactly one validation error. ProcessFileUploadAsync then throws
        // a ValidationException whose message is that same text.
        Assert.Equal(error, Assert.Single((await _service.ValidateFileAsync(path)).Errors));
        var ex = await Assert.ThrowsAsync<ValidationException>(() => _service.ProcessFileUploadAsync(Guid.Parse(poster.Id!), path, name));
        Assert.Equal(error, ex.Message);
        // An algorithm name other than the default or md5 is rejected with ArgumentException. This
        // check runs in every case of the theory.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.CalculateChecksumAsync(WriteFile("a.pdf", "x"), "CRC32"));
    }

    [Fact]
    public async Task Create_rejects_invalid_poster_and_assigns_no_code()
    {
        // A missing title throws before any code is taken. The next valid poster still gets
        // sequence 1, which shows the counter was not advanced.
        var ex = await Assert.ThrowsAsync<ValidationException>(() => _service.CreateAsync(new PosterDto { EventCode = "CONF", StartDateTime = DateTimeOffset.UtcNow }));
        Assert.Contains("Poster title is required.", ex.Message);
        Assert.Equal("PO-L06-00001", (await Create("Valid")).InternalCodeStr);
    }

    [Fact]
    public async Task Delete_cascades_author_links_and_undelete_restores_them()
    {
        var poster = await Create("Linked poster");
        var id = Guid.Parse(poster.Id!);
        var author = await AddPerson("Bea", "Writer");
        await _service.AddParticipantAsync(id, author, ItemParticipantType.Author, 1);

        await _service.DeleteAsync(id);
        // While the poster is deleted, its author links vanish from the live link query.
        Assert.Empty(await _links.GetByItemIdAsync(poster.Id!));

        // Undelete brings the links back, so the author reappears on the restored poster.
        Assert.True(await _service.UndeleteAsync(id));
        var restored = (await _service.GetByIdAsync(id))!;
        Assert.Equal("Bea Writer", Assert.Single(restored.Authors).FullName);
        // An unknown id returns false.
        Assert.False(await _service.UndeleteAsync(Guid.NewGuid()));
    }
}

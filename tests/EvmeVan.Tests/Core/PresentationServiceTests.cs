/*
 * Tests for PresentationService, run through the ScheduleDb helper. That helper exposes the
 * service as Presentations, repositories for links and tracking, raw item reads, and builders for
 * sessions, presentations and people. Presentations are stored as items of the Presentation entity
 * type. The tests check that lookups reject items of other types, that speaker and author lists
 * come from participant links, and that delete and undelete carry those links along. Other tests
 * cover upload validation, checksums and backups in the helper's database folder, and check that
 * refused creates leave no row behind.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using FluentValidation;

namespace EvmeVan.Tests.Core;

public class PresentationServiceTests : IDisposable
{
    /// <summary>
    /// xUnit creates the class once per test, so each test works on a new ScheduleDb, released by
    /// Dispose.
    /// </summary>
    private readonly ScheduleDb _s = new();

    public void Dispose() => _s.Dispose();

    [Fact]
    public async Task Presentation_crud_over_items()
    {
        var session = await _s.SessionAsync(null, 0, 60, "Morning");
        var created = await _s.PresentationAsync("Deep dive", session.Id);
        var id = Guid.Parse(created.Id);

        // Presentation codes carry a ten-digit sequence, and SessionTitle echoes the parent
        // session's title.
        Assert.Equal(("PE-L06-0000000001", "Morning"), (created.InternalCodeStr, created.SessionTitle));
        Assert.Equal((int)EntityType.Presentation, (await _s.RawAsync(created.Id))!.EntityType);
        Assert.Equal(created.Id, (await _s.Presentations.GetByInternalCodeAsync("PE-L06-0000000001"))!.Id);
        Assert.Single(await _s.Presentations.GetBySessionAsync(Guid.Parse(session.Id)));
        // Search ignores case: DIVE matches "Deep dive".
        Assert.Single(await _s.Presentations.SearchAsync("DIVE"));
        // The session's id returns null, so the lookup filters on the presentation entity type.
        Assert.Null(await _s.Presentations.GetByIdAsync(Guid.Parse(session.Id)));

        created.Title = "Deeper dive";
        created.ExternalId2 = "X2";
        // ExternalId2 and SlideCount must survive the update together with the title.
        created.SlideCount = 12;
        var updated = await _s.Presentations.UpdateAsync(created);
        Assert.Equal(("Deeper dive", "X2", 12), (updated.Title, updated.ExternalId2, updated.SlideCount));
        Assert.Equal("Deeper dive", (await _s.Presentations.GetByIdAsync(id))!.Title);

        var done = await _s.Presentations.UpdateStatusAsync(id, PresentationStatus.Ready);
        // StatusName mirrors the enum member's name.
        Assert.Equal((PresentationStatus.Ready, "Ready"), (done.Status, done.StatusName));
        Assert.Single(await _s.Presentations.GetByStatusAsync(PresentationStatus.Ready));
        Assert.Equal(1, (await _s.Presentations.GetStatusStatisticsAsync())[PresentationStatus.Ready]);

        Assert.True(await _s.Presentations.DeleteAsync(id));
        Assert.Null(await _s.Presentations.GetByIdAsync(id));
        // The count leaves out soft-deleted rows. GetAllIncludingDeletedAsync still returns the
        // row, with IsDeleted set.
        Assert.Equal(0, await _s.Presentations.GetCountAsync());
        Assert.Single(await _s.Presentations.GetAllIncludingDeletedAsync(), p => p.IsDeleted);
        // The values are sorted. The two Updated rows come from UpdateAsync and UpdateStatusAsync.
        var history = (await _s.Tracking.GetByParentEntityIdAsync(created.Id)).Select(t => t.Value).Order();
        Assert.Equal(new[] { "Created", "SoftDeleted", "Updated", "Updated" }, history);
    }

    [Fact]
    public async Task Speakers_and_authors_come_from_participant_links()
    {
        var talk = await _s.PresentationAsync("Talk");
        var id = Guid.Parse(talk.Id);
        var ada = await _s.PersonAsync("Ada", "Lovelace");
        var alan = await _s.PersonAsync("Alan", "Turing");

        // The co-speaker is added first with order 2 and the speaker with order 1. The speaker
        // list must follow order, not insertion.
        Assert.True(await _s.Presentations.AddParticipantAsync(id, Guid.Parse(alan), ItemParticipantType.CoSpeaker, 2));
        Assert.True(await _s.Presentations.AddParticipantAsync(id, Guid.Parse(ada), ItemParticipantType.Speaker, 1));
        // The same person may hold a second, different role. Only a repeat of the same role is
        // refused.
        Assert.True(await _s.Presentations.AddParticipantAsync(id, Guid.Parse(ada), ItemParticipantType.Author));
        Assert.False(await _s.Presentations.AddParticipantAsync(id, Guid.Parse(ada), ItemParticipantType.Speaker));
        // An unknown person, and on the next line an unknown presentation, both yield false
        // instead of throwing.
        Assert.False(await _s.Presentations.AddParticipantAsync(id, Guid.NewGuid(), ItemParticipantType.Speaker));
        Assert.False(await _s.Presentations.AddParticipantAsync(Guid.NewGuid(), Guid.Parse(ada), ItemParticipantType.Speaker));

        var dto = await _s.Presentations.GetByIdAsync(id);
        // Speakers gathers both Speaker and CoSpeaker links, while Authors holds only Author
        // links.
        Assert.Equal(new[] { "Ada Lovelace", "Alan Turing" }, dto!.Speakers.Select(p => p.FullName));
        Assert.Equal(new[] { "Ada Lovelace" }, dto.Authors.Select(p => p.FullName));
        // SpeakerName and SpeakerPhotoUri come from the order-1 speaker.
        Assert.Equal(("Ada Lovelace", "https://example.org/Ada.jpg"), (dto.SpeakerName, dto.SpeakerPhotoUri));
        // GetParticipantsAsync lists the first person once, even though that person holds two
        // roles.
        Assert.Equal(new[] { "Lovelace", "Turing" }, (await _s.Presentations.GetParticipantsAsync(id)).Select(p => p.LastName));
        Assert.Single(await _s.Presentations.GetByParticipantAsync(Guid.Parse(ada)));

        Assert.True(await _s.Presentations.RemoveParticipantAsync(id, Guid.Parse(ada)));
        // One removal drops every role of that person. The speaker and author entries both go, so
        // a second call finds nothing and returns false.
        Assert.False(await _s.Presentations.RemoveParticipantAsync(id, Guid.Parse(ada)));
        dto = await _s.Presentations.GetByIdAsync(id);
        // With the first speaker gone, SpeakerName falls to the remaining co-speaker.
        Assert.Equal(("Alan Turing", 0), (dto!.SpeakerName, dto.Authors.Count));
    }

    [Fact]
    public async Task Delete_and_undelete_carry_the_participant_links()
    {
        var talk = await _s.PresentationAsync("Talk");
        var id = Guid.Parse(talk.Id);
        var ada = await _s.PersonAsync("Ada", "Lovelace");
        await _s.Presentations.AddParticipantAsync(id, Guid.Parse(ada), ItemParticipantType.Speaker);

        Assert.True(await _s.Presentations.DeleteAsync(id));
        // While the presentation is deleted, its links are gone from the live link query.
        Assert.Empty(await _s.Links.GetByItemIdAsync(talk.Id));
        // Deleting an already deleted presentation returns false.
        Assert.False(await _s.Presentations.DeleteAsync(id));

        Assert.True(await _s.Presentations.UndeleteAsync(id));
        Assert.Equal("Ada Lovelace", (await _s.Presentations.GetByIdAsync(id))!.SpeakerName);
        Assert.True(await _s.Presentations.UndeleteAsync(id)); // a live presentation stays live
        // The raw row confirms that Deleted is still 0 after the repeated undelete.
        Assert.Equal(0, (await _s.RawAsync(talk.Id))!.Deleted);
        Assert.False(await _s.Presentations.UndeleteAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Uploaded_files_are_validated_hashed_and_backed_up()
    {
        var talk = await _s.PresentationAsync("Talk");
        var id = Guid.Parse(talk.Id);
        var deck = Path.Combine(_s.Db.Folder, "deck.pptx");
        await File.WriteAllTextAsync(deck, "slides");

        var dto = await _s.Presentations.ProcessFileUploadAsync(id, deck, "deck.pptx");
        // The .pptx extension maps to PowerPointPptx, and the local path becomes the web URI.
        Assert.Equal((FileFormat.PowerPointPptx, deck), (dto.Format, dto.PresentationFileWebUri));
        Assert.Single(await _s.Presentations.GetByFormatAsync(FileFormat.PowerPointPptx));
        Assert.Equal("fd2c8f1dc03ce50ff48749f0a7a1bbf62f03c4960e07db60a4f55fedb3b752b5", await _s.Presentations.CalculateChecksumAsync(deck));
        Assert.Equal("f4d5c52946e476c66dfc36433c82aa78", await _s.Presentations.CalculateChecksumAsync(deck, "md5"));

        // The backup is taken before the overwrite, so restoring brings back the first content.
        var backup = await _s.Presentations.CreateBackupAsync(id);
        await File.WriteAllTextAsync(deck, "changed");
        Assert.True(await _s.Presentations.RestoreFromBackupAsync(id, backup!));
        Assert.Equal("slides", await File.ReadAllTextAsync(deck));

        var text = Path.Combine(_s.Db.Folder, "notes.txt");
        await File.WriteAllTextAsync(text, "x");
        // A .txt file fails validation, and the upload throws instead of storing it.
        Assert.False((await _s.Presentations.ValidateFileAsync(text)).IsValid);
        await Assert.ThrowsAsync<ValidationException>(() => _s.Presentations.ProcessFileUploadAsync(id, text, "notes.txt"));
    }

    [Theory]
    [InlineData("", null, "Presentation title is required.")]
    [InlineData("Talk", -5L, "End date/time must be equal to or after the start date/time.")]
    [InlineData("Talk", 780L, "Presentation duration must be between 1 second and 12 hours.")]
    public async Task Invalid_presentations_are_refused(string title, long? endMinutes, string message)
    {
        // With endMinutes read as minutes, -5 puts the end before the start. 780 is 13 hours, past
        // the 12-hour limit.
        var dto = new PresentationDto { Title = title, EventCode = "CONF", StartDateTime = ScheduleDb.At(0), EndDateTime = endMinutes.HasValue ? ScheduleDb.At(endMinutes.Value) : null };
        var ex = await Assert.ThrowsAsync<ValidationException>(() => _s.Presentations.CreateAsync(dto));
        Assert.Contains(message, ex.Message);
        // A refused create leaves no row at all, not even a deleted one.
        Assert.Empty(await _s.Presentations.GetAllIncludingDeletedAsync());
    }

    [Fact]
    public async Task Update_and_status_need_an_existing_presentation()
    {
        var dto = new PresentationDto { Id = Guid.NewGuid().ToString(), Title = "T", EventCode = "CONF", StartDateTime = ScheduleDb.At(0), PresentationFileWebUri = "deck.pptx" };
        // A bare file name is not accepted as a URL. ValidateAsync reports this as one error
        // instead of throwing.
        Assert.Contains("valid URL", (await _s.Presentations.ValidateAsync(dto, true)).Errors.Single());
        dto.PresentationFileWebUri = null;
        // With the URI cleared the DTO is valid, so the exception comes from the id not existing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Presentations.UpdateAsync(dto));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _s.Presentations.UpdateStatusAsync(Guid.NewGuid(), PresentationStatus.Ready));
    }
}

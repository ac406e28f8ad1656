/*
 * Calls Core's import, presentation, person, preview and poster services as the running server
 * resolves them, without HTTP. ImportFlatAsync joins CSV-style lines with newlines and imports
 * them for event CONF. PresentationAsync then finds the stored row by title, so titles must not
 * repeat within the class's shared database. The tests cover day-first dates, speakers with only a
 * first name, the validation flag in a speaker's agenda, and edits of a presentation and a poster
 * that already have a file.
 */
using System.Text;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;

namespace EvmeVan.Tests.Server;

/// <summary>Flat import, the speaker's agenda and edits of items with a file, through Core's services as the server builds them.</summary>
public class ServerServiceTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;

    public ServerServiceTests(ServerFactory server) => _server = server;

    /// <summary>
    /// The first line is the header naming entity and field for each column.
    /// </summary>
    private Task<FlatImportResultDto> ImportFlatAsync(params string[] lines) => _server.Get<IImportService>().ImportFlatAsync(
        new FlatImportRequestDto { EventCode = "CONF", FileContent = Encoding.UTF8.GetBytes(string.Join("\n", lines)) });

    private async Task<PresentationDto> PresentationAsync(string title) =>
        (await _server.Get<IPresentationService>().GetAllAsync()).Single(p => p.Title == title);

    [Fact]
    public async Task Flat_import_validates_day_first_dates_as_it_stores_them()
    {
        // Read day-first, 01/06/2024 23:00 is 1 June and the end is 2 June 01:00, so the talk
        // crosses midnight and its end still follows its start.
        var result = await ImportFlatAsync("Presentation.Title,Presentation.StartDateTime,Presentation.EndDateTime",
            "Night talk,01/06/2024 23:00,02/06/2024 01:00");

        Assert.Equal(0, result.TotalRowErrors);
        var talk = await PresentationAsync("Night talk");
        Assert.Equal((new DateTimeOffset(2024, 6, 1, 23, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 6, 2, 1, 0, 0, TimeSpan.Zero)),
            (talk.StartDateTime, talk.EndDateTime));
    }

    [Fact]
    public async Task Flat_import_keeps_and_links_each_speaker_without_email_or_external_id()
    {
        // Neither row has an email or external id, yet both persons must be stored rather than
        // merged or dropped.
        var result = await ImportFlatAsync("Presentation.Title,Person.FirstName", "Talk by Nia,Nia", "Talk by Oto,Oto");

        Assert.Equal(2, result.Results["Person"].Imported);
        foreach (var name in new[] { "Nia", "Oto" })
        {
            var talk = await PresentationAsync("Talk by " + name);
            // Each talk has exactly one participant, and that participant's first name matches its
            // own row.
            Assert.Equal(name, Assert.Single(await _server.Get<IPresentationService>().GetParticipantsAsync(Guid.Parse(talk.Id!))).FirstName);
        }
    }

    [Fact]
    public async Task Agenda_shows_a_new_presentation_unvalidated_until_it_is_validated()
    {
        var person = await _server.Get<IPersonService>().CreateAsync(new PersonDto { FirstName = "Ann", Email = "ann@example.org" });
        var presentations = _server.Get<IPresentationService>();
        var talk = await presentations.CreateAsync(new PresentationDto { Title = "Unchecked", EventCode = "CONF", StartDateTime = DateTimeOffset.UtcNow });
        await presentations.AddParticipantAsync(Guid.Parse(talk.Id!), Guid.Parse(person.Id!), ItemParticipantType.Speaker);
        var preview = _server.Get<IPreviewService>();

        // A presentation that has just been created shows in the speaker's agenda as not yet
        // validated.
        Assert.False(Assert.Single(await preview.GetEnrichedScheduleAsync(Guid.Parse(person.Id!), "CONF")).IsValidated);
        await preview.ValidatePresentationAsync(Guid.Parse(talk.Id!), "operator");
        Assert.True(Assert.Single(await preview.GetEnrichedScheduleAsync(Guid.Parse(person.Id!), "CONF")).IsValidated);
    }

    [Fact]
    public async Task Presentations_and_posters_with_a_file_can_still_be_edited()
    {
        var s = await _server.ScheduleAsync();
        var presentations = _server.Get<IPresentationService>();
        var uploaded = await presentations.GetByIdAsync(Guid.Parse(s.PresentationId));
        uploaded.Title = "Opening (final)";
        // For a presentation with an uploaded file, the updated web URI is the preview
        // current-file route.
        Assert.Equal($"/api/preview/file/{s.PresentationId}/current", (await presentations.UpdateAsync(uploaded)).PresentationFileWebUri);

        var path = Path.Combine(_server.Folder, "poster.pdf");
        await File.WriteAllTextAsync(path, "poster");
        var posters = _server.Get<IPosterService>();
        var poster = await posters.CreateAsync(new PosterDto { Title = "Poster", EventCode = "CONF", StartDateTime = DateTimeOffset.UtcNow });
        // The poster file is given by a local path in the fixture's folder, not uploaded over
        // HTTP.
        var withFile = await posters.ProcessFileUploadAsync(Guid.Parse(poster.Id!), path, "poster.pdf");
        withFile.Title = "Poster (final)";
        // After the edit, the poster's web URI is still the local path it was given.
        Assert.Equal(path, (await posters.UpdateAsync(withFile)).PresentationFileWebUri);
    }
}

/*
 * Checks the room-facing endpoints against the fixture's seeded schedule: the room file manifest
 * and download, room data, preview upload and signage data. ScheduleAsync returns the same seeded
 * data to every test in the class, so all of them share one room, one session and one pair of
 * presentations. Some tests add their own data, such as a late presentation or a second speaker.
 * The last test joins a SignalR room group over long polling and waits for a room-state broadcast.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace EvmeVan.Tests.Server;

/// <summary>Room files, room and signage data, preview upload and room-state broadcasts.</summary>
public class ScheduleEndpointTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly HttpClient _http;

    public ScheduleEndpointTests(ServerFactory server)
    {
        _server = server;
        _http = server.CreateClient();
    }

    [Fact]
    public async Task Room_manifest_lists_the_uploaded_file_and_its_download_matches_the_hash()
    {
        var s = await _server.ScheduleAsync();

        var manifest = await _http.GetFromJsonAsync<JsonElement>($"/api/filesync/room/{s.RoomCode}?eventCode=CONF");
        // Only the presentation with an uploaded file appears in the manifest.
        var item = Assert.Single(manifest.EnumerateArray());
        Assert.Equal(s.PresentationId, item.GetProperty("presentationId").GetGuid().ToString());
        Assert.Equal("Opening Talk.pptx", item.GetProperty("fileName").GetString());
        // The size must equal the byte count the fixture uploaded.
        Assert.Equal(ServerFactory.Talk.Length, item.GetProperty("fileSize").GetInt64());

        var bytes = await _http.GetByteArrayAsync($"/api/filesync/download/{s.PresentationId}");
        // Compared ignoring case because Sha256 returns upper-case hex.
        Assert.Equal(item.GetProperty("sha256Hash").GetString(), ServerFactory.Sha256(bytes), ignoreCase: true);
    }

    [Fact]
    public async Task Roomdata_gives_the_event_and_which_presentations_have_a_file()
    {
        var s = await _server.ScheduleAsync();

        var data = await _http.GetFromJsonAsync<JsonElement>($"/api/views/roomdata?roomCode={s.RoomCode}");

        Assert.Equal("CONF", data.GetProperty("eventCode").GetString());
        // Maps each presentation id to its fileLoaded flag so both presentations can be checked.
        var presentations = Assert.Single(data.GetProperty("sessions").EnumerateArray()).GetProperty("presentations").EnumerateArray()
            .ToDictionary(p => p.GetProperty("id").GetString()!, p => p.GetProperty("fileLoaded").GetBoolean());
        Assert.True(presentations[s.PresentationId]);
        Assert.False(presentations[s.EmptyPresentationId]);
    }

    [Fact]
    public async Task Preview_upload_of_a_pdf_becomes_the_current_file_and_its_server_path()
    {
        // This presentation is outside the shared session, so uploading to it does not change the
        // schedule other tests read.
        var presentation = await _server.Get<IPresentationService>().CreateAsync(new PresentationDto { Title = "Late talk", EventCode = "CONF", StartDateTime = DateTimeOffset.UtcNow });
        var deck = "a PDF uploaded from the preview room"u8.ToArray();

        using var upload = await _http.PostAsync($"/api/preview/upload/{presentation.Id}?eventCode=CONF", ServerFactory.Form("file", "Final.pdf", deck));
        upload.EnsureSuccessStatusCode();

        using var current = await _http.GetAsync($"/api/preview/file/{presentation.Id}/current");
        Assert.Equal(deck, await current.Content.ReadAsByteArrayAsync());
        // Uses the encoded FileNameStar when present, otherwise the plain FileName.
        Assert.Equal("Final.pdf", current.Content.Headers.ContentDisposition!.FileNameStar ?? current.Content.Headers.ContentDisposition.FileName);
        // The server runs in the same process, so the path it reports can be read directly from
        // disk.
        var path = (await _http.GetFromJsonAsync<JsonElement>($"/api/preview/file/{presentation.Id}/localpath")).GetProperty("path").GetString();
        Assert.Equal(deck, await File.ReadAllBytesAsync(path!));
        // The file is stored under the name pres.pdf, not under the uploaded name Final.pdf.
        Assert.Equal("pres.pdf", Path.GetFileName(path));
    }

    [Fact]
    public async Task Room_state_change_reaches_the_room_group_and_signage_lists_the_room_sessions()
    {
        var s = await _server.ScheduleAsync();
        // Grace becomes a second speaker on the presentation without a file, so signage lists two
        // speakers for the session.
        var grace = await _server.Get<IPersonService>().CreateAsync(new PersonDto { FirstName = "Grace", LastName = "Hopper", Email = "grace@example.org" });
        await _server.Get<IPresentationService>().AddParticipantAsync(Guid.Parse(s.EmptyPresentationId), Guid.Parse(grace.Id!), ItemParticipantType.Speaker);
        var received = new TaskCompletionSource<(string Room, string Event)>();
        // Long polling is used because its requests go through the HttpMessageHandler, which here
        // is the TestServer's in-memory handler.
        await using var display = new HubConnectionBuilder()
            .WithUrl(new Uri(_server.Server.BaseAddress, "hubs/room"), HttpTransportType.LongPolling,
                o => o.HttpMessageHandlerFactory = _ => _server.Server.CreateHandler())
            .Build();
        // The handler is registered before StartAsync so that no broadcast can arrive before it
        // exists.
        display.On<string, string>("RoomStateChanged", (room, ev) => received.TrySetResult((room, ev)));
        await display.StartAsync();
        await display.InvokeAsync("JoinRoom", s.RoomCode);

        var roomState = _server.Get<IRoomStateService>();
        await roomState.GetOrCreateAsync(s.RoomCode, "CONF");
        // Setting the current presentation is the change the test expects to be broadcast to the
        // room group.
        await roomState.UpdateCurrentPresentationAsync(s.RoomCode, s.PresentationId, s.SpeakerId, "CONF", "SERVER01");

        // Fails after ten seconds instead of hanging if no broadcast arrives.
        Assert.Equal((s.RoomCode, "CONF"), await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(s.PresentationId, (await roomState.GetByRoomCodeAsync(s.RoomCode))!.CurrentPresentationId);
        var signage = await _http.GetFromJsonAsync<JsonElement>($"/api/views/signagedata?roomId={s.RoomCode}");
        Assert.Equal("CONF", signage.GetProperty("eventCode").GetString());
        var session = Assert.Single(signage.GetProperty("sessions").EnumerateArray());
        Assert.Equal("Keynote", session.GetProperty("title").GetString());
        Assert.True(session.GetProperty("isCurrent").GetBoolean());
        // Ada comes from the override speaker name on Opening and Grace from the participant added
        // above.
        Assert.Equal("Ada Lovelace, Grace Hopper", session.GetProperty("speakers").GetString());
        // Signage looked up by event code instead of room still includes the seeded session.
        var byEvent = await _http.GetFromJsonAsync<JsonElement>("/api/views/signagedata?eventCode=CONF");
        Assert.Contains(byEvent.GetProperty("sessions").EnumerateArray(), x => x.GetProperty("id").GetString() == s.SessionId);
    }
}

/*
 * Drives station media, the server-to-server hub calls and error answers of the in-process server.
 * ServerClients adapts the fixture into an IHttpClientFactory, so a real CloudHubClient sends its
 * requests to the test server. The theory tests check that lookups of unknown rooms, client
 * versions, presentations or media answer 404. They also check that a preview upload without a
 * "file" part answers 400, whether or not the body is multipart.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvmeVan.Tests.Server;

/// <summary>Station media, the sync calls of another server's CloudHubClient, and error answers.</summary>
public class HubEndpointTests : IClassFixture<ServerFactory>
{
    private readonly ServerFactory _server;
    private readonly HttpClient _http;

    public HubEndpointTests(ServerFactory server)
    {
        _server = server;
        _http = server.CreateClient();
    }

    /// <summary>
    /// Ignores the client name and hands out an in-memory client of the fixture for every request.
    /// </summary>
    private sealed class ServerClients(ServerFactory server) : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => server.CreateClient();
    }

    [Fact]
    public async Task Station_media_resolves_to_a_uri_serving_the_stored_bytes()
    {
        var logo = "png bytes of the event logo"u8.ToArray();
        await _server.Get<IStationMediaService>().SetAsync("CONF", "ev1", EntityType.Event, StationMediaSlot.RoomLogo, "logo.png", new MemoryStream(logo));

        // Resolving media for CONF must give exactly the one entry just stored in the RoomLogo
        // slot.
        var entry = Assert.Single((await _http.GetFromJsonAsync<JsonElement>("/api/stationmedia/resolve?eventCode=CONF")).EnumerateArray());
        Assert.Equal(("RoomLogo", "logo.png"), (entry.GetProperty("slotName").GetString(), entry.GetProperty("fileName").GetString()));

        // The URI comes from the resolve answer as it is; the hash is compared ignoring case
        // because Sha256 returns upper-case hex.
        using var file = await _http.GetAsync(entry.GetProperty("uri").GetString());
        Assert.Equal("image/png", file.Content.Headers.ContentType!.MediaType);
        Assert.Equal(entry.GetProperty("sha256").GetString(), ServerFactory.Sha256(await file.Content.ReadAsByteArrayAsync()), ignoreCase: true);
    }

    [Fact]
    public async Task Cloud_hub_client_lists_checks_and_subscribes_to_events()
    {
        // End minus start is 172,800 seconds, so the event lasts two days.
        await _server.Get<IEventService>().CreateAsync(new EventDto
        {
            EventCode = "CARD24", Title = "Cardio Days", TimeZone = "UTC", IsActive = true,
            StartDateTimeUnixUTC = 1_900_000_000, EndDateTimeUnixUTC = 1_900_172_800
        });
        var hub = new CloudHubClient(new ServerClients(_server), NullLogger<CloudHubClient>.Instance);
        // Matches the base address of the fixture's clients.
        const string url = "http://localhost";

        // The ?? [] turns a null answer into a failed Contains instead of a null reference.
        Assert.Contains(await hub.GetEventsAsync(url) ?? [], e => e.EventCode == "CARD24");
        Assert.True(await hub.CheckEventCodeAsync(url, "CARD24"));
        Assert.False(await hub.CheckEventCodeAsync(url, "NOPE24"));

        // Subscribing twice both return true, so a repeated subscription is accepted.
        Assert.True(await hub.SubscribeToEventAsync(url, "EDGE1", "CARD24"));
        Assert.True(await hub.SubscribeToEventAsync(url, "EDGE1", "CARD24"));
        Assert.True(await _server.Get<IServerEventAssignmentService>().IsServerAssignedToEventAsync("EDGE1", "CARD24"));
        // The first unsubscribe removes the assignment; the second finds nothing and returns
        // false.
        Assert.True(await hub.UnsubscribeFromEventAsync(url, "EDGE1", "CARD24"));
        Assert.False(await hub.UnsubscribeFromEventAsync(url, "EDGE1", "CARD24"));
        Assert.False(await _server.Get<IServerEventAssignmentService>().IsServerAssignedToEventAsync("EDGE1", "CARD24"));
    }

    /// <summary>
    /// Each URL names a room, platform, version, presentation or media file that the tests never
    /// create.
    /// </summary>
    [Theory]
    [InlineData("/api/views/roomdata?roomCode=NOPE")]
    [InlineData("/api/views/signagedata?roomId=NOPE")]
    [InlineData("/api/client/version/osx-arm64")]
    [InlineData("/api/client/download/win-x64/9.9.9")]
    [InlineData("/api/filesync/download/8b0c1c4e-0000-4000-8000-000000000001")]
    [InlineData("/api/preview/file/8b0c1c4e-0000-4000-8000-000000000001/current")]
    [InlineData("/api/preview/file/8b0c1c4e-0000-4000-8000-000000000001/localpath")]
    [InlineData("/api/stationmedia/CONF/0000.png")]
    public async Task Unknown_room_version_presentation_or_media_is_not_found(string url)
    {
        using var response = await _http.GetAsync(url);
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Upload_without_a_file_part_is_a_bad_request(bool multipart)
    {
        // The multipart body carries its file under the part name "other", and the other body is
        // plain JSON, so neither has a "file" part.
        HttpContent body = multipart ? ServerFactory.Form("other", "a.pdf", [1, 2]) : new StringContent("{}");
        using var response = await _http.PostAsync("/api/preview/upload/8b0c1c4e-0000-4000-8000-000000000001?eventCode=CONF", body);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}

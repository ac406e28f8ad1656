/*
 * Hosts the real server in memory through WebApplicationFactory and points its database and file
 * storage at a fresh temp folder. It gives tests helpers to resolve services, hash bytes and build
 * multipart uploads. The schedule is seeded on the first ScheduleAsync call, and the same task is
 * returned after that, so the tests of one class share it. SeedScheduleAsync creates its rows
 * through the services and then uploads the talk through the HTTP preview endpoint. Disposal shuts
 * the host down first, then clears the SQLite pools so the database file is released before the
 * folder is deleted.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Services;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace EvmeVan.Tests.Server;

/// <summary>
/// The real server (its Program) over a temp data folder of its own; one per test class. Its
/// schedule is a room with today's session holding a presentation with an uploaded file and one
/// without, plus a speaker.
/// </summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    public static readonly byte[] Talk = "slides of the opening talk"u8.ToArray();
    /// <summary>
    /// Holds the seeding task once started, so later callers await the same result.
    /// </summary>
    private Task<Schedule>? _schedule;

    public string Folder { get; } = Directory.CreateTempSubdirectory("evmevan-server-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // These settings replace the server's own paths, so each fixture works only inside its own
        // folder.
        builder.UseSetting("DatabaseSettings:BasePath", Path.Combine(Folder, "data"));
        builder.UseSetting("FileStorageSettings:BasePath", Path.Combine(Folder, "storage"));
    }

    /// <summary>A service as the server registers it, from a scope of its own.</summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    /// <summary>
    /// A faulted seeding task stays cached, so every later call rethrows the same error.
    /// </summary>
    public Task<Schedule> ScheduleAsync() => _schedule ??= SeedScheduleAsync();

    /// <summary>
    /// Upper-case hex, so tests compare these hashes with server values ignoring case.
    /// </summary>
    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// The part argument is the form field name the server looks up; the upload endpoint expects
    /// "file".
    /// </summary>
    public static MultipartFormDataContent Form(string part, string fileName, byte[] data)
    {
        var content = new ByteArrayContent(data);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        return new MultipartFormDataContent { { content, part, fileName } };
    }

    private async Task<Schedule> SeedScheduleAsync()
    {
        // One timestamp is used for the session and both presentations, so the session runs from
        // now for an hour and counts as current.
        var now = DateTimeOffset.UtcNow;
        var room = await Get<IRoomService>().CreateAsync(new RoomDto { Title = "Hall A", EventCode = "CONF", IsActive = true });
        var session = await Get<ISessionService>().CreateAsync(new SessionDto
        {
            Title = "Keynote", EventCode = "CONF", RoomId = room.Id!, StartDateTime = now, EndDateTime = now.AddHours(1), IsActive = true
        });
        var presentations = Get<IPresentationService>();
        var withFile = await presentations.CreateAsync(new PresentationDto { Title = "Opening", EventCode = "CONF", SessionId = session.Id, StartDateTime = now, OverrideSpeakerName = "Ada Lovelace" });
        var withoutFile = await presentations.CreateAsync(new PresentationDto { Title = "Q&A", EventCode = "CONF", SessionId = session.Id, StartDateTime = now });
        var speaker = await Get<IPersonRepository>().CreateAsync(new Person { Id = Guid.NewGuid().ToString(), FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.org" });

        // The file is uploaded over HTTP, so storage, hashing and the file link are all done by
        // the server's own code.
        using var upload = await CreateClient().PostAsync($"/api/preview/upload/{withFile.Id}?eventCode=CONF", Form("file", "Opening Talk.pptx", Talk));
        upload.EnsureSuccessStatusCode();
        // The room's InternalCodeStr is the code the room endpoints take.
        return new Schedule(room.InternalCodeStr!, session.Id, withFile.Id!, withoutFile.Id!, speaker.Id!);
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // deletion fail.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

public sealed record Schedule(string RoomCode, string SessionId, string PresentationId, string EmptyPresentationId, string SpeakerId);

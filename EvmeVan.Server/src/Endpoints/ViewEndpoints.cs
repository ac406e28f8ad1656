/*
 * Builds the JSON that room displays and signage screens read. The roomdata route resolves a room
 * by code and walks its sessions in start order. For each session it lists the presentations with
 * their speaker and image fields and whether the current version's file is on this server's disk.
 * The signagedata route settles on an event code and hands it, with the room code, to the signage
 * service for today's sessions. Both routes answer 404 when the room or event cannot be found.
 */
using EvmeVan.Core.Services;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Server.Endpoints;

/// <summary>
/// Display data: a room's sessions with their presentations (RoomFileCacheService,
/// DisplayCacheService) and today's signage (DisplayCacheService).
/// </summary>
public static class ViewEndpoints
{
    public static void MapViewEndpoints(this IEndpointRouteBuilder app)
    {
        // fileLoaded: the presentation's current version has its file on disk.
        app.MapGet("/api/views/roomdata", async (string roomCode, IRoomService rooms, ISessionService sessions,
            IPresentationService presentations, IItemVersionRepository versions, CancellationToken ct) =>
        {
            // An unknown room code ends with 404 before any session lookup.
            var room = await rooms.GetByRoomCodeAsync(roomCode, ct);
            if (room == null)
                return Results.NotFound();

            var sessionData = new List<object>();
            // The room and session Ids are strings parsed to Guid here, and sessions are sorted by
            // their Unix UTC start so the display gets them in time order.
            foreach (var session in (await sessions.GetByRoomAsync(Guid.Parse(room.Id!), ct)).OrderBy(s => s.StartDateTimeUnixUTC))
            {
                var presentationData = new List<object>();
                foreach (var p in await presentations.GetBySessionAsync(Guid.Parse(session.Id), ct))
                {
                    // One version lookup is made per presentation, so the number of queries grows
                    // with the presentations in the room.
                    var current = await versions.GetCurrentVersionAsync(p.Id!);
                    presentationData.Add(new
                    {
                        id = p.Id,
                        title = p.Title,
                        speakerName = p.EffectiveSpeakerName,
                        photoUri = p.SpeakerPhotoUri,
                        thumbnailUri = p.ThumbnailWebUri,
                        startDateTime = p.StartDateTime,
                        fileLoaded = current?.FilePath != null && File.Exists(current.FilePath)
                    });
                }

                sessionData.Add(new
                {
                    id = session.Id,
                    title = session.Title,
                    startDateTime = session.StartDateTime,
                    endDateTime = session.EndDateTime,
                    presentations = presentationData
                });
            }

            // roomCode echoes the query value, and roomName is the room's title.
            return Results.Ok(new { eventCode = room.EventCode, roomCode, roomName = room.Title, sessions = sessionData });
        });

        // With a room code only, the event is the room's.
        app.MapGet("/api/views/signagedata", async (string? eventCode, string? roomId, IRoomService rooms,
            ISignageService signage, CancellationToken ct) =>
        {
            // An explicit event code wins, and the room lookup runs only when it is blank and a
            // room code is present; an unknown room leaves the event code null.
            if (string.IsNullOrWhiteSpace(eventCode) && !string.IsNullOrWhiteSpace(roomId))
                eventCode = (await rooms.GetByRoomCodeAsync(roomId, ct))?.EventCode;
            // Still blank after the fallback, because no codes were given or the room is unknown,
            // gives 404.
            if (string.IsNullOrWhiteSpace(eventCode))
                return Results.NotFound();

            // A missing room code is passed as an empty string.
            var sessions = await signage.GetTodaySessionsAsync(roomId ?? "", eventCode, ct);
            return Results.Ok(new { eventCode, roomCode = roomId, sessions });
        });
    }
}

/*
 * Maps the presentation-file and station-media routes. Two download routes share CurrentFileAsync,
 * which looks up a presentation's current version and streams its stored FilePath. Uploads read
 * the multipart "file" part and hand it to IPreviewService together with the presentations folder.
 * Content types come from the version record or, failing that, from the file extension through one
 * shared provider.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data.Repositories;
using Microsoft.AspNetCore.StaticFiles;

namespace EvmeVan.Server.Endpoints;

/// <summary>
/// Presentation files: the room manifest and download (FileCacheService), the current file and its
/// server path and the upload (PreviewFileService, LocalFileUploadService), and station media
/// (StationMediaCacheService).
/// </summary>
public static class FileEndpoints
{
    /// <summary>
    /// Maps file extensions to MIME types; it is created once and shared by every request.
    /// </summary>
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void MapFileEndpoints(this IEndpointRouteBuilder app)
    {
        // eventCode is a required query parameter, while roomCode comes from the route.
        app.MapGet("/api/filesync/room/{roomCode}", async (string roomCode, string eventCode, IFileSyncService fileSync, CancellationToken ct) =>
            (await fileSync.GetPresentationFilesForRoomAsync(roomCode, eventCode, cancellationToken: ct)).Select(f => new
            {
                presentationId = f.PresentationId,
                fileName = f.FileName,
                sha256Hash = f.Sha256Hash,
                fileSize = f.FileSize
            }));

        // Both this route and the preview "current" route go through CurrentFileAsync, so they
        // return identical responses.
        app.MapGet("/api/filesync/download/{presentationId}", (string presentationId, IItemVersionRepository versions) =>
            CurrentFileAsync(presentationId, versions));

        app.MapGet("/api/preview/file/{presentationId}/current", (string presentationId, IItemVersionRepository versions) =>
            CurrentFileAsync(presentationId, versions));

        app.MapGet("/api/preview/file/{presentationId}/localpath", async (string presentationId, IItemVersionRepository versions) =>
        {
            // FilePath is checked on disk exactly as stored, with no base folder applied.
            var current = await versions.GetCurrentVersionAsync(presentationId);
            return current?.FilePath != null && File.Exists(current.FilePath)
                ? Results.Ok(new { path = current.FilePath })
                : Results.NotFound();
        });

        // The guid route constraint means that a non-GUID id matches no route at all rather than
        // reaching this handler.
        app.MapPost("/api/preview/upload/{presentationId:guid}", async (Guid presentationId, string eventCode, HttpRequest request,
            IPreviewService preview, FileStorageSettings files, CancellationToken ct) =>
        {
            // Both a request that is not a form and a form without a "file" part lead to the 400
            // response.
            var file = request.HasFormContentType ? (await request.ReadFormAsync(ct)).Files["file"] : null;
            if (file == null)
                return Results.BadRequest(new { error = "A multipart part named \"file\" is required." });

            // The upload stream is disposed after UploadFileAsync completes.
            await using var stream = file.OpenReadStream();
            var version = await preview.UploadFileAsync(presentationId, eventCode, file.FileName, stream, file.ContentType,
                request.HttpContext.Connection.RemoteIpAddress?.ToString(), files.GetPresentationsFullPath(), ct);
            return Results.Ok(version);
        });

        // roomId and sessionId are optional, and the service's result is returned as the response.
        app.MapGet("/api/stationmedia/resolve", async (string eventCode, string? roomId, string? sessionId,
            IStationMediaService stationMedia, CancellationToken ct) =>
            await stationMedia.ResolveAsync(eventCode, roomId, sessionId, ct));

        // The handler asks for the concrete StationMediaService, because GetMediaDirectory is
        // called on it.
        app.MapGet("/api/stationmedia/{eventCode}/{name}", (string eventCode, string name, StationMediaService stationMedia) =>
        {
            // Path.GetFileName keeps only the last segment of name before it is combined with the
            // event's media directory.
            var path = Path.Combine(stationMedia.GetMediaDirectory(eventCode), Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, ContentTypeOf(path)) : Results.NotFound();
        });
    }

    /// <summary>
    /// Returns a 404 when there is no current version, its FilePath is null, or the file is
    /// missing. Otherwise it streams the file.
    /// </summary>
    private static async Task<IResult> CurrentFileAsync(string presentationId, IItemVersionRepository versions)
    {
        var current = await versions.GetCurrentVersionAsync(presentationId);
        if (current?.FilePath == null || !File.Exists(current.FilePath))
            return Results.NotFound();

        // The stored ContentType is used first, then one looked up from the extension, such as
        // application/pdf for ".pdf". The stored FileName is preferred over the name on disk.
        return Results.File(current.FilePath, current.ContentType ?? ContentTypeOf(current.FilePath),
            current.FileName ?? Path.GetFileName(current.FilePath));
    }

    /// <summary>
    /// Falls back to application/octet-stream for unknown extensions.
    /// </summary>
    private static string ContentTypeOf(string path)
        => ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";
}

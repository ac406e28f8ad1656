/*
 * Three GET routes serve client releases from IClientVersionRepository. The latest-version route
 * builds a download URL pointing at the third route, which resolves the file on disk, logs the
 * download and streams the file.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Server.Endpoints;

/// <summary>
/// Client update: latest version, version list and download (UpdateService on the client).
/// A version's FilePath is taken relative to the files folder unless it is absolute.
/// </summary>
public static class ClientEndpoints
{
    public static void MapClientEndpoints(this IEndpointRouteBuilder app)
    {
        app.MapGet("/api/client/version/{platform}", async (string platform, HttpRequest request,
            IClientVersionRepository versions, CancellationToken ct) =>
        {
            var latest = await versions.GetLatestActiveVersionAsync(platform, "release", ct);
            if (latest == null)
                return Results.NotFound();

            return Results.Ok(new
            {
                version = latest.Version,
                sha256Hash = latest.Sha256Hash,
                downloadUrl = $"{request.Scheme}://{request.Host}/api/client/download/{platform}/{latest.Version}",
                releaseNotes = latest.ReleaseNotes
            });
        });

        // Here platform binds from the query string, and because it is a non-nullable string it
        // must be supplied. Inactive versions are listed too, with isActive showing their state.
        app.MapGet("/api/client/versions", async (string platform, IClientVersionRepository versions, CancellationToken ct) =>
            (await versions.GetAllAsync(platform, ct)).Select(v => new
            {
                version = v.Version,
                sha256Hash = v.Sha256Hash,
                isActive = v.IsActive,
                releasedDateUtc = v.ReleasedDateUtc,
                releaseNotes = v.ReleaseNotes
            }));

        app.MapGet("/api/client/download/{platform}/{version}", async (string platform, string version, HttpContext http,
            IClientVersionRepository versions, FileStorageSettings files, CancellationToken ct) =>
        {
            var release = await versions.GetByPlatformAndVersionAsync(platform, version, ct);
            // An unknown version, a null FilePath and a file that is missing on disk all lead to
            // the same 404.
            var path = release?.FilePath == null ? null : Path.Combine(files.GetFilesBasePath(), release.FilePath);
            if (path == null || !File.Exists(path))
                return Results.NotFound();

            // The download is recorded only after the file is found and before it is streamed. The
            // client IP may be null.
            await versions.RecordDownloadAsync(release!.Id, http.Connection.RemoteIpAddress?.ToString(),
                http.Request.Headers.UserAgent.ToString(), ct);
            // The file is sent as generic binary under its own file name.
            return Results.File(path, "application/octet-stream", Path.GetFileName(path));
        });
    }
}

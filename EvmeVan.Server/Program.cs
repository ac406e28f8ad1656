/*
 * Starts the server: it registers services, creates the database and storage folders, serves
 * stored files, maps the two SignalR hubs and the API endpoints, then runs.
 */
using EvmeVan.Core.Configuration;
using EvmeVan.Data;
using EvmeVan.Server;
using EvmeVan.Server.Endpoints;
using EvmeVan.Server.Hubs;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddEvmeVan(builder.Configuration, builder.Environment.ContentRootPath);

var app = builder.Build();

// These steps run before app.Run, so the database and folders exist before the first request
// arrives.
var database = app.Services.GetRequiredService<DatabaseSettings>();
database.EnsureDirectoryExists();
DatabaseMigration.EnsureDatabaseExists(database.GetConnectionString());
var files = app.Services.GetRequiredService<FileStorageSettings>();
files.EnsureDirectoriesExist();

// Photos and thumbnails named "/files/..." live under the file storage folder.
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(files.BasePath), RequestPath = "/files" });

app.MapHub<RoomHub>("/hubs/room");
app.MapHub<SyncHub>("/hubs/sync");
app.MapClientEndpoints();
app.MapFileEndpoints();
app.MapViewEndpoints();
app.MapSyncEndpoints();

// Blocks until the host shuts down.
app.Run();

public partial class Program
{
}

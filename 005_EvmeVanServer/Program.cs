using EvmeVan.Core.Configuration;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Connectors;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data;
using EvmeVan.Server.Endpoints;
using EvmeVan.Server.Hubs;
using FluentValidation;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);
var contentRoot = builder.Environment.ContentRootPath;

// Settings from appsettings.json; the database and file folders are taken relative to the content root.
builder.Services.Configure<AppSettings>(builder.Configuration.GetSection(nameof(AppSettings)));
builder.Services.Configure<DatabaseSettings>(builder.Configuration.GetSection(nameof(DatabaseSettings)));
builder.Services.Configure<FileStorageSettings>(builder.Configuration.GetSection(nameof(FileStorageSettings)));
builder.Services.PostConfigure<DatabaseSettings>(s => s.BasePath = Path.GetFullPath(s.BasePath, contentRoot));
builder.Services.PostConfigure<FileStorageSettings>(s => s.BasePath = Path.GetFullPath(s.BasePath, contentRoot));
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<AppSettings>>().Value);
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<DatabaseSettings>>().Value);
builder.Services.AddSingleton(sp => sp.GetRequiredService<IOptions<FileStorageSettings>>().Value);

builder.Services.AddSingleton(sp => new DatabaseFactory(sp.GetRequiredService<DatabaseSettings>().GetConnectionString()));

// Every Data/Core class under its own interface (XRepository : IXRepository, XService : IXService,
// TrackingWriter : ITrackingWriter...) and every validator as IValidator<T>.
foreach (var type in new[] { typeof(DatabaseFactory).Assembly, typeof(TrackingWriter).Assembly }
             .SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
{
    foreach (var contract in type.GetInterfaces().Where(i => i.Name == "I" + type.Name
                 || i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
        builder.Services.AddScoped(contract, type);
}
builder.Services.AddScoped<StationMediaService>();
builder.Services.AddHttpClient<ISoapConnector, SoapConnector>();
builder.Services.AddHttpClient<SoapAuthService>();
builder.Services.AddHttpClient("CloudHub");
builder.Services.AddLocalization();

builder.Services.AddSignalR();
builder.Services.AddSingleton<IRoomHubNotifier, RoomHubNotifier>();
builder.Services.AddSingleton<ISyncHubNotifier, SyncHubNotifier>();

var app = builder.Build();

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

app.Run();

public partial class Program
{
}

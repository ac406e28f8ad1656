// Core and Data as a library, composed as the back end composes them: migrate a database in the given
// folder, create an event and a room, import a CSV file of sessions into that room, and print them.
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Services;
using EvmeVan.Data;
using EvmeVan.Server;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// Exactly two arguments are required; otherwise the usage line goes to standard error and the exit
// code is 2.
if (args.Length != 2)
{
    Console.Error.WriteLine("usage: EvmeVan.Example <data folder> <sessions.csv>");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
// Settings come from memory: the database lives in the given folder and stored files in its
// storage subfolder.
var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
{
    ["DatabaseSettings:BasePath"] = folder,
    ["FileStorageSettings:BasePath"] = Path.Combine(folder, "storage")
}).Build();
// The folder is also the content root, so relative base paths would resolve against it; both paths
// here are already absolute.
using var provider = new ServiceCollection().AddEvmeVan(configuration, folder).BuildServiceProvider();
// Data and Core classes are registered as scoped, so they are resolved from a scope.
using var scope = provider.CreateScope();
var services = scope.ServiceProvider;

var database = services.GetRequiredService<DatabaseSettings>();
// The folder must exist and the database must be migrated before any service touches it.
database.EnsureDirectoryExists();
DatabaseMigration.EnsureDatabaseExists(database.GetConnectionString());

// A fixed one-day event in UTC, with its start and end stored as Unix seconds.
var start = new DateTimeOffset(2026, 5, 4, 0, 0, 0, TimeSpan.Zero);
await services.GetRequiredService<IEventService>().CreateAsync(new EventDto
{
    EventCode = "EXAMPLE", Title = "Example conference", TimeZone = "UTC",
    StartDateTimeUnixUTC = start.ToUnixTimeSeconds(), EndDateTimeUnixUTC = start.AddDays(1).ToUnixTimeSeconds()
});
var room = await services.GetRequiredService<IRoomService>().CreateAsync(new RoomDto { Title = "Hall A", EventCode = "EXAMPLE", IsActive = true });

// The CSV rows are imported as sessions of the EXAMPLE event; the result counts imported and
// failed rows and lists per-row errors.
var result = await services.GetRequiredService<IImportService>().ImportFileAsync(new ImportRequestDto
{
    EntityType = "Session", Format = "CSV", EventCode = "EXAMPLE", FileContent = await File.ReadAllBytesAsync(args[1])
});
Console.WriteLine($"Imported {result.Imported} of {result.TotalRows} rows, {result.Failed} failed.");
foreach (var error in result.Errors)
    Console.WriteLine($"  row {error.RowIndex}: {error.Severity} {error.Field}: {error.Message}");

Console.WriteLine($"Sessions in {room.Title}:");
// The room's Id string is parsed to a Guid, and the sessions print in start order.
foreach (var session in (await services.GetRequiredService<ISessionService>().GetByRoomAsync(Guid.Parse(room.Id!))).OrderBy(s => s.StartDateTime))
    Console.WriteLine($"  {session.Title}  {session.StartDateTime:yyyy-MM-dd HH:mm} - {session.EndDateTime:HH:mm}");
return 0;

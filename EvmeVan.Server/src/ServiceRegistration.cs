using EvmeVan.Core.Configuration;
using EvmeVan.Core.Services;
using EvmeVan.Core.Services.Connectors;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data;
using EvmeVan.Server.Hubs;
using FluentValidation;
using Microsoft.Extensions.Options;

namespace EvmeVan.Server;

/// <summary>The back end's registration of Core and Data, shared by the server's start and by callers of Core as a library.</summary>
public static class ServiceRegistration
{
    /// <summary>
    /// Binds the settings (database and file folders relative to <paramref name="contentRoot"/>) and
    /// registers the database factory, every Data/Core class under its own interface, every validator,
    /// the HTTP clients, SignalR and the two hub notifiers.
    /// </summary>
    public static IServiceCollection AddEvmeVan(this IServiceCollection services, IConfiguration configuration, string contentRoot)
    {
        services.Configure<AppSettings>(configuration.GetSection(nameof(AppSettings)));
        services.Configure<DatabaseSettings>(configuration.GetSection(nameof(DatabaseSettings)));
        services.Configure<FileStorageSettings>(configuration.GetSection(nameof(FileStorageSettings)));
        services.PostConfigure<DatabaseSettings>(s => s.BasePath = Path.GetFullPath(s.BasePath, contentRoot));
        services.PostConfigure<FileStorageSettings>(s => s.BasePath = Path.GetFullPath(s.BasePath, contentRoot));
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<AppSettings>>().Value);
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<DatabaseSettings>>().Value);
        services.AddSingleton(sp => sp.GetRequiredService<IOptions<FileStorageSettings>>().Value);

        services.AddSingleton(sp => new DatabaseFactory(sp.GetRequiredService<DatabaseSettings>().GetConnectionString()));

        // Every Data/Core class under its own interface (XRepository : IXRepository, XService : IXService,
        // TrackingWriter : ITrackingWriter...) and every validator as IValidator<T>.
        foreach (var type in new[] { typeof(DatabaseFactory).Assembly, typeof(TrackingWriter).Assembly }
                     .SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition))
        {
            foreach (var contract in type.GetInterfaces().Where(i => i.Name == "I" + type.Name
                         || i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IValidator<>)))
                services.AddScoped(contract, type);
        }
        services.AddScoped<StationMediaService>();
        services.AddHttpClient<ISoapConnector, SoapConnector>();
        services.AddHttpClient<SoapAuthService>();
        services.AddHttpClient("CloudHub");
        services.AddLocalization();

        services.AddSignalR();
        services.AddSingleton<IRoomHubNotifier, RoomHubNotifier>();
        services.AddSingleton<ISyncHubNotifier, SyncHubNotifier>();
        return services;
    }
}

using System.Diagnostics;
using EvmeVan.Client.Core.Abstractions;
using EvmeVan.Client.Core.Configuration;

namespace EvmeVan.Client.Core.Platform.Windows;

/// <summary>
/// Opens a file with the program the settings give for its kind (ClientConfig.LaunchApps:
/// powerpoint, pdf, video, keynote), or with the system's default program. Tried after
/// PowerPointComController; returns null when the program can't be started.
/// </summary>
public sealed class LaunchAppController : IPresentationController
{
    private readonly ClientConfig _config;

    public LaunchAppController(ClientConfig config) => _config = config;

    public bool CanHandle(string filePath) => true;

    public bool CanEmbed => false;

    public Task<PresentationSession?> LaunchAsync(string filePath, LaunchMode mode, CancellationToken ct = default)
    {
        try
        {
            string? app = null;
            _config.LaunchApps?.TryGetValue(KindOf(filePath), out app);
            var process = Process.Start(string.IsNullOrWhiteSpace(app)
                ? new ProcessStartInfo(filePath) { UseShellExecute = true }
                : new ProcessStartInfo(app, $"\"{filePath}\"") { UseShellExecute = false });
            // The shell may hand the file to a program that is already running, with no process
            // to watch.
            if (process == null)
                return Task.FromResult<PresentationSession?>(null);

            var session = new PresentationSession { FilePath = filePath, Mode = mode };
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => session.RaiseExited(process.ExitCode, 0);
            Console.WriteLine($"LaunchAppController: opened {Path.GetFileName(filePath)} with {app ?? "the system default"}");
            return Task.FromResult<PresentationSession?>(session);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"LaunchAppController: could not open {Path.GetFileName(filePath)} ({ex.Message})");
            return Task.FromResult<PresentationSession?>(null);
        }
    }

    private static string KindOf(string filePath) => Path.GetExtension(filePath).ToLowerInvariant() switch
    {
        ".ppt" or ".pptx" or ".pptm" or ".odp" => "powerpoint",
        ".pdf" => "pdf",
        ".mp4" or ".mov" or ".m4v" => "video",
        ".key" => "keynote",
        _ => string.Empty,
    };

    public void Dispose() { }
}

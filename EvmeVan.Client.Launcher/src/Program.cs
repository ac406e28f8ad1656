using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using EvmeVan.Client.Core;
using EvmeVan.Client.Core.Services;

namespace EvmeVan.Client.Launcher;

class Program
{
    private const string ConfigFileName = "client-config.json";

    [STAThread]
    static async Task<int> Main(string[] args)
    {
        try
        {
            // Tee all Console.WriteLine output to client.log in the install directory.
            // Enables offline diagnostics for field failures.
            // Failure is silently swallowed — client must run even if the file is locked.
            try
            {
                string logPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "client.log");
                const long MaxLogBytes = 5_000_000L;
                // Up to 5,000,000 bytes, about 5 MB, go to client.log. Console.Out is captured as
                // the tee's inner writer before it is replaced, so console output continues as
                // well.
                Console.SetOut(new TeeTextWriter(Console.Out, logPath, MaxLogBytes));
            }
            catch { /* log failure must not block client startup */ }

            Console.WriteLine($"EvmeVan Client {ClientVersionInfo.Current} starting...");

            // --wait-pid <PID> handoff from a relaunching predecessor. When we were spawned
            // by an old client (self-update or rollback), defer our single-instance check
            // until the predecessor exits — otherwise our mutex probe fails against a
            // still-alive predecessor. Cap the wait at 30s so a stuck predecessor can't
            // keep us hung forever. Also consumes --skip-update-check so a rollback target
            // doesn't immediately re-check and bounce back.
            var handoff = RelaunchHandoff.Parse(args);
            // The wait must finish before the mutex is created below. Otherwise a predecessor that
            // is still exiting would make this instance see itself as secondary.
            if (handoff.WaitPid is int waitPid)
                RelaunchHandoff.WaitForPredecessor(waitPid, TimeSpan.FromSeconds(30));
            // From here on, args excludes the handoff flags, so they are never forwarded to
            // WindowsHost or into a later relaunch.
            args = handoff.RemainingArgs;

            // Single-instance guard: only one client may run on this machine.
            using var instanceGuard = new SingleInstanceGuard("EvmeVan.Client");
            if (!instanceGuard.IsPrimary)
            {
                Console.WriteLine("Another EvmeVan Client is already running on this machine — exiting.");
                // A duplicate launch is a normal outcome, not an error, so it exits with 0.
                return 0;
            }

            // When another launch is attempted while we're running, bring our window forward.
            instanceGuard.ActivateMainWindowOnSignal();

            // Dynamically get the path to our own executable
            var selfPath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName;

            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var configPath = Path.Combine(baseDir, ConfigFileName);

            // Clean up old client after auto-update
            if (selfPath != null)
                CleanupPreviousVersion(selfPath);

            // Load client-config.json — treat missing/invalid as defaults
            var config = LoadConfig(configPath);

            // Skip update check if requested (e.g. after rollback relaunch)
            if (handoff.SkipUpdateCheck)
            {
                Console.WriteLine("Launch update check skipped (rollback handoff).");
            }
            // Self-update check (before WindowsHost so we can exit cleanly;
            // also honours the per-install autoUpdate toggle)
            else if (config is not null && config.AutoUpdate && selfPath != null)
            {
                // A true result means a replacement process has already been started. Returning
                // here releases the mutex as instanceGuard is disposed.
                if (await TrySelfUpdateAsync(UpdateHub.Resolve(config.OnlineHubUrl), selfPath, args))
                    return 0; // Updated — new process started, exit
            }

            // No update needed (or failed) — launch the main application
            Console.WriteLine("Starting WindowsHost...");
            WindowsHost.Run(args);
            return 0;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Fatal error: {ex.Message}");
            Console.WriteLine(ex.StackTrace);
            // Any unhandled startup failure becomes exit code 1. The message and stack trace go
            // through the tee, so they also reach client.log.
            return 1;
        }
    }

    /// <summary>
    /// Both fields come straight from the config JSON. A null OnlineHubUrl is passed to
    /// UpdateHub.Resolve as is.
    /// </summary>
    private sealed record LauncherConfig(string? OnlineHubUrl, bool AutoUpdate);

    private static LauncherConfig? LoadConfig(string configPath)
    {
        try
        {
            if (!File.Exists(configPath))
            {
                Console.WriteLine($"Warning: config not found at {configPath} — using defaults");
                // Missing config → fall through with the compiled autoUpdate default.
                return new LauncherConfig(null, ClientVersionInfo.DefaultAutoUpdate);
            }
            var json = File.ReadAllText(configPath);
            var doc = JsonSerializer.Deserialize<JsonElement>(json);
            string? onlineHub = doc.TryGetProperty("onlineHubUrl", out var onlineHubEl) ? onlineHubEl.GetString() : null;
            // Absent (legacy configs predating the field) → compiled default.
            bool autoUpdate = doc.TryGetProperty("autoUpdate", out var autoUpdateEl) && autoUpdateEl.ValueKind != JsonValueKind.Null
                ? autoUpdateEl.GetBoolean()
                : ClientVersionInfo.DefaultAutoUpdate;
            return new LauncherConfig(onlineHub, autoUpdate);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error loading config: {ex.Message}");
            // An unreadable or malformed config turns self-update off, while a missing file keeps
            // the compiled default. A broken config therefore never triggers a download.
            return new LauncherConfig(null, false);
        }
    }
    private static void CleanupPreviousVersion(string selfPath)
    {
        try
        {
            // This is the path left behind by an earlier executable swap. Deleting it can fail
            // while the old process still holds the file. That failure is ignored, and the delete
            // is tried again on the next launch.
            string oldPath = selfPath + ".old";
            if (File.Exists(oldPath))
            {
                File.Delete(oldPath);
            }
        }
        catch
        {
            // Ignore cleanup errors during startup
        }
    }

    private static async Task<bool> TrySelfUpdateAsync(string updateHubUrl, string selfPath, string[] args)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            Console.WriteLine($"Checking for updates at {updateHubUrl}...");
            // The short timeout keeps startup from stalling on an unreachable hub. The download
            // below uses its own client with a five-minute timeout, because one HttpClient's
            // Timeout covers every request it sends.
            using var checkClient = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            var updateService = new UpdateService(checkClient, updateHubUrl);

            // The hash is cached beside the executable in "<exe>.hash", so later launches can skip
            // rehashing the full binary.
            var currentHash = updateService.ComputeFileHashCached(
                selfPath,
                selfPath + ".hash");
            Console.WriteLine($"  self-hash ready in {sw.ElapsedMilliseconds} ms");

            var check = await updateService.CheckForUpdateAsync("win-x64", currentHash);
            if (!check.IsUpdateAvailable)
            {
                Console.WriteLine($"Already up to date (version {check.Version}, check took {sw.ElapsedMilliseconds} ms)");
                return false;
            }

            Console.WriteLine($"New version available: {check.Version}");

            // Reuse a staged download if a background check already fetched and verified it,
            // so only the swap is needed here.
            var stagedValid = updateService.HasValidStagedUpdate(selfPath, check.Sha256Hash);
            if (stagedValid)
            {
                Console.WriteLine("  staged update found (background check downloaded it earlier) — no download needed");
            }
            else
            {
                Console.WriteLine("  downloading...");
                using var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
                var dlService = new UpdateService(downloadClient, updateHubUrl);

                // A false result means the file was fetched but failed verification. Network
                // errors throw instead and are reported by the outer catch.
                if (!await dlService.StageUpdateAsync("win-x64", check.Version, check.Sha256Hash, selfPath))
                {
                    Console.WriteLine("Downloaded file hash mismatch — keeping current version");
                    return false;
                }
                Console.WriteLine($"  downloaded + verified in {sw.ElapsedMilliseconds} ms");
            }

            // This runs on both paths, the staged download reused from a background check and the
            // fresh download, so the swap happens only after a hash-verified file exists.
            updateService.ApplyStagedUpdate(selfPath);

            Console.WriteLine($"Updated to {check.Version} in {sw.ElapsedMilliseconds} ms — relaunching...");
            // Tag the relaunch via RelaunchHandoff.ForUpdate so the incoming client skips its
            // launch update check and waits for this process to exit.
            var psi = new ProcessStartInfo
            {
                FileName = selfPath,
                Arguments = string.Join(' ', args.Select(a => $"\"{a}\"").Append(RelaunchHandoff.ForUpdate())),
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(selfPath)
            };
            // The child is started before this process returns true and exits. The child waits for
            // this PID through the handoff argument, so the two overlapping does not trip the
            // single-instance guard.
            Process.Start(psi);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Update check failed after {sw.ElapsedMilliseconds} ms: {ex.Message}");
            return false;
        }
    }
}

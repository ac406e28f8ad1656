/*
 * Starts the Windows desktop client and returns only when its UI has finished. The UI always runs
 * on an STA thread, creating a dedicated one if needed. Configuration is loaded from
 * client-config.json beside the binary and validated, with a settings dialog offered when it is
 * invalid. The main form's message loop then runs until the form closes. Exceptions during startup
 * or the loop are written to the console and shown in a message box, so they do not propagate to
 * the caller.
 */
using System;
using System.IO;
using System.Threading;
using EvmeVan.Client.Core.Configuration;
using WinForms = System.Windows.Forms;

namespace EvmeVan.Client.Core
{
    public static class WindowsHost
    {
        public static void Run(string[] args)
        {
            // WinForms / WebView2 require an STA thread. If the calling thread
            // is not STA, run the whole UI on a dedicated STA thread and wait.
            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                Console.WriteLine("WindowsHost: caller thread is not STA — starting dedicated STA UI thread");
                var uiThread = new Thread(() => RunCore(args));
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                // Join blocks the caller until the UI thread ends, so Run returns only after the
                // UI has finished on either path.
                uiThread.Join();
                return;
            }
            RunCore(args);
        }

        private static void RunCore(string[] args)
        {
            try
            {
                Console.WriteLine("WindowsHost starting...");
                
                // Configuration lives next to the binary, not in the process cwd.
                string configPath = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory, "client-config.json");

                var config = ClientConfig.Load(configPath);

                // WinForms requires these settings before any window exists, so they must come
                // before the settings dialog and the main form are created.
                WinForms.Application.EnableVisualStyles();
                WinForms.Application.SetCompatibleTextRenderingDefault(false);
                WinForms.Application.SetHighDpiMode(WinForms.HighDpiMode.SystemAware);

                // First-run / misconfigured launch: show the settings dialog seeded
                // with the current values. Save proceeds; Cancel exits cleanly.
                if (!config.Validate(out var configErrors))
                {
                    Console.WriteLine("Configuration invalid:\n" + string.Join("\n", configErrors));
                    using var dialog = new Platform.Windows.SettingsForm(config, configPath, configErrors);
                    // After OK, the same config instance is used without being reloaded or
                    // validated again.
                    if (dialog.ShowDialog() != WinForms.DialogResult.OK)
                    {
                        Console.WriteLine("Settings cancelled — exiting");
                        return;
                    }
                }
                
                // Preview mode logs the station name; any other Mode value, including null, logs
                // the room code instead.
                var roomOrStation = config.Mode == "preview" ? $"Station: {config.StationName}" : $"Room: {config.RoomCode}";
                Console.WriteLine($"Configuration loaded - Hub: {config.HubUrl}, Mode: {config.Mode}, {roomOrStation}, Event: {config.EventCode}");
                
                using var mainForm = new MainForm(config);
                // This blocks until mainForm closes, and the using declaration then disposes it.
                WinForms.Application.Run(mainForm);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Fatal error in WindowsHost: {ex.Message}");
                Console.WriteLine(ex.StackTrace);
                
                WinForms.MessageBox.Show(
                    $"Fatal error: {ex.Message}\n\nSee console for details.",
                    "EvmeVan Client - Error",
                    WinForms.MessageBoxButtons.OK,
                    WinForms.MessageBoxIcon.Error);
            }
        }
    }
}

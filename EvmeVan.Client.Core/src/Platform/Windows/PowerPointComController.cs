using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EvmeVan.Client.Core.Abstractions;
using EvmeVan.Core.Enums;

namespace EvmeVan.Client.Core.Platform.Windows;

// PowerPoint Desktop controller.
//
// Drives PowerPoint through its COM automation (late-bound IDispatch, no
// interop assemblies needed):
//   Normal     → PowerPoint made visible, presentation opened and brought forward
//   otherwise  → presentation opened read-only without a window, slide show
//                started and its window forced on top
//
// If PowerPoint isn't installed or the COM launch fails, LaunchAsync returns
// null so the caller can pick another controller.
public sealed class PowerPointComController : IPresentationController
{
    private static readonly string[] Extensions = [".ppt", ".pptx", ".pptm", ".odp"];
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Path.GetExtension returns an empty string when there is no extension, so such paths are
    /// rejected. Lower-casing makes ".PPTX" match.
    /// </summary>
    public bool CanHandle(string filePath) =>
        Extensions.Contains(Path.GetExtension(filePath).ToLowerInvariant());

    public bool CanEmbed => true;

    public async Task<PresentationSession?> LaunchAsync(
        string filePath, LaunchMode mode, CancellationToken ct = default) =>
        await Task.Run<PresentationSession?>(() =>
        {
            dynamic? app = null;
            dynamic? presentation = null;
            try
            {
                var type = Type.GetTypeFromProgID("PowerPoint.Application");
                if (type is null)
                {
                    Console.WriteLine("PowerPointComController: PowerPoint not installed — falling back");
                    return null;
                }

                app = Activator.CreateInstance(type);
                // CreateInstance returns null only in rare cases, and null is treated like "not
                // installed" so the caller can fall back.
                if (app == null) return null;

                string fullPath = Path.GetFullPath(filePath);

                if (mode == LaunchMode.Normal)
                {
                    // COM Office booleans use -1 for true, so this makes the application window
                    // visible.
                    app.Visible = -1;
                    presentation = app.Presentations.Open(fullPath);
                    Win32.BringToForeground(SafeHwnd(() => (int)app.HWND));

                    // Force the PowerPoint window on top once it has a main
                    // window handle.
                    Task.Run(async () =>
                    {
                        // This is fire-and-forget and retries 25 times at 200 ms, about 5 seconds.
                        // If no window handle turns up by then, it gives up silently and the
                        // launch still succeeds.
                        for (int attempt = 0; attempt < 25; attempt++)
                        {
                            // This matches by process name, so with several PowerPoint processes
                            // it may pick whichever one is listed first.
                            var process = Process.GetProcessesByName("POWERPNT").FirstOrDefault();
                            nint hwnd = process?.MainWindowHandle ?? IntPtr.Zero;
                            if (hwnd != IntPtr.Zero)
                            {
                                Win32.ForceOnTop(hwnd);
                                break;
                            }
                            await Task.Delay(200);
                        }
                    });
                }
                else
                {
                    // Arguments are ReadOnly = true (-1), Untitled = false, WithWindow = false.
                    // The deck gets no editing window, so only the slide-show window appears.
                    presentation = app.Presentations.Open(fullPath, -1, 0, 0);
                    dynamic show = presentation.SlideShowSettings.Run();
                    Win32.BringToForeground(SafeHwnd(() => (int)show.HWND));

                    // Force fullscreen-on-top after the slide-show window
                    // finishes registering. Window enumeration lives in
                    // Win32.FindSlideShowWindow so this file stays agnostic
                    // of the native API surface.
                    Task.Run(async () =>
                    {
                        // Same 25 × 200 ms budget as the Normal branch, waiting for the slide-show
                        // window to register.
                        for (int attempt = 0; attempt < 25; attempt++)
                        {
                            nint hwnd = Win32.FindSlideShowWindow();
                            if (hwnd != IntPtr.Zero)
                            {
                                Win32.ForceOnTop(hwnd);
                                break;
                            }
                            await Task.Delay(200);
                        }
                    });
                }

                var session = new PresentationSession
                {
                    FilePath = filePath,
                    Mode = mode,
                    WindowHandle = mode == LaunchMode.FullScreen
                        ? SafeHwnd(() => (int)app.SlideShowWindows[1].HWND)
                        : SafeHwnd(() => (int)app.HWND),
                };

                StartExitWatch(session, app, presentation, mode);

                Console.WriteLine($"PowerPointComController: opened {Path.GetFileName(filePath)} in {mode} mode");
                return session;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"PowerPointComController: COM launch failed ({ex.Message}) — falling back");
                // Both references are released on failure. ReleaseCom ignores nulls, so a failure
                // before Open is fine.
                ReleaseCom(presentation);
                ReleaseCom(app);
                return null;
            }
        }, ct);

    // Polls the launched presentation until it is gone — for a fullscreen
    // slide show, until its slide-show window is. When a slide show ends, the
    // presentation is closed and PowerPoint is quit if nothing else is open.
    private static void StartExitWatch(
        PresentationSession session, dynamic app, dynamic presentation, LaunchMode mode)
    {
        string name = Path.GetFileName(session.FilePath);
        Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    // The delay comes before the first check, so the earliest an exit can be
                    // reported is 250 ms after launch.
                    await Task.Delay(PollInterval);
                    try
                    {
                        // Reading a property of a closed presentation or ended show usually throws
                        // rather than returning null, so the catch below also counts as "exited".
                        bool alive = mode == LaunchMode.FullScreen
                            ? presentation.SlideShowWindow != null
                            : presentation.Name != null;
                        if (!alive) break;
                    }
                    catch
                    {
                        break; // COM object gone — treat as exited
                    }
                }
            }
            finally
            {
                // FullScreen: the slide show is over but the hidden
                // PowerPoint instance may still be running — quit it when no
                // presentation is left open.
                        if (mode == LaunchMode.FullScreen)
                {
                    try { presentation.Close(); } catch { }
                    try
                    {
                        // Quit only when no presentation is left, so decks the user opened in the
                        // same PowerPoint instance stay open.
                        if ((int)app.Presentations.Count == 0) app.Quit();
                    }
                    catch { }
                }
                // Release happens after Close/Quit, because those calls still need the references.
                ReleaseCom(presentation);
                ReleaseCom(app);
                Console.WriteLine($"PowerPointComController: {name} session ended");
                // This runs from the finally block, so it is raised exactly once per watch,
                // however the loop ended. The exit codes are always 0, 0.
                session.RaiseExited(0, 0);
            }
        });
    }

    /// <summary>
    /// A window handle that can't be read becomes IntPtr.Zero instead of failing the launch.
    /// </summary>
    private static IntPtr SafeHwnd(Func<nint> get) { try { return get(); } catch { return IntPtr.Zero; } }

    private static void ReleaseCom(object? comObject)
    {
        if (comObject is null) return;
        try { Marshal.ReleaseComObject(comObject); } catch { }
    }

    public void Dispose() { }
}

using System.Diagnostics;
using EvmeVan.Client.Core.Platform.Windows;

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Guarantees only one instance of the client runs at a time. Arbitration is a global named
/// mutex; a launch that finds the mutex taken signals the owner to bring its existing window
/// forward.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly Mutex _mutex;
    private readonly EventWaitHandle _activationSignal;
    private RegisteredWaitHandle? _activationWait;
    private bool _disposed;

    /// <summary>True when this process owns the instance and should run the client.</summary>
    public bool IsPrimary { get; }

    /// <param name="waitForPrevious">
    /// How long to wait for a previous instance still shutting down before concluding one is
    /// genuinely running.
    /// </param>
    public SingleInstanceGuard(string name, TimeSpan? waitForPrevious = null)
    {
        // The "Global\\" prefix makes the mutex visible across all logon sessions, so launches
        // from different users still collide.
        _mutex = new Mutex(initiallyOwned: false, "Global\\" + name + ".single-instance");
        try
        {
            // Defaults to 8 seconds so a relaunch right after exit can take over once the old
            // process releases.
            IsPrimary = _mutex.WaitOne(waitForPrevious ?? TimeSpan.FromSeconds(8));
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex is granted to the waiter, so this process already holds it and
            // must release it on dispose.
            IsPrimary = true; // previous instance died without releasing; we own it now
        }

        _activationSignal = new EventWaitHandle(
            initialState: false, EventResetMode.AutoReset, "Global\\" + name + ".activate");

        // Only a secondary launch signals; the auto-reset event wakes one registered waiter per
        // Set.
        if (!IsPrimary)
            _activationSignal.Set();
    }

    /// <summary>Invokes the callback (on a thread-pool thread) whenever another launch signals activation.</summary>
    public void OnActivationRequested(Action callback)
    {
        // Re-registering drops the previous callback so only one waiter consumes each signal.
        _activationWait?.Unregister(null);
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            _activationSignal, (_, _) => callback(), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Convenience for windowed clients: raise our own window when signalled.</summary>
    public void ActivateMainWindowOnSignal()
    {
        OnActivationRequested(() =>
        {
            try
            {
                var handle = Process.GetCurrentProcess().MainWindowHandle;
                if (handle != IntPtr.Zero)
                    Win32.BringToForeground(handle);
            }
            catch
            {
                // best effort
            }
        });
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _activationWait?.Unregister(null);
        if (IsPrimary)
        {
            // ReleaseMutex throws ApplicationException if this thread does not own the mutex, e.g.
            // when disposed from another thread; that is ignored.
            try { _mutex.ReleaseMutex(); }
            catch (ApplicationException) { }
        }
        _mutex.Dispose();
        _activationSignal.Dispose();
    }
}

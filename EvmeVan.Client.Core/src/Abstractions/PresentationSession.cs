namespace EvmeVan.Client.Core.Abstractions;

/// <summary>
/// One presentation opened by an <see cref="IPresentationController"/>, until its program or
/// show ends.
/// </summary>
public sealed class PresentationSession
{
    private int _exited;

    public string FilePath { get; init; } = string.Empty;

    public LaunchMode Mode { get; init; }

    /// <summary>The program's window, or IntPtr.Zero when it is not known.</summary>
    public IntPtr WindowHandle { get; init; }

    /// <summary>Raised once when the session ends, with the controller's two exit codes.</summary>
    public event Action<int, int>? Exited;

    public void RaiseExited(int exitCode, int detailCode)
    {
        // A controller may report the end from more than one path; only the first one counts.
        if (Interlocked.Exchange(ref _exited, 1) == 0)
            Exited?.Invoke(exitCode, detailCode);
    }
}

namespace EvmeVan.Core.Services;

/// <summary>
/// Details raised when a launched process exits.
/// </summary>
public class ProcessExitedEventArgs : EventArgs
{
    public int ProcessId { get; init; }
    public int ExitCode { get; init; }
    public TimeSpan ElapsedTime { get; init; }
    /// <summary>
    /// Empty string rather than null when no path is set.
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to construction time in UTC unless set in the initializer.
    /// </summary>
    public DateTime ExitedAtUtc { get; init; } = DateTime.UtcNow;
}

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Mirrors every console line into a log file, so the output survives the terminal scrolling
/// away. Lines carry a timestamp; a file over the size cap is deleted on open.
/// </summary>
public sealed class TeeTextWriter : TextWriter
{
    private readonly TextWriter _inner;
    private readonly string _filePath;
    private readonly object _sync = new();

    public TeeTextWriter(TextWriter inner, string filePath, long maxBytes = 5_000_000)
    {
        _inner = inner;
        _filePath = filePath;
        try
        {
            var info = new FileInfo(filePath);
            // Over the cap the whole log is discarded rather than trimmed; the check runs only
            // once, at construction.
            if (info.Exists && info.Length > maxBytes)
                info.Delete();
        }
        catch
        {
            // best-effort hygiene only
        }
    }

    public override System.Text.Encoding Encoding => _inner.Encoding;

    public override void WriteLine(string? value)
    {
        _inner.WriteLine(value);
        Append(value ?? string.Empty);
    }

    /// <summary>
    /// Partial writes go to the console only; only WriteLine reaches the log file.
    /// </summary>
    public override void Write(char value) => _inner.Write(value);
    public override void Write(string? value) => _inner.Write(value);

    private void Append(string line)
    {
        try
        {
            // The lock serializes appends from concurrent threads so timestamped lines do not
            // interleave.
            lock (_sync)
                File.AppendAllText(_filePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}");
        }
        catch
        {
            // never let logging break the client
        }
    }
}

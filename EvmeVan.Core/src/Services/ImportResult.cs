namespace EvmeVan.Core.Services;

/// <summary>
/// Result of an import operation
/// </summary>
public class ImportResult
{
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    /// <summary>
    /// True when nothing failed, even if nothing succeeded; zero records counts as success.
    /// </summary>
    public bool IsSuccess => FailureCount == 0;
    public List<string> Errors { get; set; } = new();
}

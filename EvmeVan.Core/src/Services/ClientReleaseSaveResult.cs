namespace EvmeVan.Core.Services;

/// <summary>
/// Outcome of persisting an uploaded release artifact to disk and computing its
/// integrity digest.
/// </summary>
public record ClientReleaseSaveResult(string RelativePath, string Sha256, long FileSizeBytes);

namespace EvmeVan.Client.Core.Abstractions;

/// <summary>
/// Opens presentation files in an outside program. Controllers are tried in turn; one that can't
/// open a file returns null from LaunchAsync so the next can be tried.
/// </summary>
public interface IPresentationController : IDisposable
{
    bool CanHandle(string filePath);

    /// <summary>True when the controller's window can be shown in place of the client's own.</summary>
    bool CanEmbed { get; }

    Task<PresentationSession?> LaunchAsync(string filePath, LaunchMode mode, CancellationToken ct = default);
}

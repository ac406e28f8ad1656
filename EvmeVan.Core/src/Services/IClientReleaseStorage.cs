/*
 * Contract for saving client release files per platform and version. Resolving and deleting work
 * on relative paths.
 */
namespace EvmeVan.Core.Services;

public interface IClientReleaseStorage
{
    Task<ClientReleaseSaveResult> SaveAsync(
        string platform,
        string version,
        string fileName,
        Stream content,
        CancellationToken cancellationToken = default);

    string ResolveAbsolutePath(string relativePath);
    Task DeleteAsync(string relativePath);
}

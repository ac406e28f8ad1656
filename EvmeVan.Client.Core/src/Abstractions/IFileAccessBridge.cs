namespace EvmeVan.Client.Core.Abstractions;

/// <summary>
/// Opens local files on behalf of the client's services, so they never touch the file system
/// directly.
/// </summary>
public interface IFileAccessBridge
{
    Task<Stream> OpenReadAsync(string path);
}

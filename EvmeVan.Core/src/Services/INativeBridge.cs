/*
 * Launches a file in a given LaunchMode and exposes a ProcessExited event.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

public interface INativeBridge
{
    Task<bool> LaunchFileAsync(string filePath, LaunchMode mode, CancellationToken cancellationToken = default);
    event EventHandler<ProcessExitedEventArgs> ProcessExited;
}

/*
 * Contract for reading and saving an ENameConfig per event code and room code. Saving also takes a
 * server code.
 */
using EvmeVan.Core.Models;

namespace EvmeVan.Core.Services;

public interface IENameConfigService
{
    Task<ENameConfig?> GetConfigAsync(string eventCode, string roomCode, CancellationToken cancellationToken = default);

    Task SaveConfigAsync(string eventCode, string roomCode, ENameConfig config, string serverCode, CancellationToken cancellationToken = default);
}

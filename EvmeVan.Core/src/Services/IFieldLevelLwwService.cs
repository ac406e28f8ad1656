/*
 * Contract for applying a ChangeNotification given the local server code and the last sync
 * timestamp, returning an LwwApplyResult.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface IFieldLevelLwwService
{
    Task<LwwApplyResult> ApplyAsync(ChangeNotification notification,
                                    string localServerCode,
                                    long lastSyncTimestamp,
                                    CancellationToken ct = default);
}

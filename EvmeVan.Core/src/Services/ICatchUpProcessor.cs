/*
 * Contract for a sync catch-up pass, plus an initial sync for one event that returns a count.
 */
namespace EvmeVan.Core.Services;

public interface ICatchUpProcessor
{
    Task ProcessCatchUpAsync(CancellationToken ct = default);
    Task<int> ProcessInitialSyncAsync(string eventCode, CancellationToken ct = default);
}

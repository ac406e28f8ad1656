/*
 * Runs outbound sync passes, forces a full re-push, and re-emits tracking for one event. The last
 * two return counts.
 */
namespace EvmeVan.Core.Services;

public interface IOutboundSyncProcessor
{
    Task ProcessOutboundAsync(CancellationToken ct = default);
    Task<int> ForceRepushAllAsync(CancellationToken ct = default);
    Task<int> ReEmitTrackingForEventAsync(string eventCode, CancellationToken ct = default);
}

/*
 * Returns the next internal code per event and entity prefix, and maps raw server codes.
 */
namespace EvmeVan.Core.Services;

public interface IInternalCodeService
{
    Task<string> NextAsync(string eventId, string eventCode, string entityPrefix, CancellationToken cancellationToken = default);

    string MapServerCode(string rawServerCode);
}

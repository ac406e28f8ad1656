/*
 * Contract with one method that asynchronously emits a ChangeNotification.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface IChangeNotificationEmitter
{
    Task EmitAsync(ChangeNotification notification, CancellationToken ct = default);
}

/*
 * Contract that pushes one ChangeNotification and reports the outcome as a bool.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface ICloudGraphQLPusher
{
    Task<bool> PushAsync(ChangeNotification notification, CancellationToken ct = default);
}

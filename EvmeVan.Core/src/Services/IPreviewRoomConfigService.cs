/*
 * Declares per-event access to a preview room configuration: fetch one by event code, or save one
 * under that code.
 */
using EvmeVan.Core.Models;

namespace EvmeVan.Core.Services;

public interface IPreviewRoomConfigService
{
    Task<PreviewRoomConfig> GetByEventCodeAsync(string eventCode, CancellationToken ct = default);
    Task SaveAsync(string eventCode, PreviewRoomConfig config, CancellationToken ct = default);
}

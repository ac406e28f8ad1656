/*
 * Contract for recording, queuing, removing and reading participant check-ins, each call keyed by
 * person id and event code.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface ICheckInService
{
    /// <summary>
    /// station is optional, and enqueue defaults to false.
    /// </summary>
    Task RecordCheckInAsync(string personId, string eventCode, string? station = null, bool enqueue = false, CancellationToken ct = default);

    Task<bool> SetQueuedAsync(string personId, string eventCode, bool queued, CancellationToken ct = default);

    Task<bool> RemoveCheckInAsync(string personId, string eventCode, CancellationToken ct = default);

    Task<ParticipantCheckInDto?> GetCheckInAsync(string personId, string eventCode, CancellationToken ct = default);

    /// <summary>
    /// Returns a whole event's check-ins as a read-only dictionary keyed by string.
    /// </summary>
    Task<IReadOnlyDictionary<string, ParticipantCheckInDto>> GetCheckInsForEventAsync(string eventCode, CancellationToken ct = default);
}

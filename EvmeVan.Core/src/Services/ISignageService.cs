using EvmeVan.Core.DTOs;
using EvmeVan.Data.Entities;

namespace EvmeVan.Core.Services;

/// <summary>
/// Builds the signage display payload for sessions in a room.
/// Walks Session → Presentation → Moderators — computed at read time, never stored.
/// </summary>
public interface ISignageService
{
    /// <summary>
    /// Get today's sessions for a room with embedded presentations and moderators.
    /// Resolves room by code + event code so legacy room codes across events don't collide.
    /// </summary>
    Task<List<SessionSignageDto>> GetTodaySessionsAsync(string roomCode, string eventCode, CancellationToken cancellationToken = default);
}

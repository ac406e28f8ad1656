/*
 * Builds today's signage list for one event and, optionally, one room. It loads every session and
 * keeps those whose start date equals the local date, sorted by start. When a room code is given,
 * it narrows them to that room and reads the room's current presentation id. Each remaining
 * session is then filled with its presentations and moderators from the other services. It is then
 * flattened into a SessionSignageDto with joined speaker and moderator names and the
 * IsCurrent/IsNext flags. Nothing is cached, so each call re-reads everything.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Assembles the "what's on now / what's next" view for a room's signage device.
/// Composition-only: reuses ISessionService, IRoomService, IRoomStateService and IPresentationService.
/// </summary>
public class SignageService : ISignageService
{
    private readonly ISessionService _sessionService;
    private readonly IRoomStateService _roomStateService;
    private readonly IRoomService _roomService;
    private readonly IPresentationService _presentationService;

    public SignageService(ISessionService sessionService, IRoomStateService roomStateService, IRoomService roomService,
        IPresentationService presentationService)
    {
        _sessionService = sessionService ?? throw new ArgumentNullException(nameof(sessionService));
        _roomStateService = roomStateService ?? throw new ArgumentNullException(nameof(roomStateService));
        _roomService = roomService ?? throw new ArgumentNullException(nameof(roomService));
        _presentationService = presentationService ?? throw new ArgumentNullException(nameof(presentationService));
    }

    public async Task<List<SessionSignageDto>> GetTodaySessionsAsync(string roomCode, string eventCode, CancellationToken cancellationToken = default)
    {
        var allSessions = await _sessionService.GetAllAsync(cancellationToken);

        // Local calendar day.
        var today = DateTime.Today;
        // Sessions with no start time are dropped here. The ascending sort is what lets the
        // next-session search below stop at the first future start.
        var todaySessions = allSessions
            .Where(s => s.EventCode == eventCode && s.StartDateTime.HasValue && s.StartDateTime.Value.Date == today)
            .OrderBy(s => s.StartDateTime)
            .ToList();

        string? currentPresentationId = null;
        // With a blank room code the list keeps every room's sessions for the event.
        // currentPresentationId also stays null, so no session is marked current.
        if (!string.IsNullOrWhiteSpace(roomCode))
        {
            var room = await _roomService.GetByRoomCodeAsync(roomCode, cancellationToken);
            // An unknown room code empties the list instead of leaving it unfiltered, so the
            // method returns an empty list.
            todaySessions = room == null
                ? new List<SessionDto>()
                : todaySessions.Where(s => s.RoomId == room.Id).ToList();

            // Missing/unknown room state just yields null.
            var roomState = await _roomStateService.GetByRoomCodeAsync(roomCode, cancellationToken);
            currentPresentationId = roomState?.CurrentPresentationId;
        }

        var nowUtc = DateTime.UtcNow;
        var signage = new List<SessionSignageDto>();

        // Because the list is sorted, the first start later than now (compared in UTC) is the
        // earliest upcoming session. For starts at 09:00, 11:00 and 14:00 with now at 10:30,
        // nextIndex becomes 1. If every session has started it stays -1, and no session gets
        // IsNext.
        var nextIndex = -1;
        for (var i = 0; i < todaySessions.Count; i++)
        {
            if (todaySessions[i].StartDateTime!.Value.UtcDateTime > nowUtc)
            {
                nextIndex = i;
                break;
            }
        }

        for (var i = 0; i < todaySessions.Count; i++)
        {
            var s = todaySessions[i];
            // The session list carries neither, so both are loaded per session here; presentations
            // as the room data loads them, with their speakers' names.
            s.Presentations = (await _presentationService.GetBySessionAsync(Guid.Parse(s.Id), cancellationToken)).ToList();
            s.Moderators = (await _sessionService.GetModeratorsAsync(s.Id, cancellationToken)).ToList();

            // IsCurrent comes only from the room state, not from the clock. A session can
            // therefore be both current and next.
            var containsCurrentPresentation = false;
            if (!string.IsNullOrEmpty(currentPresentationId) && s.Presentations != null)
            {
                containsCurrentPresentation = s.Presentations.Any(p => p.Id == currentPresentationId);
            }

            var isNext = i == nextIndex;

            var speakerNames = new List<string>();
            if (s.Presentations != null && s.Presentations.Any())
            {
                // Each presentation's effective speaker is listed once, in presentation order, and
                // blank names are dropped, as for moderators below.
                foreach (var p in s.Presentations)
                {
                    // List.Contains compares ordinally and case-sensitively, so names differing
                    // only in case are both kept.
                    if (!string.IsNullOrWhiteSpace(p.EffectiveSpeakerName) && !speakerNames.Contains(p.EffectiveSpeakerName))
                        speakerNames.Add(p.EffectiveSpeakerName);
                }
            }

            var moderatorNames = new List<string>();
            if (s.Moderators != null && s.Moderators.Any())
            {
                // Moderators are sorted by Order, and unlike speakers, duplicate names are not
                // removed.
                moderatorNames = s.Moderators.OrderBy(m => m.Order).Select(m => m.PersonName).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
            }

            // Empty name lists become null rather than an empty string.
            signage.Add(new SessionSignageDto
            {
                Id = s.Id,
                Title = s.Title,
                SubTitle = s.SubTitle,
                RoomName = s.RoomName,
                StartDateTime = s.StartDateTime,
                EndDateTime = s.EndDateTime,
                Speakers = speakerNames.Any() ? string.Join(", ", speakerNames) : null,
                Moderators = moderatorNames.Any() ? string.Join(", ", moderatorNames) : null,
                IsCurrent = containsCurrentPresentation,
                IsNext = isNext
            });
        }

        return signage;
    }
}

/*
 * Coordinates a room's live state. Reads and creation go straight to the room-state repository.
 * Each change is written through the repository and then announced with
 * BroadcastRoomStateChangedAsync for the room and event code. Presentation changes first look up
 * the item and the person, so an unknown ID throws before anything is stored or sent. The
 * overloads without event and server codes fill in "DEFAULT" and "LOCAL", call the full versions,
 * and then read the room back to return its state.
 */
using Microsoft.Extensions.Logging;
using EvmeVan.Core.Services.Implementations;
using EvmeVan.Data.Repositories;
using EvmeVan.Data.Entities;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeVan.Core.Services.Implementations;

public class RoomStateService : IRoomStateService
{
    private readonly IRoomStateRepository _roomStateRepository;
    private readonly IItemRepository _itemRepository;
    private readonly IPersonRepository _personRepository;
    private readonly IRoomHubNotifier _roomHubNotifier;

    public RoomStateService(
        IRoomStateRepository roomStateRepository,
        IItemRepository itemRepository,
        IPersonRepository personRepository,
        IRoomHubNotifier roomHubNotifier)
    {
        // Each guard throws ArgumentNullException naming the parameter, so a null dependency fails
        // here at construction rather than at first use.
        _roomStateRepository = roomStateRepository ?? throw new ArgumentNullException(nameof(roomStateRepository));
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _personRepository = personRepository ?? throw new ArgumentNullException(nameof(personRepository));
        _roomHubNotifier = roomHubNotifier ?? throw new ArgumentNullException(nameof(roomHubNotifier));
    }

    public async Task<RoomState?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default)
    {
        return await _roomStateRepository.GetByRoomCodeAsync(roomCode, cancellationToken);
    }

    public async Task<RoomState> GetOrCreateAsync(string roomCode, string eventCode, CancellationToken cancellationToken = default)
    {
        var existingState = await _roomStateRepository.GetByRoomCodeAsync(roomCode, cancellationToken);
        // A stored state is reused only when its event code matches. With no state, or one left
        // from another event, a fresh state is built with every presentation, speaker and timer
        // field null. For example, a room stored under "E1" and called with "E2" gets a new "E2"
        // state upserted and returned.
        if (existingState is not null && existingState.EventCode == eventCode)
        {
            return existingState;
        }

        // Create new room state if none exists for this event
        var newState = new RoomState
        {
            RoomCode = roomCode,
            EventCode = eventCode,
            CurrentPresentationId = null,
            CurrentSpeakerId = null,
            SessionStartedUtc = null,
            TimerStartUtc = null,
            TimerDurationSeconds = null,
            LastUpdatedUtc = DateTime.UtcNow,
            UpdatedByServerCode = "API"
        };

        // The object returned is the one built here, not a fresh read from the repository.
        await _roomStateRepository.UpsertAsync(newState, cancellationToken);
        return newState;
    }

    /// <summary>
    /// Both lookups run before the write, so a failed check leaves the room untouched and sends
    /// nothing. The broadcast follows the write and is not given the cancellation token, so once
    /// the write completes the token no longer stops the announcement.
    /// </summary>
    public async Task UpdateCurrentPresentationAsync(string roomCode, string presentationId, string speakerId, string eventCode, string serverCode, CancellationToken cancellationToken = default)
    {
        // Validate presentation exists
        var presentation = await _itemRepository.GetByIdAsync(presentationId, cancellationToken, false);
        // The presentation is checked before the speaker, so when both IDs are unknown the message
        // names the presentation.
        if (presentation is null)
        {
            throw new InvalidOperationException($"Presentation with ID {presentationId} not found");
        }

        // Validate speaker exists
        var speaker = await _personRepository.GetByIdAsync(speakerId, cancellationToken, false);
        if (speaker is null)
        {
            throw new InvalidOperationException($"Speaker with ID {speakerId} not found");
        }

        // Update room state
        await _roomStateRepository.UpdateCurrentPresentationAsync(roomCode, presentationId, speakerId, serverCode, cancellationToken);

        // Broadcast via SignalR
        await _roomHubNotifier.BroadcastRoomStateChangedAsync(roomCode, eventCode);
    }

    /// <summary>
    /// durationSeconds goes to the repository without any range check here, so zero or negative
    /// values are passed on as given. The event code is used only for the broadcast.
    /// </summary>
    public async Task StartTimerAsync(string roomCode, int durationSeconds, string eventCode, string serverCode, CancellationToken cancellationToken = default)
    {
        // Start timer in room state
        await _roomStateRepository.StartTimerAsync(roomCode, durationSeconds, serverCode, cancellationToken);

        // Broadcast via SignalR
        await _roomHubNotifier.BroadcastRoomStateChangedAsync(roomCode, eventCode);
    }

    /// <summary>
    /// As with the timer start, the event code only selects the broadcast, and nothing is broadcast
    /// if the repository call throws.
    /// </summary>
    public async Task StopTimerAsync(string roomCode, string eventCode, string serverCode, CancellationToken cancellationToken = default)
    {
        // Stop timer in room state
        await _roomStateRepository.StopTimerAsync(roomCode, serverCode, cancellationToken);

        // Broadcast via SignalR
        await _roomHubNotifier.BroadcastRoomStateChangedAsync(roomCode, eventCode);
    }

    public async Task ClearCurrentAsync(string roomCode, string eventCode, string serverCode, CancellationToken cancellationToken = default)
    {
        // Clear current state
        await _roomStateRepository.ClearCurrentAsync(roomCode, serverCode, cancellationToken);

        // Broadcast via SignalR
        await _roomHubNotifier.BroadcastRoomStateChangedAsync(roomCode, eventCode);
    }

    public async Task<IEnumerable<RoomState>> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default)
    {
        return await _roomStateRepository.GetByEventCodeAsync(eventCode, cancellationToken);
    }

    // Legacy method signatures for backward compatibility
    public async Task<RoomState> UpdateCurrentPresentationAsync(string roomCode, string presentationId, string speakerId, CancellationToken cancellationToken = default)
    {
        // Use default event code and server code for legacy calls
        var eventCode = "DEFAULT";
        // A non-empty speaker ID goes through the validating overload. A null or empty one skips
        // both lookups and stores string.Empty as the speaker, so the presentation ID is written
        // unchecked.
        var serverCode = "LOCAL";

        // If we have required parameters, use the full method
        if (!string.IsNullOrEmpty(speakerId))
        {
            await UpdateCurrentPresentationAsync(roomCode, presentationId, speakerId, eventCode, serverCode, cancellationToken);
        }
        else
        {
            // Simple direct update without validation (for backward compatibility)
            await _roomStateRepository.UpdateCurrentPresentationAsync(roomCode, presentationId, string.Empty, serverCode, cancellationToken);
            // Broadcast via SignalR
            await _roomHubNotifier.BroadcastRoomStateChangedAsync(roomCode, eventCode);
        }

        // The null-forgiving operator only quiets the compiler. If the repository holds no state
        // for the room, null still reaches the caller.
        return (await GetByRoomCodeAsync(roomCode, cancellationToken))!;
    }

    public async Task<RoomState> StartTimerAsync(string roomCode, int durationSeconds, CancellationToken cancellationToken = default)
    {
        // Use default event code and server code for legacy calls
        var eventCode = "DEFAULT";
        var serverCode = "LOCAL";

        // The broadcast uses "DEFAULT" whatever event code the room's stored state carries, since
        // the state is not read first.
        await StartTimerAsync(roomCode, durationSeconds, eventCode, serverCode, cancellationToken);

        return (await GetByRoomCodeAsync(roomCode, cancellationToken))!;
    }

    public async Task<RoomState> StopTimerAsync(string roomCode, CancellationToken cancellationToken = default)
    {
        // Use default event code and server code for legacy calls
        var eventCode = "DEFAULT";
        var serverCode = "LOCAL";

        await StopTimerAsync(roomCode, eventCode, serverCode, cancellationToken);

        // The room is read back after the stop, so the result reflects what the repository stored.
        return (await GetByRoomCodeAsync(roomCode, cancellationToken))!;
    }

    public async Task<RoomState> ClearCurrentAsync(string roomCode, CancellationToken cancellationToken = default)
    {
        // Use default event code and server code for legacy calls
        var eventCode = "DEFAULT";
        var serverCode = "LOCAL";

        await ClearCurrentAsync(roomCode, eventCode, serverCode, cancellationToken);

        // A separate read after the clear returns the stored state, and it is null if the room has
        // no state.
        return (await GetByRoomCodeAsync(roomCode, cancellationToken))!;
    }
}

/*
 * Manages events stored as rows of the shared item table, told apart by an entity type of Event,
 * and offers reads, writes and a soft-delete cascade over them. Each read that returns DTOs maps
 * entities through EventMapper and then fills in room, session, presentation and participant
 * counts with further repository queries per event. Create, update, delete, restore and archive
 * persist through the item repository and then write tracking rows when a tracking writer is
 * supplied. Create, update and delete also record a change entry, and create and update push a
 * sync notification to connected clients. Delete walks from the event to its child items, their
 * participant links and metadata, and to people left with no other live link; restore reverses
 * that walk using the marker the cascade leaves on people and server assignments.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Implementation of IEventService for event management operations.
/// </summary>
public class EventService : IEventService
{
    private readonly IItemRepository _itemRepository;
    private readonly IPersonRepository _personRepository;
    private readonly IValidator<EventDto> _validator;
    /// <summary>
    /// The collaborators from here down are optional and default to null. The class checks each one
    /// before use, or hands it to the cascade helpers as it is, so a host that leaves one out loses
    /// only that step.
    /// </summary>
    private readonly IServerEventAssignmentService? _serverEventAssignmentService;
    /// <summary>
    /// Supplies ServerCode, falling back to ComputerName, as the origin reported to the hub and the
    /// change service. It also holds the switch that turns on auto-assignment during create.
    /// </summary>
    private readonly AppSettings? _appSettings;
    private readonly ILogger<EventService>? _logger;
    private readonly ISyncHubNotifier? _hubNotifier;
    private readonly IEntityChangeService? _changeService;
    private readonly IItemParticipantRepository? _itemParticipantRepository;
    private readonly IEntityMetadataRepository? _entityMetadataRepository;
    private readonly ISyncEventSubscriptionNotifier? _syncSubscriptionNotifier;
    private readonly ITrackingWriter? _trackingWriter;

    public EventService(
        IItemRepository itemRepository,
        IPersonRepository participantRepository,
        IValidator<EventDto> validator,
        IServerEventAssignmentService? serverEventAssignmentService = null,
        AppSettings? appSettings = null,
        ILogger<EventService>? logger = null,
        ISyncHubNotifier? hubNotifier = null,
        IEntityChangeService? changeService = null,
        IItemParticipantRepository? itemParticipantRepository = null,
        IEntityMetadataRepository? entityMetadataRepository = null,
        ISyncEventSubscriptionNotifier? syncSubscriptionNotifier = null,
        ITrackingWriter? trackingWriter = null)
    {
        // Only the item and person repositories and the validator are mandatory, so a missing one
        // fails here at construction rather than on first use. The participantRepository argument
        // is stored as the person repository.
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _personRepository = participantRepository ?? throw new ArgumentNullException(nameof(participantRepository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _serverEventAssignmentService = serverEventAssignmentService;
        _appSettings = appSettings;
        _logger = logger;
        _hubNotifier = hubNotifier;
        _changeService = changeService;
        _itemParticipantRepository = itemParticipantRepository;
        _entityMetadataRepository = entityMetadataRepository;
        _syncSubscriptionNotifier = syncSubscriptionNotifier;
        _trackingWriter = trackingWriter;
    }

    public async Task<EventDto?> GetByIdAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        // The item repository is keyed by strings, so the Guid is passed in its string form.
        var entity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);

        // Rooms, sessions and other items share the table and key space with events. An id that
        // belongs to such an item therefore yields null instead of being mapped as an event.
        if (entity == null || entity.EntityType != (int)Enums.ItemType.Event)
        {
            return null;
        }

        var dto = EventMapper.ToDto(entity);
        // Counts are not stored on the event row, so the DTO is only complete after this extra
        // query step.
        await EnrichEventWithCountsAsync(dto, cancellationToken);
        return dto;
    }

    public async Task<EventDto?> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default, bool includeDeleted = false)
    {
        // A blank code returns null without touching the repository.
        if (string.IsNullOrWhiteSpace(eventCode))
        {
            return null;
        }

        var entities = await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken, includeDeleted);
        // Querying by code returns the event together with every child item that shares the code.
        // Only the first Event-typed row is kept, so a code held only by sessions or rooms yields
        // null. The includeDeleted flag is passed straight through.
        var entity = entities.FirstOrDefault(e => e.EntityType == (int)Enums.ItemType.Event);

        if (entity == null)
        {
            return null;
        }

        var dto = EventMapper.ToDto(entity);
        await EnrichEventWithCountsAsync(dto, cancellationToken);
        return dto;
    }

    public async Task<IEnumerable<EventDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // The boolean chooses whether soft-deleted events are included. It is false here and true
        // in GetAllIncludingDeletedAsync.
        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, false, cancellationToken);
        var dtos = EventMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            // Enrichment runs one event at a time, with two count queries each, so the cost grows
            // with the number of events.
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        // Sorted newest start first. The active and upcoming lists sort oldest first instead.
        return dtos.OrderByDescending(e => e.StartDate);
    }

    public async Task<IEnumerable<EventDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, true, cancellationToken);
        var dtos = EventMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        return dtos.OrderByDescending(e => e.StartDate);
    }

    public async Task<IEnumerable<EventDto>> GetActiveEventsAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, false, cancellationToken);
        // Filtering on IsActive == 1 happens in memory after every non-deleted event has been
        // loaded. Archived events, which have IsActive 0, drop out here but stay in GetAllAsync.
        var activeDtos = entities
            .Where(e => e.IsActive == 1)
            .Select(EventMapper.ToDto)
            .ToList();

        foreach (var dto in activeDtos)
        {
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        // Sorted by ascending start date, so the soonest event comes first.
        return activeDtos.OrderBy(e => e.StartDate);
    }

    public async Task<IEnumerable<EventDto>> GetUpcomingEventsAsync(CancellationToken cancellationToken = default)
    {
        // Unix seconds, the same unit as StartDateTimeUnixUTC and EndDateTimeUnixUTC.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, false, cancellationToken);

        // Takes events that start strictly after now and are active. Take an event that began an
        // hour ago and ends tomorrow: it fails this test and also fails the past filter, so a
        // running event appears in neither list.
        var upcomingDtos = entities
            .Where(e => e.StartDateTimeUnixUTC > now && e.IsActive == 1)
            .Select(EventMapper.ToDto)
            .ToList();

        foreach (var dto in upcomingDtos)
        {
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        return upcomingDtos.OrderBy(e => e.StartDate);
    }

    public async Task<IEnumerable<EventDto>> GetPastEventsAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, false, cancellationToken);

        // Only the end time is checked, so inactive and archived events that have ended are
        // included. An event whose end equals now exactly is left out, because the comparison is
        // strict.
        var pastDtos = entities
            .Where(e => e.EndDateTimeUnixUTC < now)
            .Select(EventMapper.ToDto)
            .ToList();

        foreach (var dto in pastDtos)
        {
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        // Sorted with the most recently ended event first.
        return pastDtos.OrderByDescending(e => e.EndDate);
    }

    public async Task<IEnumerable<EventDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace term returns an empty list without loading anything.
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return [];
        }

        var entities = await _itemRepository.GetByEntityTypeAsync((int)Enums.ItemType.Event, false, cancellationToken);
        // The term and each field are lowered with the invariant culture, so the term "CONF"
        // matches the title "Annual Conference".
        var searchLower = searchTerm.ToLowerInvariant();

        // A match in any one of title, description or event code is enough. A null field counts as
        // no match instead of throwing.
        var matchingDtos = entities
            .Where(e =>
                (e.Title?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                (e.Description?.ToLowerInvariant().Contains(searchLower) ?? false) ||
                (e.EventCode?.ToLowerInvariant().Contains(searchLower) ?? false))
            .Select(EventMapper.ToDto)
            .ToList();

        foreach (var dto in matchingDtos)
        {
            await EnrichEventWithCountsAsync(dto, cancellationToken);
        }

        return matchingDtos.OrderByDescending(e => e.StartDate);
    }

    public async Task<EventDto> CreateAsync(
        EventDto eventDto,
        CancellationToken cancellationToken = default,
        bool skipAutoSubscribe = false,
        string? syncSource = null)
    {
        if (eventDto == null) throw new ArgumentNullException(nameof(eventDto));

        // Validation runs before the uniqueness query, so malformed input is rejected without a
        // repository call. All failure messages are joined with "; " into one exception message.
        var validationResult = await ValidateAsync(eventDto);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // The code must be unique among Event-typed items. No id is excluded, because the new
        // event has none yet.
        if (await EventCodeExistsAsync(eventDto.EventCode, null, cancellationToken))
        {
            throw new InvalidOperationException($"Event code '{eventDto.EventCode}' already exists.");
        }

        // Zero means no internal code was supplied, so the next number is one past the highest
        // stored for this code and type; a stored maximum of 41 gives 42. A non-zero value from
        // the caller is kept as it is.
        if (eventDto.InternalCode == 0)
        {
            var maxInternalCode = await _itemRepository.GetMaxInternalCodeAsync(eventDto.EventCode, (int)Enums.ItemType.Event, cancellationToken);
            eventDto.InternalCode = maxInternalCode + 1;
        }

        // The entity is built only after the internal code is settled, so the code is persisted
        // with it.
        var entity = EventMapper.ToEntity(eventDto);
        await _itemRepository.CreateAsync(entity, cancellationToken);

        // The result is mapped back from the stored entity rather than returned from the input
        // DTO, so it reflects what the mapper wrote.
        var createdDto = EventMapper.ToDto(entity);
        await EnrichEventWithCountsAsync(createdDto, cancellationToken);

        // Push-based sync: notify connected clients about the new event
        if (!skipAutoSubscribe)
        {
            // When skipAutoSubscribe is true, as during inbound sync, no notification is pushed.
            // The origin is ServerCode, or ComputerName when ServerCode is null.
            _hubNotifier?.NotifyChangesAvailableAsync(createdDto.EventCode, "Event", _appSettings?.ServerCode ?? _appSettings?.ComputerName);
        }

        // Auto-assign this server to the new event so operators
        // who work in one-event-per-server mode don't need to manually
        // manage assignments for every event. Skipped during inbound sync.
        if (!skipAutoSubscribe
            && _serverEventAssignmentService != null
            && (_appSettings?.AutoAssignPrimaryOnCreate ?? false)
            && !string.IsNullOrWhiteSpace(_appSettings?.ServerCode))
        {
            // Auto-assignment needs the assignment service, AutoAssignPrimaryOnCreate set to true
            // and a non-blank ServerCode. The existing-assignment check prevents a duplicate
            // assignment. Any exception is logged as a warning and swallowed, so the created event
            // is still returned.
            try
            {
                var alreadyAssigned = await _serverEventAssignmentService
                    .IsServerAssignedToEventAsync(_appSettings.ServerCode, createdDto.EventCode, cancellationToken);
                if (!alreadyAssigned)
                {
                    // The Primary assignment may create and sync but not delete, and the server
                    // code is recorded as the acting user.
                    await _serverEventAssignmentService.AssignServerToEventAsync(
                        _appSettings.ServerCode,
                        createdDto.EventCode,
                        role: "Primary",
                        canCreate: true,
                        canSync: true,
                        canDelete: false,
                        currentUser: _appSettings.ServerCode,
                        notes: null,
                        cancellationToken: cancellationToken);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex,
                    "Auto-subscribe failed for event {EventCode}", createdDto.EventCode);
            }
        }

        // Eager per-event subscription so the cascade has parent rows
        // when child events appear.
        if (!skipAutoSubscribe)
        {
            // Gated by the same skipAutoSubscribe flag as the notification and the assignment
            // above.
            _syncSubscriptionNotifier?.EnsureSubscribedAsync(createdDto.EventCode, cancellationToken);
        }

        // Tracking: One row per change.
        if (_trackingWriter != null)
        {
            // The tracking snapshot is the serialized entity, while the change service below
            // receives the serialized DTO.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Event", entityId: createdDto.Id, eventCode: createdDto.EventCode,
                operation: "Created",
                snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        // A create has no before-image, so null is passed. The origin falls back from ServerCode
        // to ComputerName and then to "Unknown", and syncSource is passed through unchanged.
        if (_changeService != null)
            _changeService.RecordAsync(
                createdDto.Id, "Event", "Create", null,
                System.Text.Json.JsonSerializer.Serialize(createdDto),
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource, cancellationToken);

        return createdDto;
    }

    public async Task<EventDto> UpdateAsync(
        EventDto eventDto,
        CancellationToken cancellationToken = default,
        bool syncApply = false,
        string? syncSource = null)
    {
        if (eventDto == null) throw new ArgumentNullException(nameof(eventDto));
        // The id must also parse as a Guid further down, or Guid.Parse throws FormatException
        // after validation and lookup have already run.
        if (string.IsNullOrWhiteSpace(eventDto.Id)) throw new ArgumentException("Event ID is required for update.", nameof(eventDto));

        // isUpdate is true, so ValidateAsync leaves the id as it is.
        var validationResult = await ValidateAsync(eventDto, isUpdate: true);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        var existingEntity = await _itemRepository.GetByIdAsync(eventDto.Id, cancellationToken);

        // Unlike GetByIdAsync, a missing or non-event id throws rather than returning null.
        if (existingEntity == null || existingEntity.EntityType != (int)Enums.ItemType.Event)
        {
            throw new InvalidOperationException($"Event with ID '{eventDto.Id}' not found.");
        }

        // The old state is captured before UpdateEntity changes existingEntity in place. It
        // supplies both the changed-fields diff and the change entry's before-image.
        var oldDto = EventMapper.ToDto(existingEntity);

        // The event's own id is excluded, so keeping the same code is not a clash. Moving to a
        // code held by another event throws.
        if (await EventCodeExistsAsync(eventDto.EventCode, Guid.Parse(eventDto.Id), cancellationToken))
        {
            throw new InvalidOperationException($"Event code '{eventDto.EventCode}' already exists.");
        }

        // syncApply goes to the mapper as preserveTimestamp and also suppresses the hub
        // notification and the tracking row below. The change entry is still recorded, tagged with
        // syncSource.
        EventMapper.UpdateEntity(existingEntity, eventDto, null, preserveTimestamp: syncApply);
        await _itemRepository.UpdateAsync(existingEntity, cancellationToken);

        var updatedDto = EventMapper.ToDto(existingEntity);
        await EnrichEventWithCountsAsync(updatedDto, cancellationToken);

        // Push-based sync: notify connected clients about updated event
        if (_hubNotifier != null && !syncApply)
        {
            _hubNotifier.NotifyChangesAvailableAsync(updatedDto.EventCode, "Event", _appSettings?.ServerCode ?? _appSettings?.ComputerName);
        }

        // Tracking: One row per change. Skip inbound applies.
        if (_trackingWriter != null && !syncApply)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Event", entityId: updatedDto.Id, eventCode: updatedDto.EventCode,
                operation: "Updated",
                snapshotJson: System.Text.Json.JsonSerializer.Serialize(existingEntity),
                changedFieldsJson: TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto),
                ct: cancellationToken);
        }

        if (_changeService != null)
            _changeService.RecordAsync(
                updatedDto.Id, "Event", "Update",
                System.Text.Json.JsonSerializer.Serialize(oldDto),
                System.Text.Json.JsonSerializer.Serialize(updatedDto),
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource, cancellationToken);

        return updatedDto;
    }

    public async Task<bool> DeleteAsync(
        Guid eventId,
        CancellationToken cancellationToken = default,
        string? syncSource = null,
        Func<string, Task>? onProgress = null,
        bool deactivateServerAssignments = true)
    {
        // A missing or non-event id returns false instead of throwing.
        var entity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);

        if (entity == null || entity.EntityType != (int)Enums.ItemType.Event)
        {
            return false;
        }

        var eventCode = entity.EventCode;
        // One timestamp is shared by every row the cascade touches, so the event, its children and
        // orphaned people all carry the same modified time.
        var currentTimestamp = MappingExtensions.GetCurrentUnixTimestamp();

        // ─────────────────────────────────────────────────────────────
        // Cascade soft-delete:
        //   1. Event + every child item under this event_code
        //   2. Every item_participant link touching those items
        //   3. Every person (participant/presenter/crew/guest) who was
        //      only on links of this event → also soft-deleted
        //      People on links of OTHER events stay live.
        // ─────────────────────────────────────────────────────────────

        // Pre-capture candidate people IDs BEFORE the cascade deletes their links.
        var childItems = (await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken))
            .Where(i => i.Id != eventId.ToString())
            .ToList();

        // The fetched child items serve only for the count in this progress message.
        // CascadeDeleteEventEntitiesAsync queries the items again itself.
        if (onProgress is not null)
        {
            await onProgress($"Deleting Event '{entity.Title}': {childItems.Count} child items");
        }

        // Person ids are gathered, distinct and non-blank, while their links are still live.
        // Without a link repository the list is empty and no person is deleted.
        List<string> candidatePersonIds = _itemParticipantRepository == null
            ? new List<string>()
            : (await _itemParticipantRepository.GetByEventCodeAsync(eventCode))
                .Select(l => l.ParticipantId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct()
                .ToList();

        // Order matters. Child items and their links go first, then the event's own links and
        // metadata, and only then orphaned people, because a person counts as orphaned only once
        // all of this event's links to them are soft-deleted.
        await CascadeDeleteEventEntitiesAsync(eventCode, currentTimestamp, cancellationToken);

        // Cascade links on the event item itself.
        await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, eventId.ToString(), cancellationToken);

        // The event's metadata rows are removed by parent id, as each child's are in the cascade.
        if (_entityMetadataRepository != null)
            await _entityMetadataRepository.DeleteByParentEntityIdAsync(eventId.ToString());

        // A person linked to a session here and also to another event still has a live link and
        // stays. A person linked only within this event has none left and is soft-deleted.
        await CascadeDeleteOrphanedPeopleAsync(candidatePersonIds, eventCode, currentTimestamp, onProgress, cancellationToken);

        // Soft delete the parent event itself.
        entity.Deleted = (int)Enums.EntityStatus.Deleted;
        // The event row is marked only after all its dependents have been processed.
        entity.ModifiedAtUnixUTC = currentTimestamp;
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        // A delete carries neither a before-image nor an after-image in the change entry.
        if (_changeService != null)
            _changeService.RecordAsync(
                eventId.ToString(), "Event", "Delete", null, null,
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource, cancellationToken);

        // Tracking: One row per change.
        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Event", entityId: eventId.ToString(), eventCode: eventCode,
                operation: "SoftDeleted",
                snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        // Deactivate all server-event assignments for this event.
        // The event is gone from this server → no point syncing it.
        if (deactivateServerAssignments && _serverEventAssignmentService != null)
        {
            // Each active assignment is deactivated with the reason "event-delete-cascade", which
            // is the exact string UndeleteAsync matches to choose what to reactivate. A failure is
            // logged and true is still returned. Passing false for deactivateServerAssignments
            // leaves the assignments untouched.
            try
            {
                var assignments = (await _serverEventAssignmentService.GetByEventCodeAsync(eventCode, activeOnly: true, cancellationToken)).ToList();
                foreach (var assignment in assignments)
                {
                    await _serverEventAssignmentService.DeactivateAsync(assignment.Id, "event-delete-cascade", cancellationToken);
                }
                if (assignments.Count > 0 && onProgress is not null)
                {
                    await onProgress($"  {assignments.Count} server assignment(s) deactivated");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex,
                    "Event {EventCode} deleted but deactivating its server assignments failed", eventCode);
            }
        }

        if (onProgress is not null)
        {
            await onProgress($"  ✓ Event '{entity.Title}' deleted");
        }

        return true;
    }

    /// <summary>Undeletes an event and all its child items, restoring deleted status.</summary>
    public async Task<bool> UndeleteAsync(
        Guid eventId,
        CancellationToken cancellationToken = default,
        Func<string, Task>? onProgress = null)
    {
        // includeDeleted is needed because the target is normally soft-deleted.
        var entity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken, includeDeleted: true);

        if (entity == null || entity.EntityType != (int)Enums.ItemType.Event)
        {
            return false;
        }

        var eventCode = entity.EventCode;
        var currentTimestamp = MappingExtensions.GetCurrentUnixTimestamp();

        // Undelete all child items.
        var childItemsAll = await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken, includeDeleted: true);
        // Children are fetched including deleted rows. Every item under the code except the event
        // itself is set Live and tracked.
        var childList = childItemsAll.Where(i => i.Id != eventId.ToString()).ToList();

        if (onProgress is not null)
        {
            await onProgress($"Restoring Event '{entity.Title}': {childList.Count} child items");
        }

        foreach (var child in childList)
        {
            // Restore links FIRST so parent FK is valid if anything blows up mid-restore.
            await CascadeSyncTracking.RestoreLinksForItemAsync(_itemParticipantRepository, _trackingWriter, child.Id, cancellationToken);
            child.Deleted = (int)Enums.EntityStatus.Live;
            child.ModifiedAtUnixUTC = currentTimestamp;
            await _itemRepository.UpdateAsync(child, cancellationToken);
            await CascadeSyncTracking.RecordItemAsync(_trackingWriter, child, deleted: false, cancellationToken);
        }

        // Restore links on the event itself.
        await CascadeSyncTracking.RestoreLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, eventId.ToString(), cancellationToken);

        // Runs after the links have been restored, because it rebuilds the candidate list from the
        // event's link set.
        await CascadeRestoreOrphanedPeopleAsync(eventCode, currentTimestamp, onProgress, cancellationToken);

        // Restore the parent event itself.
        entity.Deleted = (int)Enums.EntityStatus.Live;
        // The parent event is set Live last, after its children and people.
        entity.ModifiedAtUnixUTC = currentTimestamp;
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Event", entityId: eventId.ToString(), eventCode: eventCode,
                operation: "Restored",
                snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        // Reactivate server-event assignments that were deactivated by the
        // delete cascade. Only reactivates assignments this same cascade
        // deactivated — manual unassignments stay inactive.
        if (_serverEventAssignmentService != null)
        {
            // Only assignments inactive with the cascade's own reason string are reactivated. A
            // failure is logged and the restore still returns true.
            try
            {
                var assignments = (await _serverEventAssignmentService.GetByEventCodeAsync(eventCode, activeOnly: false, cancellationToken))
                    .Where(a => !a.IsActive && a.UnassignedBy == "event-delete-cascade")
                    .ToList();
                foreach (var assignment in assignments)
                {
                    await _serverEventAssignmentService.ReactivateAsync(assignment.Id, "event-delete-cascade", cancellationToken);
                }
                if (assignments.Count > 0 && onProgress is not null)
                {
                    await onProgress($"  {assignments.Count} server assignment(s) reactivated");
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex,
                    "Event {EventCode} restored but reactivating its server assignments failed", eventCode);
            }
        }

        if (onProgress is not null)
        {
            await onProgress($"  ✓ Event '{entity.Title}' restored");
        }

        return true;
    }

    /// <summary>Walks items under an event (via direct event_code match) and soft-deletes
    /// them + their links.</summary>
    private async Task CascadeDeleteEventEntitiesAsync(string eventCode, long timestamp, CancellationToken cancellationToken)
    {
        // A blank code returns without touching any item.
        if (string.IsNullOrWhiteSpace(eventCode)) return;

        var allItems = await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken);
        // Items are filtered by type rather than by id, so Event-typed rows under the code are
        // left for the caller to mark.
        foreach (var item in allItems.Where(i => i.EntityType != (int)Enums.ItemType.Event))
        {
            // Links and metadata are removed even for items already marked deleted. Only live
            // items are updated and tracked, so a repeated run adds no duplicate item tracking
            // rows.
            await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
                _itemParticipantRepository, _trackingWriter, item.Id, cancellationToken);

            if (_entityMetadataRepository != null)
                await _entityMetadataRepository.DeleteByParentEntityIdAsync(item.Id);

            if (item.Deleted != (int)Enums.EntityStatus.Deleted)
            {
                item.Deleted = (int)Enums.EntityStatus.Deleted;
                item.ModifiedAtUnixUTC = timestamp;
                await _itemRepository.UpdateAsync(item, cancellationToken);
                await CascadeSyncTracking.RecordItemAsync(_trackingWriter, item, deleted: true, cancellationToken);
            }
        }
    }

    public async Task<bool> AddParticipantAsync(
        Guid eventId,
        Guid participantId,
        ItemParticipantType participantType = ItemParticipantType.Attendee,
        string? internalBarcode = null,
        string? externalBarcode = null,
        CancellationToken cancellationToken = default)
    {
        // Without a link repository no link can be stored, so the method returns false.
        if (_itemParticipantRepository == null)
        {
            return false;
        }

        var eventItem = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
        // Every failure path returns false rather than throwing, so the caller cannot tell which
        // check failed.
        if (eventItem == null || eventItem.EntityType != (int)Enums.ItemType.Event)
        {
            return false;
        }

        var participant = await _personRepository.GetByIdAsync(participantId.ToString(), cancellationToken);
        if (participant == null)
        {
            return false;
        }

        // Duplicates are detected per event, person and role, so the same person can be linked
        // again under a different role.
        var existingLink = await _itemParticipantRepository.GetByItemParticipantAndRoleAsync(eventId.ToString(), participantId.ToString(), (int)participantType);
        if (existingLink != null)
        {
            return false;
        }

        // The event code, internal codes and type names are copied onto the link at creation time.
        // The person's InternalCodeStr is preferred, with the numeric code as a string as
        // fallback. Barcodes are trimmed, and blank ones become null.
        var link = new ItemParticipant
        {
            Id = Guid.NewGuid().ToString(),
            EventCode = eventItem.EventCode,
            ItemId = eventId.ToString(),
            ItemInternalCode = eventItem.InternalCode.ToString(),
            ItemType = eventItem.EntityType,
            ItemTypeName = eventItem.EntityTypeName,
            ParticipantId = participantId.ToString(),
            ParticipantInternalCode = participant.InternalCodeStr ?? participant.InternalCode.ToString(),
            ItemParticipantType = (int)participantType,
            ItemParticipantTypeName = participantType.ToString(),
            IsPrimary = 0,
            InternalBarcode = string.IsNullOrWhiteSpace(internalBarcode) ? null : internalBarcode.Trim(),
            ExternalBarcode = string.IsNullOrWhiteSpace(externalBarcode) ? null : externalBarcode.Trim(),
            Deleted = (int)Enums.EntityStatus.Live,
            CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        };

        await _itemParticipantRepository.CreateAsync(link, cancellationToken);

        if (_trackingWriter != null)
        {
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, link, "Created", cancellationToken);
        }

        return true;
    }

    // ─────────────────────────────────────────────────────────────
    // Cascade helpers.
    // Operate on person IDs captured BEFORE the cascade so orphan
    // detection still works after the links are soft-deleted.
    // ─────────────────────────────────────────────────────────────

    /// <summary>For each candidate person: if they have no other live links,
    /// soft-delete them and record tracking with the cascade-deletion
    /// provenance marker in <c>modified_by</c>.</summary>
    private async Task CascadeDeleteOrphanedPeopleAsync(
        IReadOnlyCollection<string> candidatePersonIds,
        string eventCode,
        long timestamp,
        Func<string, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        // Without a link repository, orphan status cannot be checked, so nobody is deleted.
        if (_itemParticipantRepository == null) return;

        var deleted = 0;
        foreach (var personId in candidatePersonIds)
        {
            // Cancellation is checked once per person, so a cancelled run keeps the people already
            // updated.
            cancellationToken.ThrowIfCancellationRequested();

            // GetByParticipantIdAsync excludes Deleted=1 links, so an empty
            // result means this person has no other live event/session/etc.
            var remaining = await _itemParticipantRepository.GetByParticipantIdAsync(personId, cancellationToken);
            if (remaining.Any())
            {
                continue;  // person is still live elsewhere — leave alone
            }

            var person = await _personRepository.GetByIdAsync(personId, cancellationToken);
            // People already deleted are skipped. Their ModifiedBy is not overwritten with the
            // cascade marker, so a later restore will not revive them.
            if (person == null || person.Deleted == (int)Enums.EntityStatus.Deleted)
            {
                continue;
            }

            person.Deleted = (int)Enums.EntityStatus.Deleted;
            person.ModifiedAtUnixUTC = timestamp;
            // The marker is built from the event code. CascadeRestoreOrphanedPeopleAsync checks
            // for it before restoring anyone.
            person.ModifiedBy = CascadeSyncTracking.PersonCascadeDeleteMarker(eventCode);
            await _personRepository.UpdateAsync(person, cancellationToken);

            if (_trackingWriter != null)
            {
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Person", entityId: person.Id, eventCode: eventCode,
                    operation: "SoftDeleted",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(person),
                    ct: cancellationToken);
            }
            // Counted only for people actually soft-deleted here, which feeds the progress
            // message.
            deleted++;
        }

        if (deleted > 0 && onProgress is not null)
        {
            await onProgress($"  {deleted} orphaned person(s) soft-deleted (this was their last event)");
        }
    }

    /// <summary>Reverses the last-event orphan cascade. For each candidate
    /// person: if currently Deleted=1 AND was deleted via the cascade
    /// (provenance marker present), restore them. People who were
    /// independently soft-deleted are NOT restored — their own tombstone wins.</summary>
    private async Task CascadeRestoreOrphanedPeopleAsync(
        string eventCode,
        long timestamp,
        Func<string, Task>? onProgress,
        CancellationToken cancellationToken)
    {
        // Without a link repository there is no candidate list, so nothing is restored.
        if (_itemParticipantRepository == null) return;

        // Re-resolve candidates from the event's link set (which now includes
        // the restored links).
        var candidatePersonIds = (await _itemParticipantRepository.GetByEventCodeAsync(eventCode))
            .Select(l => l.ParticipantId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct()
            .ToList();

        var restored = 0;
        foreach (var personId in candidatePersonIds)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // includeDeleted is required because every person to restore is currently
            // soft-deleted.
            var person = await _personRepository.GetByIdAsync(personId, cancellationToken, includeDeleted: true);
            if (person == null) continue;
            if (person.Deleted != (int)Enums.EntityStatus.Deleted) continue;
            // Only people carrying the cascade marker pass. Anyone deleted on their own stays
            // deleted.
            if (!CascadeSyncTracking.WasPersonCascadeDeleted(person)) continue;

            person.Deleted = (int)Enums.EntityStatus.Live;
            person.ModifiedAtUnixUTC = timestamp;
            person.ModifiedBy = null;       // clear marker on restore
            await _personRepository.UpdateAsync(person, cancellationToken);

            if (_trackingWriter != null)
            {
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Person", entityId: person.Id, eventCode: eventCode,
                    operation: "Restored",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(person),
                    ct: cancellationToken);
            }
            restored++;
        }

        if (restored > 0 && onProgress is not null)
        {
            await onProgress($"  {restored} cascade-deleted person(s) restored");
        }
    }

    public async Task<bool> EventCodeExistsAsync(string eventCode, Guid? excludeEventId = null, CancellationToken cancellationToken = default)
    {
        // A blank code returns false, so create and update skip the uniqueness clash for it.
        if (string.IsNullOrWhiteSpace(eventCode))
        {
            return false;
        }

        var events = (await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken))
            .Where(e => e.EntityType == (int)Enums.ItemType.Event);

        if (excludeEventId.HasValue)
        {
            // With an id to exclude, an event checked against its own code finds only itself, and
            // the result is false unless another event shares the code.
            events = events.Where(e => e.Id != excludeEventId.Value.ToString());
        }

        return events.Any();
    }

    /// <summary>
    /// Delegates to the repository and maps no DTOs, so no enrichment runs.
    /// </summary>
    public async Task<int> GetCountAsync(CancellationToken cancellationToken = default)
    {
        return await _itemRepository.GetCountByEntityTypeAsync((int)Enums.ItemType.Event, cancellationToken);
    }

    public async Task<int> GetActiveCountAsync(CancellationToken cancellationToken = default)
    {
        return await _itemRepository.GetActiveCountByEntityTypeAsync((int)Enums.ItemType.Event, cancellationToken);
    }

    public async Task<Dictionary<string, object>> GetStatisticsAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        // Goes through GetByIdAsync, so the counts are already filled. Unlike that method, a
        // missing event throws.
        var eventDto = await GetByIdAsync(eventId, cancellationToken);
        if (eventDto == null)
        {
            throw new InvalidOperationException($"Event with ID '{eventId}' not found.");
        }

        // DurationDays counts whole days inclusively. An event from 09:00 on day one to 17:00 on
        // day three spans 2 days 8 hours, so Days is 2 and the result is 3.
        return new Dictionary<string, object>
        {
            ["EventCode"] = eventDto.EventCode,
            ["EventName"] = eventDto.Title,
            ["StartDate"] = eventDto.StartDate,
            ["EndDate"] = eventDto.EndDate,
            ["RoomCount"] = eventDto.RoomCount,
            ["SessionCount"] = eventDto.SessionCount,
            ["PresentationCount"] = eventDto.PresentationCount,
            ["ParticipantCount"] = eventDto.ParticipantCount,
            ["IsActive"] = eventDto.IsActive,
            ["DurationDays"] = (eventDto.EndDate - eventDto.StartDate).Days + 1
        };
    }

    /// <summary>
    /// Archiving clears IsActive but does not delete. The event leaves the active and upcoming
    /// lists but stays in GetAllAsync and the past list.
    /// </summary>
    public async Task<bool> ArchiveAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);

        if (entity == null || entity.EntityType != (int)Enums.ItemType.Event)
        {
            return false;
        }

        entity.IsActive = 0;
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
        {
            // The changed-field entry is written as IsActive going from "1" to "0".
            await _trackingWriter.RecordChangeAsync(
                entityType: "Event", entityId: entity.Id, eventCode: entity.EventCode,
                operation: "Updated",
                snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                changedFieldsJson: System.Text.Json.JsonSerializer.Serialize(
                    new[] { new { Field = "IsActive", OldValue = "1", NewValue = "0" } }),
                ct: cancellationToken);
        }

        return true;
    }

    public async Task<EventDto> DuplicateAsync(Guid sourceEventId, string newEventCode, bool copyData = false, CancellationToken cancellationToken = default)
    {
        // A blank new code throws before any lookup.
        if (string.IsNullOrWhiteSpace(newEventCode))
        {
            throw new ArgumentException("New event code is required.", nameof(newEventCode));
        }

        // The source must be a live event, because GetByIdAsync is used.
        var sourceDto = await GetByIdAsync(sourceEventId, cancellationToken);
        if (sourceDto == null)
        {
            throw new InvalidOperationException($"Source event with ID '{sourceEventId}' not found.");
        }

        if (await EventCodeExistsAsync(newEventCode, null, cancellationToken))
        {
            throw new InvalidOperationException($"Event code '{newEventCode}' already exists.");
        }

        // An empty Id and InternalCode 0 let CreateAsync treat this as new and assign the next
        // internal code. The copy starts inactive, with " (Copy)" appended to the title.
        var duplicateDto = new EventDto
        {
            Id = string.Empty,
            InternalCode = 0,
            EventCode = newEventCode,
            Title = sourceDto.Title + " (Copy)",
            SubTitle = sourceDto.SubTitle,
            Description = sourceDto.Description,
            StartDateTimeUnixUTC = sourceDto.StartDateTimeUnixUTC,
            EndDateTimeUnixUTC = sourceDto.EndDateTimeUnixUTC,
            StartDate = sourceDto.StartDate,
            EndDate = sourceDto.EndDate,
            Location = sourceDto.Location,
            Theme = sourceDto.Theme,
            Colour1 = sourceDto.Colour1,
            Colour2 = sourceDto.Colour2,
            IsActive = false,
            Organisation = sourceDto.Organisation,
            Sponsor = sourceDto.Sponsor,
            WebLinkUri = sourceDto.WebLinkUri
        };

        // Goes through the full CreateAsync, so validation, the code uniqueness check,
        // notification, auto-assignment and tracking all apply to the copy.
        return await CreateAsync(duplicateDto, cancellationToken);
    }

    public async Task<ValidationResult> ValidateAsync(EventDto eventDto, bool isUpdate = false)
    {
        // Returns a failure result rather than throwing. CreateAsync and UpdateAsync are the ones
        // that turn a failure into a ValidationException.
        if (eventDto == null)
        {
            return ValidationResult.Failure("Event data is required.");
        }

        var fvResult = await _validator.ValidateAsync(eventDto);
        if (!fvResult.IsValid)
        {
            // Only the FluentValidation error messages are kept; property names are dropped.
            return ValidationResult.Failure(fvResult.Errors.Select(e => e.ErrorMessage).ToList());
        }

        // This changes the caller's DTO: a whitespace id on create becomes an empty string.
        if (!isUpdate && string.IsNullOrWhiteSpace(eventDto.Id))
        {
            // Normalise a blank ID for create
            eventDto.Id = string.Empty;
        }

        return ValidationResult.Success();
    }

    private async Task EnrichEventWithCountsAsync(EventDto dto, CancellationToken cancellationToken)
    {
        // A null DTO is left alone, so callers need no null check.
        if (dto == null)
        {
            return;
        }

        // Counts include soft-deleted child items.
        var childItems = await _itemRepository.GetByEventCodeAsync(dto.EventCode, cancellationToken, includeDeleted: true);

        // Rooms, sessions and presentations are counted by entity type, and items of any other
        // type are ignored.
        var roomCount = childItems.Count(i => i.EntityType == (int)Enums.ItemType.Room);
        var sessionCount = childItems.Count(i => i.EntityType == (int)Enums.ItemType.Session);
        var presentationCount = childItems.Count(i => i.EntityType == (int)Enums.ItemType.Presentation);

        // The participant count comes from the person repository, queried by event id, not from
        // the link rows.
        var participants = await _personRepository.GetByEventIdAsync(dto.Id);
        var participantCount = participants.Count();

        EventMapper.EnrichWithCounts(dto, roomCount, sessionCount, presentationCount, participantCount);
    }
}

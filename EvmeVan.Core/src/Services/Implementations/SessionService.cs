/*
 * Sessions are stored as generic items in one repository, told apart by an entity type value, and
 * this service reads, filters, creates, updates, soft-deletes and restores them. Most reads load
 * every non-deleted session, filter in memory, map to DTOs and then fill in room name and
 * presentation count through EnrichSessionAsync. That enrichment makes extra repository calls for
 * each session. Writes validate, check room overlaps and persist; then they notify the sync hub
 * and record changes for sync and tracking when those optional collaborators were supplied. Delete
 * and restore work on the session's presentations and participant links before the session itself,
 * all stamped with one timestamp. Moderators are participant links in three roles, each keyed to a
 * line number from 1 to 3.
 */
using System.Text.Json;
using FluentValidation;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Mapping;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Session service that handles business logic for session management.
/// </summary>
public class SessionService : ISessionService
{
    /// <summary>
    /// Sessions, events, rooms and presentations are all read and written through this one item
    /// repository.
    /// </summary>
    private readonly IItemRepository _itemRepository;
    private readonly IValidator<SessionDto> _validator;
    private readonly IInternalCodeService _internalCodeService;
    /// <summary>
    /// The fields from here down are optional and stay null when not supplied. Most uses below
    /// check for null and then skip the step or return an empty result. AddModeratorAsync instead
    /// throws when it has no participant repository.
    /// </summary>
    private readonly IItemParticipantRepository? _itemParticipantRepository;
    private readonly IPersonRepository? _personRepository;
    private readonly ISyncHubNotifier? _hubNotifier;
    private readonly IEntityChangeService? _changeService;
    private readonly AppSettings? _appSettings;
    private readonly IEntityMetadataRepository? _entityMetadataRepository;
    private readonly ITrackingWriter? _trackingWriter;

    public SessionService(
        IItemRepository itemRepository,
        IValidator<SessionDto> validator,
        IInternalCodeService internalCodeService,
        IItemParticipantRepository? itemParticipantRepository = null,
        IPersonRepository? personRepository = null,
        ISyncHubNotifier? hubNotifier = null,
        IEntityChangeService? changeService = null,
        AppSettings? appSettings = null,
        IEntityMetadataRepository? entityMetadataRepository = null,
        ITrackingWriter? trackingWriter = null)
    {
        // Only the item repository, validator and code service are required. A null for any of
        // these three fails construction with ArgumentNullException, while every later parameter
        // defaults to null.
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _internalCodeService = internalCodeService ?? throw new ArgumentNullException(nameof(internalCodeService));
        _itemParticipantRepository = itemParticipantRepository; // Optional
        _personRepository = personRepository; // Optional
        _hubNotifier = hubNotifier; // Optional
        _changeService = changeService; // Optional
        _appSettings = appSettings; // Optional
        _entityMetadataRepository = entityMetadataRepository; // Optional
        _trackingWriter = trackingWriter; // Optional
    }

    #region Read Operations

    /// <summary>
    /// Gets an session by its identifier.
    /// </summary>
    public async Task<SessionDto?> GetByIdAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // The id is passed as its Guid string, and the false argument keeps soft-deleted items
        // out, so a deleted session reads as not found.
        var entity = await _itemRepository.GetByIdAsync(sessionId.ToString(), cancellationToken, false);
        // Items of every kind share the repository, so an id that belongs to an event, room or
        // presentation also yields null rather than a DTO of the wrong type.
        if (entity == null || entity.EntityType != (int)EntityType.Session)
            return null;

        // Only this lookup fills Moderators. The list and code lookups fill in room name and
        // presentation count but never call GetModeratorsAsync.
        var dto = SessionMapper.ToDto(entity);
        await EnrichSessionAsync(dto, cancellationToken);

        // Load moderators and set them on the DTO
        dto.Moderators = (await GetModeratorsAsync(dto.Id, cancellationToken)).ToList();

        return dto;
    }

    /// <summary>
    /// Gets an session by its code.
    /// </summary>
    public async Task<SessionDto?> GetBySessionCodeAsync(string sessionCode, CancellationToken cancellationToken = default)
    {
        // A blank code is treated as a caller error and throws, whereas SessionCodeExistsAsync
        // answers false for the same input.
        if (string.IsNullOrWhiteSpace(sessionCode))
            throw new ArgumentException("Session code cannot be empty.", nameof(sessionCode));

        // Every non-deleted session is loaded and filtered in memory, so the cost grows with the
        // total session count. The match is on the session code (InternalCodeStr) and ignores case.
        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // FirstOrDefault takes the first match in repository order. If two sessions share a code
        // that differs only in case, which one is returned depends on that order.
        var entity = allSessions.FirstOrDefault(s =>
            s.InternalCodeStr?.Equals(sessionCode, StringComparison.OrdinalIgnoreCase) == true);

        if (entity == null)
            return null;

        var dto = SessionMapper.ToDto(entity);
        await EnrichSessionAsync(dto, cancellationToken);
        return dto;
    }

    /// <summary>
    /// Gets all sessions across all events with enriched data.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        // Passing false excludes soft-deleted sessions; GetAllIncludingDeletedAsync differs only
        // in passing true.
        var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        var dtos = SessionMapper.ToDto(entities).ToList();

        // Enrichment runs one session at a time. Each session costs a room lookup when RoomId is
        // set plus a presentation query, so a list of N sessions makes up to 2N further repository
        // calls.
        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        // Sessions without a start time get DateTimeOffset.MinValue as their key and so come
        // first. OrderBy is stable, so ties keep repository order.
        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets all sessions including deleted ones across all events (for sync).
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
    {
        // Deleted sessions are included, but EnrichSessionAsync still counts only non-deleted
        // presentations. A deleted session whose presentations were deleted along with it
        // therefore reports zero.
        var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, true, cancellationToken);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets sessions by event identifier.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        // Get event entity to get EventCode
        var eventEntity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken, false);
        // An id that is missing, deleted or not an event gives an empty sequence instead of an
        // error.
        if (eventEntity == null || eventEntity.EntityType != (int)EntityType.Event)
            return Enumerable.Empty<SessionDto>();

        // One query by event code fetches every item of the event, of all entity types. The loop
        // below can then resolve rooms and counts from memory instead of calling
        // EnrichSessionAsync for each session.
        var allItems = (await _itemRepository.GetByEventCodeAsync(eventEntity.EventCode, cancellationToken, false)).ToList();
        var sessions = allItems.Where(e => e.EntityType == (int)EntityType.Session);
        var dtos = SessionMapper.ToDto(sessions).ToList();

        // ToDictionary needs unique item Ids and throws ArgumentException on a duplicate key.
        var itemsById = allItems.ToDictionary(e => e.Id);
        // Presentations are counted per SessionId string. A session with no presentations has no
        // key, and GetValueOrDefault below gives it 0. Example: presentations with SessionId A, A
        // and B give {A: 2, B: 1}.
        var presentationsBySessionId = allItems
            .Where(e => e.EntityType == (int)EntityType.Presentation && !string.IsNullOrEmpty(e.SessionId))
            .GroupBy(e => e.SessionId!)
            .ToDictionary(g => g.Key, g => g.Count());

        foreach (var dto in dtos)
        {
            string? roomName = null;
            // A room outside this event's items is not in itemsById, so it falls through to a
            // direct repository lookup. A room that is deleted or missing leaves roomName null.
            if (!string.IsNullOrWhiteSpace(dto.RoomId) && itemsById.TryGetValue(dto.RoomId, out var room))
                roomName = room.Title;
            else if (!string.IsNullOrWhiteSpace(dto.RoomId))
            {
                var roomEntity = await _itemRepository.GetByIdAsync(dto.RoomId, cancellationToken, false);
                roomName = roomEntity?.Title;
            }
            // The count here comes only from presentations carrying this event's code, while
            // EnrichSessionAsync queries by session id across all items.
            SessionMapper.EnrichWithRelatedData(dto, roomName, presentationsBySessionId.GetValueOrDefault(dto.Id));
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets sessions by room identifier.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetByRoomAsync(Guid roomId, CancellationToken cancellationToken = default)
    {
        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // The match is an exact, case-sensitive comparison with the Guid's lowercase hyphenated
        // string, so a RoomId stored in another format or case is not matched.
        var entities = allSessions.Where(e => e.RoomId == roomId.ToString());
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets sessions for a specific date.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetByDateAsync(long date, CancellationToken cancellationToken = default)
    {
        // Convert Unix timestamp to date range (start of day to end of day in UTC)
        var targetDate = DateTimeOffset.FromUnixTimeSeconds(date);
        // FromUnixTimeSeconds returns a zero offset, so the day bounds are UTC midnights. Example:
        // date 90000 (one day and one hour) gives startOfDay 86400 and endOfDay 172800.
        var startOfDay = new DateTimeOffset(targetDate.Date, targetDate.Offset).ToUnixTimeSeconds();
        var endOfDay = new DateTimeOffset(targetDate.Date.AddDays(1), targetDate.Offset).ToUnixTimeSeconds();

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // The window is half-open, so a session starting exactly at endOfDay belongs to the next
        // day. A session without a start time fails both comparisons and is left out.
        var entities = allSessions.Where(e =>
            e.StartDateTimeUnixUTC >= startOfDay &&
            e.StartDateTimeUnixUTC < endOfDay);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets sessions within a date range.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetByDateRangeAsync(long startDate, long endDate, CancellationToken cancellationToken = default)
    {
        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // Both ends are inclusive here, unlike GetByDateAsync. With startDate 86400 and endDate
        // 172800, a session starting at 172800 is returned.
        var entities = allSessions.Where(e =>
            e.StartDateTimeUnixUTC >= startDate &&
            e.StartDateTimeUnixUTC <= endDate);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Gets currently active sessions (sessions happening now).
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetCurrentSessionsAsync(CancellationToken cancellationToken = default)
    {
        // now is read once, so every session is compared against the same instant.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // A session is current when now lies within its closed start-to-end interval and IsActive
        // is 1. A session missing either bound is never returned, because a lifted comparison with
        // null is false.
        var entities = allSessions.Where(e =>
            e.StartDateTimeUnixUTC <= now &&
            e.EndDateTimeUnixUTC >= now &&
            e.IsActive == 1);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        // No fallback key is needed here: sessions without a start time cannot pass the filter
        // above.
        return dtos.OrderBy(s => s.StartDateTime);
    }

    /// <summary>
    /// Gets upcoming sessions (sessions that will start soon).
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetUpcomingSessionsAsync(int withinMinutes = 60, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The upper bound comes from a second read of the clock. Example: with now 1000 and
        // withinMinutes 60, futureTime is about 4600. A session starting at 1000 is excluded as
        // already started, and one at 4600 is included.
        var futureTime = DateTimeOffset.UtcNow.AddMinutes(withinMinutes).ToUnixTimeSeconds();

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        var entities = allSessions.Where(e =>
            e.StartDateTimeUnixUTC > now &&
            e.StartDateTimeUnixUTC <= futureTime &&
            e.IsActive == 1);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime);
    }

    /// <summary>
    /// Gets sessions by theme/track.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> GetByTrackAsync(string track, CancellationToken cancellationToken = default)
    {
        // A blank track returns nothing rather than every session.
        if (string.IsNullOrWhiteSpace(track))
            return Enumerable.Empty<SessionDto>();

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // Theme must match in full, ignoring case. A partial match like the one SearchAsync makes
        // is not accepted here.
        var entities = allSessions.Where(e =>
            e.Theme?.Equals(track, StringComparison.OrdinalIgnoreCase) == true);
        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Searches sessions by title, description, track, or type.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
            return Enumerable.Empty<SessionDto>();

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // Lowercasing both sides with the invariant culture makes the substring test ignore case.
        // Example: the term 'Workshop' matches a Type of 'workshop session' or a Title containing
        // 'WORKSHOP'.
        var searchLower = searchTerm.ToLowerInvariant();

        var entities = allSessions.Where(e =>
            (e.Title?.ToLowerInvariant().Contains(searchLower) == true) ||
            (e.Description?.ToLowerInvariant().Contains(searchLower) == true) ||
            (e.Theme?.ToLowerInvariant().Contains(searchLower) == true) ||
            (e.Type?.ToLowerInvariant().Contains(searchLower) == true));

        var dtos = SessionMapper.ToDto(entities).ToList();

        foreach (var dto in dtos)
        {
            await EnrichSessionAsync(dto, cancellationToken);
        }

        // Search results are ordered by title, not by start time like the other reads, and null
        // titles sort first.
        return dtos.OrderBy(s => s.Title);
    }

    #endregion

    #region Create Operations

    /// <summary>
    /// Creates a new session.
    /// </summary>
    public async Task<SessionDto> CreateAsync(SessionDto sessionDto, CancellationToken cancellationToken = default, string? syncSource = null)
    {
        if (sessionDto == null)
            throw new ArgumentNullException(nameof(sessionDto));

        // Validation runs with isUpdate false, which also turns a blank Id into an empty string.
        // Failures become one ValidationException whose message joins the errors with '; '.
        var validationResult = await ValidateAsync(sessionDto, isUpdate: false);
        if (!validationResult.IsValid)
            throw new ValidationException(string.Join("; ", validationResult.Errors));

        // Check for scheduling conflicts
        var conflicts = await CheckSchedulingConflictsAsync(sessionDto, cancellationToken);
        // Any overlapping session in the same room blocks creation. The check runs before the code
        // is requested, so NextAsync is not called for a rejected session.
        if (conflicts.Any())
        {
            var conflictMessages = conflicts.Select(c => $"Conflict with session '{c.Title}' at {c.StartDateTime}");
            throw new InvalidOperationException($"Scheduling conflicts detected: {string.Join("; ", conflictMessages)}");
        }

        // The numeric code is zeroed. The readable code string comes from the code service, scoped
        // by ParentId when it is set and by EventCode otherwise, with 'S' as the kind argument.
        sessionDto.InternalCode = 0;
        // generate user-friendly code from format string instead of database ID
        sessionDto.InternalCodeStr = await _internalCodeService.NextAsync(sessionDto.ParentId ?? sessionDto.EventCode, sessionDto.EventCode, "S", cancellationToken);

        // The entity is built only after the code string is set, so the stored item carries it.
        var entity = SessionMapper.ToEntity(sessionDto, sessionDto.EventCode);
        await _itemRepository.CreateAsync(entity, cancellationToken);

        // The returned DTO is mapped back from the saved entity rather than reusing the input, so
        // values set during mapping or saving show up in it.
        var createdDto = SessionMapper.ToDto(entity);
        await EnrichSessionAsync(createdDto, cancellationToken);

        // Notify sync hub about new change
        if (_hubNotifier != null)
        {
            // The notification task is discarded rather than awaited, so CreateAsync returns
            // without waiting for it and never sees an exception it raises.
            _ = _hubNotifier.NotifyChangesAvailableAsync(createdDto.EventCode, "Session");
        }

        // Record change for sync
        if (_changeService != null)
        {
            // This call is not awaited either. The record holds no old state and the new DTO as
            // JSON. The origin falls back from ServerCode to ComputerName to 'Unknown', the same
            // chain used in UpdateAsync and DeleteAsync.
            _ = _changeService.RecordAsync(
                createdDto.Id,
                "Session",
                "Create",
                null,
                JsonSerializer.Serialize(createdDto),
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null)
        {
            // Unlike the two calls above, tracking is awaited, and it serializes the entity rather
            // than the DTO.
            await _trackingWriter.RecordChangeAsync("Session", createdDto.Id, createdDto.EventCode, "Created", JsonSerializer.Serialize(entity), ct: cancellationToken);
        }

        return createdDto;
    }

    /// <summary>
    /// Creates multiple sessions in batch.
    /// </summary>
    public async Task<IEnumerable<SessionDto>> CreateBatchAsync(IEnumerable<SessionDto> sessions, CancellationToken cancellationToken = default)
    {
        // A null or empty input returns an empty sequence. Any() starts enumerating the source,
        // and the loop below enumerates it again.
        if (sessions == null || !sessions.Any())
            return Enumerable.Empty<SessionDto>();

        var createdDtos = new List<SessionDto>();

        foreach (var sessionDto in sessions)
        {
            // Each session goes through CreateAsync on its own, so earlier ones stay saved when a
            // later one fails. A session that throws for any reason is left out of the result, and
            // no error is returned, so the result can be shorter than the input.
            try
            {
                var createdDto = await CreateAsync(sessionDto, cancellationToken);
                createdDtos.Add(createdDto);
            }
            catch (Exception)
            {
                // Continue with next session on error
            }
        }

        return createdDtos;
    }

    #endregion

    #region Update Operations

    /// <summary>
    /// Updates an existing session.
    /// </summary>
    public async Task<SessionDto> UpdateAsync(SessionDto sessionDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null)
    {
        if (sessionDto == null)
            throw new ArgumentNullException(nameof(sessionDto));

        if (string.IsNullOrWhiteSpace(sessionDto.Id))
            throw new ArgumentException("Session ID is required for update.", nameof(sessionDto));

        // isUpdate true leaves the Id as given; it was already checked to be non-blank above.
        var validationResult = await ValidateAsync(sessionDto, isUpdate: true);
        if (!validationResult.IsValid)
            throw new ValidationException(string.Join("; ", validationResult.Errors));

        // The existing item must be a non-deleted session. A deleted one reads as not found, so it
        // must go through UndeleteAsync before it can be updated.
        var existingEntity = await _itemRepository.GetByIdAsync(sessionDto.Id, cancellationToken, false);
        if (existingEntity == null || existingEntity.EntityType != (int)EntityType.Session)
            throw new InvalidOperationException($"Session with ID '{sessionDto.Id}' not found.");

        // Check for scheduling conflicts
        var conflicts = await CheckSchedulingConflictsAsync(sessionDto, cancellationToken);
        // The session's own stored row overlaps its new times whenever the old and new intervals
        // intersect, so it is removed from the list. Only other sessions can block the update. The
        // room compared is the DTO's RoomId, so moving a session checks the target room.
        conflicts = conflicts.Where(c => c.Id != sessionDto.Id);
        if (conflicts.Any())
        {
            var conflictMessages = conflicts.Select(c => $"Conflict with session '{c.Title}' at {c.StartDateTime}");
            throw new InvalidOperationException($"Scheduling conflicts detected: {string.Join("; ", conflictMessages)}");
        }

        // The old state is mapped before UpdateEntity changes existingEntity in place; afterwards
        // the entity holds only the new values.
        var oldDto = SessionMapper.ToDto(existingEntity); // Capture old state

        // With syncApply, the mapper keeps the incoming modification time, since the update comes
        // from another node.
        SessionMapper.UpdateEntity(existingEntity, sessionDto, preserveTimestamp: syncApply);
        await _itemRepository.UpdateAsync(existingEntity, cancellationToken);

        var updatedDto = SessionMapper.ToDto(existingEntity);
        await EnrichSessionAsync(updatedDto, cancellationToken);

        // Notify sync hub about new change
        if (_hubNotifier != null && !syncApply)
        {
            // Only local edits notify the hub. The change-service record below is still written
            // for sync-applied updates too, carrying syncSource.
            _ = _hubNotifier.NotifyChangesAvailableAsync(updatedDto.EventCode, "Session");
        }

        // Record change for sync
        if (_changeService != null)
        {
            // Old and new DTOs are both serialized, so the record holds a before and an after
            // image.
            _ = _changeService.RecordAsync(
                updatedDto.Id,
                "Session",
                "Update",
                JsonSerializer.Serialize(oldDto),
                JsonSerializer.Serialize(updatedDto),
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null && !syncApply)
        {
            // The changed-field JSON compares the before and after DTOs, and sync-applied updates
            // skip this tracking write entirely.
            var changedFields = TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto);
            await _trackingWriter.RecordChangeAsync("Session", updatedDto.Id, updatedDto.EventCode, "Updated", JsonSerializer.Serialize(existingEntity), changedFields, ct: cancellationToken);
        }

        return updatedDto;
    }

    #endregion

    #region Delete Operations

    /// <summary>
    /// Deletes an session by identifier (soft delete).
    /// </summary>
    public async Task<bool> DeleteAsync(Guid sessionId, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null)
    {
        // Only a non-deleted session is found, so a second delete of the same session returns
        // false and writes nothing.
        var entity = await _itemRepository.GetByIdAsync(sessionId.ToString(), cancellationToken, false);
        if (entity == null || entity.EntityType != (int)EntityType.Session)
            return false;

        // One timestamp is shared by the session and all its presentations, so the whole cascade
        // shows a single modification time.
        var timestamp = MappingExtensions.GetCurrentUnixTimestamp();

        // Cascade-soft-delete all presentations in this session first.
        var presentations = (await _itemRepository.GetBySessionIdAsync(sessionId.ToString(), includeDeleted: false)).ToList();
        if (onProgress != null)
            await onProgress($"Deleting Session '{entity.Title}': {presentations.Count} presentations");

        // For each presentation, its participant links are soft-deleted and its metadata removed
        // before the item itself is flagged. Metadata is left alone when no metadata repository
        // was supplied.
        foreach (var pres in presentations)
        {
            await CascadeSyncTracking.SoftDeleteLinksForItemAsync(_itemParticipantRepository, _trackingWriter, pres.Id, cancellationToken);
            if (_entityMetadataRepository != null)
                await _entityMetadataRepository.DeleteByParentEntityIdAsync(pres.Id);
            if (pres.Deleted != 1)
            {
                pres.Deleted = 1;
                pres.ModifiedAtUnixUTC = timestamp;
                await _itemRepository.UpdateAsync(pres, cancellationToken);
                // Each presentation's delete is tracked on its own through the cascade helper,
                // while the change-service record below covers only the session.
                await CascadeSyncTracking.RecordItemAsync(_trackingWriter, pres, deleted: true, cancellationToken);
            }
        }

        // The session's own links and metadata are handled after its presentations and before the
        // session row is flagged.
        await CascadeSyncTracking.SoftDeleteLinksForItemAsync(_itemParticipantRepository, _trackingWriter, sessionId.ToString(), cancellationToken);
        if (_entityMetadataRepository != null)
            await _entityMetadataRepository.DeleteByParentEntityIdAsync(sessionId.ToString());

        // The row stays in place with Deleted set to 1, which is what lets UndeleteAsync find and
        // restore it.
        entity.Deleted = 1;
        entity.ModifiedAtUnixUTC = timestamp;
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_changeService != null)
        {
            // No entity JSON goes into this record; the tracking write below does serialize the
            // flagged entity.
            _ = _changeService.RecordAsync(
                sessionId.ToString(),
                "Session",
                "Delete",
                null,
                null, // For delete, we do not need to serialize the entity changes
                _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync("Session", sessionId.ToString(), entity.EventCode, "SoftDeleted", JsonSerializer.Serialize(entity), ct: cancellationToken);
        }

        // When a progress callback is given, it is awaited once before the presentations are
        // processed and once at the end, so a slow callback slows the delete.
        if (onProgress != null)
            await onProgress($"  ✓ Session '{entity.Title}' deleted");

        return true;
    }

    /// <summary>
    /// Restores a soft-deleted Session and cascade-restores all its presentations.
    /// </summary>
    public async Task<bool> UndeleteAsync(Guid sessionId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null)
    {
        // includeDeleted true is needed because the session is normally soft-deleted. An active
        // session is also accepted, and its presentations are still processed.
        var entity = await _itemRepository.GetByIdAsync(sessionId.ToString(), cancellationToken, includeDeleted: true);
        if (entity == null || entity.EntityType != (int)EntityType.Session)
            return false;

        var timestamp = MappingExtensions.GetCurrentUnixTimestamp();

        // Cascade-restore all presentations in this session first.
        var presentations = (await _itemRepository.GetBySessionIdAsync(sessionId.ToString(), includeDeleted: true)).ToList();
        if (onProgress != null)
            await onProgress($"Restoring Session '{entity.Title}': {presentations.Count} presentations");

        // Every presentation linked to the session is restored, including any deleted separately
        // before the session was, because the query includes deleted items and no Deleted check is
        // made.
        foreach (var pres in presentations)
        {
            // Links are restored before the presentation, in the same order the delete used.
            // Metadata removed by DeleteAsync is not recreated here.
            await CascadeSyncTracking.RestoreLinksForItemAsync(_itemParticipantRepository, _trackingWriter, pres.Id, cancellationToken);
            pres.Deleted = 0;
            pres.ModifiedAtUnixUTC = timestamp;
            await _itemRepository.UpdateAsync(pres, cancellationToken);
            await CascadeSyncTracking.RecordItemAsync(_trackingWriter, pres, deleted: false, cancellationToken);
        }

        await CascadeSyncTracking.RestoreLinksForItemAsync(_itemParticipantRepository, _trackingWriter, sessionId.ToString(), cancellationToken);

        // The session is cleared last with the shared timestamp. A restore makes no change-service
        // record and no hub notification, only the tracking write below.
        entity.Deleted = 0;
        entity.ModifiedAtUnixUTC = timestamp;
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
            await _trackingWriter.RecordChangeAsync("Session", sessionId.ToString(), entity.EventCode, "Restored", JsonSerializer.Serialize(entity), ct: cancellationToken);

        if (onProgress != null)
            await onProgress($"  ✓ Session '{entity.Title}' restored");

        return true;
    }

    #endregion

    #region Validation & Utility Operations

    /// <summary>
    /// Checks if an session code already exists.
    /// </summary>
    public async Task<bool> SessionCodeExistsAsync(string sessionCode, Guid? excludeSessionId = null, CancellationToken cancellationToken = default)
    {
        // Unlike GetBySessionCodeAsync, a blank code gives false rather than an exception.
        if (string.IsNullOrWhiteSpace(sessionCode))
            return false;

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        var duplicates = allSessions.Where(s =>
            s.InternalCodeStr?.Equals(sessionCode, StringComparison.OrdinalIgnoreCase) == true);

        // The excluded id is compared as the Guid's lowercase string, which lets an update check
        // its own code without matching itself.
        if (excludeSessionId.HasValue)
            duplicates = duplicates.Where(s => s.Id != excludeSessionId.Value.ToString());

        return duplicates.Any();
    }

    /// <summary>
    /// Gets all presentations for a session.
    /// </summary>
    public async Task<IEnumerable<PresentationDto>> GetPresentationsAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Presentations are found by ParentId, which AssignPresentationAsync sets together with
        // SessionId. A presentation that carries only SessionId is not listed here.
        var entities = await _itemRepository.GetByParentIdAsync(sessionId.ToString(), cancellationToken);
        var presentations = entities.Where(p => p.EntityType == (int)EntityType.Presentation);
        // A missing Order sorts as 0, and start time breaks ties. Example: orders 2, none and 1
        // come out as none, 1, 2.
        return PresentationMapper.ToDto(presentations)
            .OrderBy(p => p.Order ?? 0)
            .ThenBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Assigns an presentation to a session.
    /// </summary>
    public async Task<bool> AssignPresentationAsync(Guid sessionId, Guid presentationId, int? sequenceNumber = null, CancellationToken cancellationToken = default)
    {
        // Both items must exist, be non-deleted and have the right entity type; otherwise the
        // method returns false and changes nothing.
        var session = await _itemRepository.GetByIdAsync(sessionId.ToString(), cancellationToken, false);
        if (session == null || session.EntityType != (int)EntityType.Session)
            return false;

        var presentation = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken, false);
        if (presentation == null || presentation.EntityType != (int)EntityType.Presentation)
            return false;

        // SessionId, ParentId and ParentType are set together, because GetPresentationsAsync reads
        // ParentId while EnrichSessionAsync and DeleteAsync query by session id.
        presentation.SessionId = sessionId.ToString();
        presentation.ParentId = sessionId.ToString();
        presentation.ParentType = (int)EntityType.Session;
        // Without a sequence number the presentation keeps its previous Order, even when it moves
        // from another session.
        if (sequenceNumber.HasValue)
            presentation.Order = sequenceNumber.Value;
        presentation.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();

        // Only the item update is written; the reassignment makes no tracking or change record.
        await _itemRepository.UpdateAsync(presentation, cancellationToken);
        return true;
    }

    /// <summary>
    /// Removes an presentation from a session.
    /// </summary>
    public async Task<bool> RemovePresentationAsync(Guid sessionId, Guid presentationId, CancellationToken cancellationToken = default)
    {
        // The session itself is not loaded. The presentation must name this session in SessionId,
        // so a removal against the wrong session returns false.
        var presentation = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken, false);
        if (presentation == null || presentation.EntityType != (int)EntityType.Presentation)
            return false;

        if (presentation.SessionId != sessionId.ToString())
            return false;

        // All four link fields are cleared, Order included, leaving a presentation with no
        // session.
        presentation.SessionId = null;
        presentation.ParentId = null;
        presentation.ParentType = null;
        presentation.Order = null;
        presentation.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();

        await _itemRepository.UpdateAsync(presentation, cancellationToken);
        return true;
    }

    /// <summary>
    /// Reorders presentations within a session.
    /// </summary>
    public async Task<bool> ReorderPresentationsAsync(Guid sessionId, Dictionary<Guid, int> presentationOrder, CancellationToken cancellationToken = default)
    {
        // A null or empty map returns false before any lookup.
        if (presentationOrder == null || !presentationOrder.Any())
            return false;

        var session = await _itemRepository.GetByIdAsync(sessionId.ToString(), cancellationToken, false);
        if (session == null || session.EntityType != (int)EntityType.Session)
            return false;

        // Entries are skipped when their item is missing, deleted, not a presentation or in
        // another session. The method still returns true when the session exists, even if no entry
        // was applied.
        foreach (var kvp in presentationOrder)
        {
            var presentation = await _itemRepository.GetByIdAsync(kvp.Key.ToString(), cancellationToken, false);
            if (presentation != null && presentation.EntityType == (int)EntityType.Presentation && presentation.SessionId == sessionId.ToString())
            {
                presentation.Order = kvp.Value;
                // Each updated presentation gets its own clock reading rather than one shared
                // timestamp.
                presentation.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
                await _itemRepository.UpdateAsync(presentation, cancellationToken);
            }
        }

        return true;
    }

    /// <summary>
    /// Checks for scheduling conflicts (overlapping sessions in the same room).
    /// </summary>
    public async Task<IEnumerable<SessionDto>> CheckSchedulingConflictsAsync(SessionDto sessionDto, CancellationToken cancellationToken = default)
    {
        // With no room, or a missing start or end, the result is empty and callers carry on as if
        // there were no conflict.
        if (sessionDto == null || string.IsNullOrWhiteSpace(sessionDto.RoomId))
            return Enumerable.Empty<SessionDto>();

        if (sessionDto.StartDateTime == null || sessionDto.EndDateTime == null)
            return Enumerable.Empty<SessionDto>();

        // Precomputed Unix fields take precedence over converting the DateTimeOffset values.
        var startUnix = sessionDto.StartDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(sessionDto.StartDateTime);
        var endUnix = sessionDto.EndDateTimeUnixUTC ?? MappingExtensions.DateTimeOffsetToUnix(sessionDto.EndDateTime);

        var allSessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
        // RoomId is compared as an exact string, and deleted sessions are already excluded by the
        // false passed above.
        var sessionsInRoom = allSessions.Where(e => e.RoomId == sessionDto.RoomId);

        // Find sessions that overlap with the given time range
        var conflicts = new List<SessionDto>();
        foreach (var session in sessionsInRoom)
        {
            // Two intervals overlap when each starts before the other ends. Example: an existing
            // 1000 to 2000 and a new 2000 to 3000 do not conflict, because 2000 < 2000 is false,
            // so back-to-back sessions are allowed; a new 1500 to 2500 conflicts.
            if (session.StartDateTimeUnixUTC == null || session.EndDateTimeUnixUTC == null)
                continue;

            // Check for overlap: sessionStart < existingEnd && sessionEnd > existingStart
            if (endUnix > session.StartDateTimeUnixUTC && startUnix < session.EndDateTimeUnixUTC)
            {
                // Conflicts are mapped without enrichment. CreateAsync and UpdateAsync read only
                // Title and StartDateTime from them for their messages.
                conflicts.Add(SessionMapper.ToDto(session));
            }
        }

        return conflicts;
    }

    /// <summary>
    /// Gets the count of sessions for an event.
    /// </summary>
    public async Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        // With an event id, the event's items are loaded and its sessions counted in memory.
        // Without one, the repository counts all sessions.
        if (eventId.HasValue)
        {
            // Get event entity to get EventCode
            var eventEntity = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken, false);
            // A missing or deleted event gives 0.
            if (eventEntity == null)
                return 0;

            var allSessionsForEvent = await _itemRepository.GetByEventCodeAsync(eventEntity.EventCode, cancellationToken, false);
            return allSessionsForEvent.Count(e => e.EntityType == (int)EntityType.Session);
        }

        return await _itemRepository.GetCountByEntityTypeAsync((int)EntityType.Session, cancellationToken);
    }

    /// <summary>
    /// Gets the count of sessions for a specific date.
    /// </summary>
    public async Task<int> GetCountByDateAsync(long date, Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        // Convert Unix timestamp to date range (start of day to end of day in UTC)
        var targetDate = DateTimeOffset.FromUnixTimeSeconds(date);
        // TimeSpan.Zero is given explicitly, so the day bounds are UTC midnights as in
        // GetByDateAsync; 90000 again gives 86400 and 172800.
        var startOfDay = new DateTimeOffset(targetDate.Date, TimeSpan.Zero).ToUnixTimeSeconds();
        var endOfDay = new DateTimeOffset(targetDate.Date.AddDays(1), TimeSpan.Zero).ToUnixTimeSeconds();

        // eventCode stays null when no event id is given, and that null is passed on as the event
        // argument.
        string? eventCode = null;
        if (eventId.HasValue)
        {
            var eventEntity = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken, false);
            if (eventEntity == null)
                return 0;
            eventCode = eventEntity.EventCode;
        }

        return await _itemRepository.GetCountByEntityTypeAndDateRangeAsync(
            (int)EntityType.Session,
            startOfDay,
            endOfDay,
            eventCode,
            cancellationToken);
    }

    /// <summary>
    /// Gets session statistics by event.
    /// </summary>
    public async Task<Dictionary<string, object>> GetStatisticsAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        // The figures come from GetByEventAsync, so only non-deleted sessions of that event are
        // counted, each with its presentation count already filled.
        var sessions = (await GetByEventAsync(eventId, cancellationToken)).ToList();

        // Because the dictionary stores object, the average is a double when sessions exist and
        // the int 0 otherwise. Example: presentation counts 3, 1 and 2 give a total of 6 and an
        // average of 2.0.
        var stats = new Dictionary<string, object>
        {
            ["TotalSessions"] = sessions.Count,
            ["ActiveSessions"] = sessions.Count(s => s.IsActive),
            ["CancelledSessions"] = sessions.Count(s => s.IsCancelled),
            ["TotalPresentations"] = sessions.Sum(s => s.PresentationCount),
            ["AveragePresentationsPerSession"] = sessions.Count > 0 ? sessions.Average(s => s.PresentationCount) : 0,
            ["SessionsWithRoom"] = sessions.Count(s => !string.IsNullOrWhiteSpace(s.RoomId)),
            ["SessionsWithoutRoom"] = sessions.Count(s => string.IsNullOrWhiteSpace(s.RoomId))
        };

        // Add tracks statistics
        var tracksStats = sessions
            .GroupBy(s => s.Theme ?? "Unknown")
            .ToDictionary(g => g.Key, g => (object)g.Count());
        // Sessions with no theme are grouped under 'Unknown'. Keys use the default case-sensitive
        // comparer, so 'AI' and 'ai' form separate groups.
        stats["SessionsByTrack"] = tracksStats;

        return stats;
    }

    /// <summary>
    /// Imports sessions from external data.
    /// </summary>
    public async Task<ImportResult> ImportAsync(IEnumerable<Dictionary<string, string?>> sourceData, Guid eventId, CancellationToken cancellationToken = default)
    {
        // Empty input returns the empty result. A missing event gives a single error and no rows
        // are processed.
        var result = new ImportResult();

        if (sourceData == null || !sourceData.Any())
            return result;

        // Get event entity to get EventCode
        var eventEntity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken, false);
        if (eventEntity == null)
        {
            result.Errors.Add($"Event with ID '{eventId}' not found.");
            return result;
        }

        // Rows are independent: each one goes through CreateAsync, a failing row adds one error
        // and one failure count, and later rows still run.
        foreach (var row in sourceData)
        {
            try
            {
                // Each field tries a primary column, then an alternative. Example: a row with
                // SessionTitle 'Opening' and Track 'Main' but no Title gives Title 'Opening' and
                // Theme 'Main'. A row with neither title column gets 'Untitled Session'. Columns
                // not named here are not read.
                var sessionDto = new SessionDto
                {
                    EventCode = eventEntity.EventCode,
                    Title = row.GetValueOrDefault("Title") ?? row.GetValueOrDefault("SessionTitle") ?? "Untitled Session",
                    Description = row.GetValueOrDefault("Description"),
                    Theme = row.GetValueOrDefault("Track") ?? row.GetValueOrDefault("Theme"),
                    ModeratorLine1Title = row.GetValueOrDefault("Chair") ?? row.GetValueOrDefault("Moderator"),
                    Type = row.GetValueOrDefault("Type") ?? row.GetValueOrDefault("SessionType")
                };

                // Parse dates if available
                if (row.TryGetValue("StartTime", out var startTimeStr) && !string.IsNullOrWhiteSpace(startTimeStr))
                {
                    // DateTimeOffset.TryParse uses the current culture. A value it cannot parse
                    // leaves the time unset instead of failing the row.
                    if (DateTimeOffset.TryParse(startTimeStr, out var startTime))
                        sessionDto.StartDateTime = startTime;
                }

                if (row.TryGetValue("EndTime", out var endTimeStr) && !string.IsNullOrWhiteSpace(endTimeStr))
                {
                    if (DateTimeOffset.TryParse(endTimeStr, out var endTime))
                        sessionDto.EndDateTime = endTime;
                }

                await CreateAsync(sessionDto, cancellationToken);
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                // Only the exception message is kept, with no row number or row data.
                result.Errors.Add($"Row error: {ex.Message}");
            }
        }

        return result;
    }

    /// <summary>
    /// Duplicates an existing session.
    /// </summary>
    public async Task<SessionDto> DuplicateAsync(Guid sourceSessionId, string newSessionCode, bool copyPresentations = false, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(newSessionCode))
            throw new ArgumentException("New session code is required.", nameof(newSessionCode));

        // The source is read through GetByIdAsync, so a deleted source is not found and this
        // throws.
        var sourceSession = await GetByIdAsync(sourceSessionId, cancellationToken);
        if (sourceSession == null)
            throw new InvalidOperationException($"Source session with ID '{sourceSessionId}' not found.");

        // The copy starts inactive and keeps the times but not the room, since in the source's room
        // CreateAsync would reject it as conflicting with the source.
        var newSessionDto = new SessionDto
        {
            Id = string.Empty, // Clear ID for new session
            InternalCode = 0,  // New internal code
            EventCode = sourceSession.EventCode,
            Title = sourceSession.Title + " (Copy)",
            Description = sourceSession.Description,
            Theme = sourceSession.Theme,
            ModeratorLine1Title = sourceSession.ModeratorLine1Title,
            Type = sourceSession.Type,
            StartDateTime = sourceSession.StartDateTime,
            EndDateTime = sourceSession.EndDateTime,
            IsActive = false // Start as inactive
        };

        // The copy goes through CreateAsync, so it is validated and conflict-checked like any new
        // session and gets its own code.
        var createdDto = await CreateAsync(newSessionDto, cancellationToken);

        // Optionally copy presentations
        if (copyPresentations)
        {
            // Each presentation is stored again under a new id and code in the copy, so the source
            // session keeps its own.
            var sourcePresentations = await GetPresentationsAsync(sourceSessionId, cancellationToken);
            // The presentations are those listed by ParentId under the source session.
            foreach (var presentation in sourcePresentations)
            {
                presentation.Id = string.Empty;
                // Only SessionId is pointed at the copy; every other field comes from the source
                // presentation's DTO as it was read.
                presentation.SessionId = createdDto.Id;
                // The code is scoped by the presentation's EventCode for both arguments, with 'PE'
                // as the kind argument. This create writes no tracking or change record.
                presentation.InternalCodeStr = await _internalCodeService.NextAsync(presentation.EventCode, presentation.EventCode, "PE", cancellationToken);
                await _itemRepository.CreateAsync(PresentationMapper.ToEntity(presentation), cancellationToken);
            }
        }

        return createdDto;
    }

    /// <summary>
    /// Validates an session DTO.
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(SessionDto sessionDto, bool isUpdate = false)
    {
        // A null DTO gives a failure result rather than an exception.
        if (sessionDto == null)
            return ValidationResult.Failure("Session data is required.");

        // Rule violations are reduced to their messages, and the step below runs only when the
        // validator passes.
        var validationResult = await _validator.ValidateAsync(sessionDto);
        if (!validationResult.IsValid)
            return ValidationResult.Failure(validationResult.Errors.Select(e => e.ErrorMessage).ToList());

        // Additional custom validations
        if (!isUpdate && string.IsNullOrWhiteSpace(sessionDto.Id))
        {
            // Set Id to empty string for new sessions so it gets auto-generated
            sessionDto.Id = string.Empty;
        }

        return ValidationResult.Success();
    }

    #endregion

    #region Moderator Operations

    /// <summary>
    /// Gets all moderators for a session with person and line details.
    /// </summary>
    public async Task<IEnumerable<SessionModeratorDto>> GetModeratorsAsync(string sessionId, CancellationToken ct = default)
    {
        // Without a participant repository the session simply has no moderators.
        if (_itemParticipantRepository == null)
            return Enumerable.Empty<SessionModeratorDto>();

        // Each line number is paired with one participant role. AddModeratorAsync's switch applies
        // the same pairs in the other direction.
        var lineMappings = new[]
        {
            (1, (int)ItemParticipantType.Moderator),    // Line 1 ↔ Chair role
            (2, (int)ItemParticipantType.CoModerator),    // Line 2 ↔ Co-Chair role
            (3, (int)ItemParticipantType.Facilitator), // Line 3 ↔ Contact role
        };

        var results = new List<SessionModeratorDto>();

        foreach (var (line, type) in lineMappings)
        {
            // Roles are queried one after another, three calls per session, and each participant
            // found costs one more person lookup.
            var participants = await _itemParticipantRepository.GetByItemIdAndRoleAsync(sessionId, type);
            foreach (var p in participants)
            {
                string personName = string.Empty;
                string? personInternalCode = null;

                if (_personRepository != null)
                {
                    // A deleted or missing person leaves the name empty and the code null, but the
                    // moderator entry is still returned.
                    var person = await _personRepository.GetByIdAsync(p.ParticipantId, ct, includeDeleted: false);
                    if (person != null)
                    {
                        personName         = $"{person.FirstName} {person.LastName}".Trim();
                        personInternalCode = person.InternalCodeStr;
                    }
                }

                results.Add(new SessionModeratorDto
                {
                    Id                 = p.Id,
                    PersonId           = p.ParticipantId,
                    PersonName         = personName,
                    PersonInternalCode = personInternalCode,
                    LineNumber         = line,
                    ItemParticipantType = type,
                    IsPrimary          = p.IsPrimary == 1,
                    Order              = p.Order ?? 0,
                });
            }
        }

        // Entries are ordered by line, then by the link's Order, with a missing Order counted as
        // 0.
        return results.OrderBy(r => r.LineNumber).ThenBy(r => r.Order);
    }

    /// <summary>
    /// Adds a moderator to a session.
    /// Maps LineNumber → ItemParticipantType: 1=Moderator(5), 2=CoModerator(6), 3=Facilitator(10).
    /// </summary>
    public async Task<SessionModeratorDto> AddModeratorAsync(string sessionId, string personId, int lineNumber, int order, bool isPrimary, string? currentUser = null, CancellationToken ct = default)
    {
        if (_itemParticipantRepository == null)
            throw new InvalidOperationException("ItemParticipantRepository is required.");

        // Any line other than 1, 2 or 3 throws before any lookup or write.
        var itemParticipantType = lineNumber switch
        {
            1 => (int)ItemParticipantType.Moderator,    // 5
            2 => (int)ItemParticipantType.CoModerator,    // 6
            3 => (int)ItemParticipantType.Facilitator, // 10
            _ => throw new ArgumentOutOfRangeException(nameof(lineNumber), "LineNumber must be 1, 2, or 3.")
        };

        // Duplicate check by itemId + participantId + type
        var existing = await _itemParticipantRepository.GetByItemParticipantAndRoleAsync(sessionId, personId, itemParticipantType);
        // An existing link for the same session, person and role is returned as it is. The
        // isPrimary and order passed to this call are not applied, so adding twice does not update
        // the link.
        if (existing != null)
        {
            string existingName = string.Empty;
            string? existingCode = null;
            if (_personRepository != null)
            {
                var existPerson = await _personRepository.GetByIdAsync(personId, ct);
                if (existPerson != null)
                {
                    existingName = $"{existPerson.FirstName} {existPerson.LastName}".Trim();
                    existingCode = existPerson.InternalCodeStr;
                }
            }

            return new SessionModeratorDto
            {
                Id                 = existing.Id,
                PersonId           = personId,
                PersonName         = existingName,
                PersonInternalCode = existingCode,
                LineNumber         = lineNumber,
                ItemParticipantType = itemParticipantType,
                IsPrimary          = existing.IsPrimary == 1,
                Order              = existing.Order ?? 0,
            };
        }

        // Get session to inherit EventCode
        var session = await _itemRepository.GetByIdAsync(sessionId, ct);
        // A missing session is not an error: the link is still created, with an empty EventCode
        // and ItemInternalCode.
        var now = DateTimeOffset.UtcNow;

        // ItemInternalCode holds the session's numeric InternalCode as text, not InternalCodeStr.
        // The created and modified times share one instant, written in Unix seconds and in
        // round-trip ISO form.
        var link = new ItemParticipant
        {
            Id                      = Guid.NewGuid().ToString(),
            EventCode               = session?.EventCode ?? string.Empty,
            ItemId                  = sessionId,
            ItemInternalCode        = session?.InternalCode.ToString() ?? string.Empty,
            ItemType                = (int)EntityType.Session,
            ItemTypeName            = nameof(EntityType.Session),
            ParticipantId           = personId,
            ParticipantInternalCode = string.Empty,
            ItemParticipantType     = itemParticipantType,
            ItemParticipantTypeName = ((ItemParticipantType)itemParticipantType).ToString(),
            IsPrimary               = isPrimary ? 1 : 0,
            Order                   = order,
            CreatedAtUnixUTC        = now.ToUnixTimeSeconds(),
            CreatedAt               = now.ToString("O"),
            CreatedBy               = currentUser,
            ModifiedAtUnixUTC       = now.ToUnixTimeSeconds(),
            ModifiedAt              = now.ToString("O"),
            ModifiedBy              = currentUser,
        };

        // The link is inserted before tracking is written, so an exception from tracking leaves
        // the link stored.
        await _itemParticipantRepository.InsertAsync(link);

        if (_trackingWriter != null)
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, link, "Created", ct);

        string name = string.Empty;
        string? code = null;
        if (_personRepository != null)
        {
            var person = await _personRepository.GetByIdAsync(personId, ct, includeDeleted: false);
            if (person != null) { name = $"{person.FirstName} {person.LastName}".Trim(); code = person.InternalCodeStr; }
        }

        // The result repeats the arguments instead of reading the stored link back.
        return new SessionModeratorDto
        {
            Id                 = link.Id,
            PersonId           = personId,
            PersonName         = name,
            PersonInternalCode = code,
            LineNumber         = lineNumber,
            ItemParticipantType = itemParticipantType,
            IsPrimary          = isPrimary,
            Order              = order,
        };
    }

    /// <summary>
    /// Removes a moderator link by ItemParticipant id (composite key now).
    /// </summary>
    public async Task<bool> RemoveModeratorAsync(string itemParticipantId, CancellationToken ct = default)
    {
        if (_itemParticipantRepository == null)
            return false;

        // Capture before delete so the tracking_events metadata has peerEntityType / peerId /
        // role — without it the sync mirror can delete by Id alone but the audit trail is
        // anonymous and the tombstone-replay path can't reliably identify the link's peers.
        var link = await _itemParticipantRepository.GetByIdAsync(itemParticipantId);
        // Tracking is written only when the repository reports a removal and the link was found
        // beforehand. Deleted is set only on the in-memory copy, for the tracking payload.
        var removed = await _itemParticipantRepository.DeleteAsync(itemParticipantId, ct);
        if (removed && link != null && _trackingWriter != null)
        {
            link.Deleted = 1;
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, link, "SoftDeleted", ct);
        }
        return removed;
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Enriches session DTO with related data (room name, presentation count).
    /// </summary>
    private async Task EnrichSessionAsync(SessionDto? dto, CancellationToken cancellationToken)
    {
        if (dto == null)
            return;

        string? roomName = null;
        var presentationCount = 0;

        // Get room name if RoomId is set
        if (!string.IsNullOrWhiteSpace(dto.RoomId))
        {
            // Deleted items are excluded from the room lookup, so a session whose room is deleted
            // shows no room name.
            var roomEntity = await _itemRepository.GetByIdAsync(dto.RoomId, cancellationToken, false);
            roomName = roomEntity?.Title;
        }

        // Get presentations count
        var presentations = await _itemRepository.GetBySessionIdAsync(dto.Id, false);
        // Only items of the presentation type are counted, even if other item kinds carry the same
        // SessionId.
        presentationCount = presentations.Count(p => p.EntityType == (int)EntityType.Presentation);

        SessionMapper.EnrichWithRelatedData(dto, roomName, presentationCount);
    }

    #endregion
}

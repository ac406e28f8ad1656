/*
 * Provides room lookups, filters, schedule queries and create, update, delete and restore
 * operations over one item store, where rooms, events, sessions and presentations are all Item
 * rows told apart by EntityType. Reads load Item rows through the repository, filter them in
 * memory, map them with RoomMapper and attach each room's sessions through EnrichRoomAsync before
 * sorting. Writes validate through ValidateAsync, persist through the repository, and then feed up
 * to three optional sinks: a hub notifier and a change service whose tasks are started but not
 * awaited, and a tracking writer that is awaited. Deletes and restores cascade from the room to
 * its sessions and their presentations, handling participant links, metadata and tracking for each
 * child before the room itself is written.
 */
using FluentValidation;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations
{
    /// <summary>
    /// Service implementation for room entity operations
    /// </summary>
    public class RoomService : IRoomService
    {
        /// <summary>
        /// Single store for every item kind; room, session, presentation and event rows all come
        /// from here and are separated by EntityType.
        /// </summary>
        private readonly IItemRepository _itemRepository;
        /// <summary>
        /// FluentValidation validator run by ValidateAsync; its messages are copied into the result
        /// returned to callers.
        /// </summary>
        private readonly IValidator<RoomDto> _validator;
        /// <summary>
        /// Optional; handed as is to CascadeSyncTracking for the participant-link steps of delete
        /// and restore, so a null value reaches that helper unchanged.
        /// </summary>
        private readonly IItemParticipantRepository? _itemParticipantRepository;
        /// <summary>
        /// Optional; when null, the metadata deletion steps in DeleteAsync are skipped.
        /// </summary>
        private readonly IEntityMetadataRepository? _entityMetadataRepository;
        /// <summary>
        /// Supplies InternalCodeStr for each new room in CreateAsync.
        /// </summary>
        private readonly IInternalCodeService _internalCodeService;
        /// <summary>
        /// Optional; when null, no change notification is sent after create or update.
        /// </summary>
        private readonly ISyncHubNotifier? _hubNotifier;
        /// <summary>
        /// Optional change-feed sink used by create, update and delete; restore and equipment
        /// assignment do not write to it.
        /// </summary>
        private readonly IEntityChangeService? _changeService;
        /// <summary>
        /// Source of the server code stamped on change-feed records; when null, the literal
        /// "Unknown" is used.
        /// </summary>
        private readonly AppSettings? _appSettings;
        /// <summary>
        /// Optional tracking sink; its writes are awaited, so an exception there reaches the caller
        /// after the repository write has already happened.
        /// </summary>
        private readonly ITrackingWriter? _trackingWriter;

        /// <summary>
        /// Only the repository, validator and code service are required and null-checked. The other
        /// dependencies default to null and are either checked before use or handed on to
        /// CascadeSyncTracking.
        /// </summary>
        public RoomService(
            IItemRepository itemRepository,
            IValidator<RoomDto> validator,
            IInternalCodeService internalCodeService,
            ISyncHubNotifier? hubNotifier = null,
            IEntityChangeService? changeService = null,
            AppSettings? appSettings = null,
            IItemParticipantRepository? itemParticipantRepository = null,
            IEntityMetadataRepository? entityMetadataRepository = null,
            ITrackingWriter? trackingWriter = null)
        {
            _itemParticipantRepository = itemParticipantRepository;
            _entityMetadataRepository = entityMetadataRepository;
            _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
            _validator = validator ?? throw new ArgumentNullException(nameof(validator));
            _internalCodeService = internalCodeService ?? throw new ArgumentNullException(nameof(internalCodeService));
            _hubNotifier = hubNotifier;
            _changeService = changeService;
            _appSettings = appSettings;
            _trackingWriter = trackingWriter;
        }

        /// <inheritdoc />
        public async Task<RoomDto?> GetByIdAsync(Guid roomId, CancellationToken cancellationToken = default)
        {
            // The id is looked up as a string; an id that exists but belongs to another item kind
            // yields null, just like a missing one.
            var entity = await _itemRepository.GetByIdAsync(roomId.ToString(), cancellationToken);
            if (entity == null || entity.EntityType != (int)EntityType.Room)
            {
                return null;
            }

            // Mapping comes first so EnrichRoomAsync can attach sessions keyed on the mapped Id.
            var dto = RoomMapper.ToDto(entity);
            await EnrichRoomAsync(dto, cancellationToken);
            return dto;
        }

        /// <inheritdoc />
        public async Task<RoomDto?> GetByRoomCodeAsync(string roomCode, CancellationToken cancellationToken = default)
        {
            // Unlike the list filters below, a blank code throws instead of returning an empty
            // result.
            if (string.IsNullOrWhiteSpace(roomCode))
            {
                throw new ArgumentException("Room code cannot be empty.", nameof(roomCode));
            }

            // A room matches on its code (InternalCodeStr) or Title, ignoring case. When several
            // rooms match, the first one in repository order wins.
            var rooms = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            var entity = rooms.FirstOrDefault(r => 
                r.InternalCodeStr?.Equals(roomCode, StringComparison.OrdinalIgnoreCase) == true ||
                r.Title?.Equals(roomCode, StringComparison.OrdinalIgnoreCase) == true);

            if (entity == null)
            {
                return null;
            }

            var dto = RoomMapper.ToDto(entity);
            await EnrichRoomAsync(dto, cancellationToken);
            return dto;
        }

        /// <inheritdoc />
        public async Task<RoomDto?> GetByNameAsync(string roomName, CancellationToken cancellationToken = default)
        {
            // A blank name throws ArgumentException. Names match only Title, ignoring case, and
            // the first room in repository order wins.
            if (string.IsNullOrWhiteSpace(roomName))
            {
                throw new ArgumentException("Room name cannot be empty.", nameof(roomName));
            }

            var rooms = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            var entity = rooms.FirstOrDefault(r => 
                r.Title?.Equals(roomName, StringComparison.OrdinalIgnoreCase) == true);

            if (entity == null)
            {
                return null;
            }

            var dto = RoomMapper.ToDto(entity);
            await EnrichRoomAsync(dto, cancellationToken);
            return dto;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetAllAsync(CancellationToken cancellationToken = default)
        {
            // The false argument leaves soft-deleted rooms out.
            var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            // Materialised to a list so each DTO is enriched in place and the same instances are
            // then sorted.
            var dtos = RoomMapper.ToDto(entities).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            // Rooms without Order sort after every ordered room because null becomes int.MaxValue,
            // and ties fall back to Title. For example, orders 2, null and 1 give 1, 2, then the
            // unordered room.
            return dtos.OrderBy(r => r.Order ?? int.MaxValue).ThenBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
        {
            var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, true, cancellationToken); // includeDeleted
            var dtos = RoomMapper.ToDto(entities).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            // Sorted like GetAllAsync, so deleted rooms mix into the same order rather than being
            // grouped.
            return dtos.OrderBy(r => r.Order ?? int.MaxValue).ThenBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default)
        {
            // An unknown id, or an item that is not an Event, gives an empty sequence rather than
            // an error.
            var eventEntity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
            if (eventEntity == null || eventEntity.EntityType != (int)EntityType.Event)
            {
                return Enumerable.Empty<RoomDto>();
            }

            // Get rooms that belong to this event (via EventCode)
            var roomEntities = await _itemRepository.GetByEventCodeAsync(eventEntity.EventCode, cancellationToken);
            // The event-code query can return other item kinds that share that code, so only Room
            // rows are kept.
            var rooms = roomEntities.Where(e => e.EntityType == (int)EntityType.Room);
            var dtos = RoomMapper.ToDto(rooms).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            return dtos.OrderBy(r => r.Order ?? int.MaxValue).ThenBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetByBuildingAsync(string building, CancellationToken cancellationToken = default)
        {
            // A blank building returns nothing instead of matching every room.
            if (string.IsNullOrWhiteSpace(building))
            {
                return Enumerable.Empty<RoomDto>();
            }

            var allRooms = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            // The building is matched as a case-insensitive substring of Description, so "A"
            // matches any description containing that letter.
            var filtered = allRooms.Where(e => 
                e.Description?.Contains(building, StringComparison.OrdinalIgnoreCase) == true);
            var dtos = RoomMapper.ToDto(filtered).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            // Sorted by Title only; Order is not consulted here.
            return dtos.OrderBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetByMinCapacityAsync(int minCapacity, CancellationToken cancellationToken = default)
        {
            var allRooms = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            // The threshold is compared against the entity's NumOfClicks, with null counted as 0,
            // so a minCapacity of 0 or less keeps every room.
            var filtered = allRooms.Where(e => (e.NumOfClicks ?? 0) >= minCapacity);
            var dtos = RoomMapper.ToDto(filtered).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            // Result order is by the mapped Capacity, largest first.
            return dtos.OrderByDescending(r => r.Capacity);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> GetAvailableRoomsAsync(long startTime, long endTime, CancellationToken cancellationToken = default)
        {
            // Starts from GetAllAsync, so every candidate is already enriched and soft-deleted
            // rooms are excluded.
            var allRooms = await GetAllAsync(cancellationToken);
            var availableRooms = new List<RoomDto>();

            foreach (var room in allRooms)
            {
                // Each room triggers its own IsAvailableAsync call, which reloads all sessions.
                // Guid.Parse throws if a room Id is not a GUID, and no session is excluded from
                // the check.
                var isAvailable = await IsAvailableAsync(Guid.Parse(room.Id), startTime, endTime, null, cancellationToken);
                if (isAvailable)
                {
                    availableRooms.Add(room);
                }
            }

            // Sorted by Title, replacing the Order-based sort that GetAllAsync applied.
            return availableRooms.OrderBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
        {
            // Blank terms give an empty result.
            if (string.IsNullOrWhiteSpace(searchTerm))
            {
                return Enumerable.Empty<RoomDto>();
            }

            var allRooms = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            // Both sides are lowercased with the invariant culture, so matching is a
            // case-insensitive substring test; "hall" matches a Title of "Main Hall".
            var searchLower = searchTerm.ToLowerInvariant();

            // A room matches if any of the four fields contains the term; null fields are skipped.
            var matchingRooms = allRooms.Where(e =>
                (e.Title != null && e.Title.ToLowerInvariant().Contains(searchLower)) ||
                (e.EventCode != null && e.EventCode.ToLowerInvariant().Contains(searchLower)) ||
                (e.Description != null && e.Description.ToLowerInvariant().Contains(searchLower)) ||
                (e.ComputerName != null && e.ComputerName.ToLowerInvariant().Contains(searchLower)));

            var dtos = RoomMapper.ToDto(matchingRooms).ToList();

            // Enrich each room with its sessions
            foreach (var dto in dtos)
            {
                await EnrichRoomAsync(dto, cancellationToken);
            }

            return dtos.OrderBy(r => r.Title);
        }

        /// <inheritdoc />
        public async Task<RoomDto> CreateAsync(RoomDto roomDto, CancellationToken cancellationToken = default, string? syncSource = null)
        {
            if (roomDto == null)
            {
                throw new ArgumentNullException(nameof(roomDto));
            }

            // Validation may rewrite a blank Id to an empty string before the entity is built.
            var validationResult = await ValidateAsync(roomDto);
            if (!validationResult.IsValid)
            {
                throw new ValidationException(string.Join("; ", validationResult.Errors));
            }

            // Any InternalCode sent by the caller is discarded. A fresh code string is drawn from
            // the code service, using the room's EventCode for both of the first two arguments and
            // "R" as the third.
            roomDto.InternalCode = 0;
            roomDto.InternalCodeStr = await _internalCodeService.NextAsync(roomDto.EventCode, roomDto.EventCode, "R", cancellationToken);

            // The entity is mapped after the code is set so the stored row carries it; the
            // returned DTO is mapped back from the stored entity rather than being the input
            // object.
            var entity = RoomMapper.ToEntity(roomDto);
            await _itemRepository.CreateAsync(entity, cancellationToken);
            var createdDto = RoomMapper.ToDto(entity);
            await EnrichRoomAsync(createdDto, cancellationToken);

            // Fire-and-forget hub notification so the event group is informed of the new
            // room without blocking the API response.
            if (_hubNotifier != null)
            {
                _ = _hubNotifier.NotifyChangesAvailableAsync(createdDto.EventCode, "Room");
            }

            // Server-event change-feed: emits a typed entity event for the new room.
            if (_changeService != null)
            {
                // The change-feed task is discarded, not awaited. serverCode falls back from
                // ServerCode to ComputerName, then to "Unknown".
                _ = _changeService.RecordAsync(
                    createdDto.Id, "Room", "Create",
                    oldJson: null,
                    newJson: System.Text.Json.JsonSerializer.Serialize(createdDto),
                    serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                    syncSource: syncSource,
                    cancellationToken: cancellationToken);
            }

            // Tracking is awaited and records a snapshot of the entity, not the DTO, under
            // operation "Created".
            if (_trackingWriter != null)
            {
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Room",
                    entityId: createdDto.Id,
                    eventCode: createdDto.EventCode,
                    operation: "Created",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                    ct: cancellationToken);
            }

            return createdDto;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<RoomDto>> CreateBatchAsync(IEnumerable<RoomDto> rooms, CancellationToken cancellationToken = default)
        {
            // Null or empty input returns an empty sequence without touching the repository.
            if (rooms == null || !rooms.Any())
            {
                return Enumerable.Empty<RoomDto>();
            }

            var createdDtos = new List<RoomDto>();

            // Each room goes through CreateAsync one by one. A room that throws is left out of the
            // result, so the returned list can be shorter than the input with no error reported.
            foreach (var room in rooms)
            {
                try
                {
                    // syncSource is not passed, so change-feed records for batch creates carry a
                    // null source.
                    var created = await CreateAsync(room, cancellationToken);
                    createdDtos.Add(created);
                }
                catch (Exception)
                {
                    // Continue with other rooms
                }
            }

            return createdDtos;
        }

        /// <inheritdoc />
        public async Task<RoomDto> UpdateAsync(RoomDto roomDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null)
        {
            if (roomDto == null)
            {
                throw new ArgumentNullException(nameof(roomDto));
            }

            // The Id is required here; ValidateAsync is then called with isUpdate true so it
            // leaves the Id untouched.
            if (string.IsNullOrWhiteSpace(roomDto.Id))
            {
                throw new ArgumentException("Room ID is required for update.", nameof(roomDto));
            }

            var validationResult = await ValidateAsync(roomDto, isUpdate: true);
            if (!validationResult.IsValid)
            {
                throw new ValidationException(string.Join("; ", validationResult.Errors));
            }

            // The existing row must exist and be a Room; otherwise InvalidOperationException is
            // thrown, after validation has already passed.
            var existingEntity = await _itemRepository.GetByIdAsync(roomDto.Id, cancellationToken);
            if (existingEntity == null || existingEntity.EntityType != (int)EntityType.Room)
            {
                throw new InvalidOperationException($"Room with ID '{roomDto.Id}' not found.");
            }

            // The old DTO is captured before UpdateEntity mutates the entity, so it holds the
            // pre-update values used for the change-feed old JSON and the changed-fields diff.
            var oldDto = RoomMapper.ToDto(existingEntity);
            // syncApply is passed as preserveTimestamp, so sync-applied updates and ordinary edits
            // differ in how UpdateEntity handles the modification time.
            RoomMapper.UpdateEntity(existingEntity, roomDto, preserveTimestamp: syncApply);
            await _itemRepository.UpdateAsync(existingEntity, cancellationToken);
            var updatedDto = RoomMapper.ToDto(existingEntity);
            await EnrichRoomAsync(updatedDto, cancellationToken);

            // Fire-and-forget hub notification so the event group sees the rename,
            // capacity change, etc. without waiting for the next manual sync.
            if (_hubNotifier != null && !syncApply)
            {
                // Skipped when syncApply is true, so applying a sync-originated update sends no
                // hub notification of its own.
                _ = _hubNotifier.NotifyChangesAvailableAsync(updatedDto.EventCode, "Room");
            }

            // Server-event change-feed: emits a typed entity event.
            if (_changeService != null)
            {
                // Unlike the hub notification and the tracking write, the change-feed record is
                // also written for sync-applied updates, tagged with syncSource.
                _ = _changeService.RecordAsync(
                    updatedDto.Id, "Room", "Update",
                    oldJson: System.Text.Json.JsonSerializer.Serialize(oldDto),
                    newJson: System.Text.Json.JsonSerializer.Serialize(updatedDto),
                    serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                    syncSource: syncSource,
                    cancellationToken: cancellationToken);
            }

            // Tracking is skipped for sync-applied updates. Otherwise it stores the entity
            // snapshot plus the field differences between the old and updated DTOs.
            if (_trackingWriter != null && !syncApply)
            {
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Room",
                    entityId: updatedDto.Id,
                    eventCode: updatedDto.EventCode,
                    operation: "Updated",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(existingEntity),
                    changedFieldsJson: TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto),
                    ct: cancellationToken);
            }

            return updatedDto;
        }

        /// <inheritdoc />
        public async Task<bool> DeleteAsync(Guid roomId, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null)
        {
            // Returns false, with no cascade, when the id is missing or is not a Room.
            var entity = await _itemRepository.GetByIdAsync(roomId.ToString(), cancellationToken);
            if (entity == null || entity.EntityType != (int)EntityType.Room)
            {
                return false;
            }

            // One timestamp is shared by the room and every cascaded child, so they all carry the
            // same modification time.
            var timestamp = MappingExtensions.GetCurrentUnixTimestamp();

            // Cascade: soft-delete all sessions and presentations associated with this room
            var sessions = (await _itemRepository.GetByRoomIdAsync(roomId.ToString())).ToList();
            
            // Count total presentations
            var totalPresentations = 0;
            // This first pass only counts presentations for the progress message; the presentation
            // lists are fetched again in the deletion loop below.
            foreach (var session in sessions)
            {
                totalPresentations += (await _itemRepository.GetBySessionIdAsync(session.Id)).Count();
            }
            
            // Report progress
            if (onProgress != null)
            {
                // The progress callback is awaited, so a slow callback delays the delete and one
                // that throws stops it before anything has been changed.
                await onProgress($"Deleting Room '{entity.Title}': {sessions.Count} sessions, {totalPresentations} presentations");
            }
            
            foreach (var session in sessions)
            {
                // First, delete all presentations in this session
                var presentations = await _itemRepository.GetBySessionIdAsync(session.Id);
                foreach (var presentation in presentations)
                {
                    // For each presentation, participant links and metadata are removed first,
                    // whether or not it is already deleted. Only the flag change, the update and
                    // the tracking record are skipped for rows that are already deleted.
                    await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
                        _itemParticipantRepository, _trackingWriter, presentation.Id, cancellationToken);
                    if (_entityMetadataRepository != null)
                        await _entityMetadataRepository.DeleteByParentEntityIdAsync(presentation.Id);
                    // Already-deleted presentations are not rewritten, so their earlier
                    // ModifiedAtUnixUTC is kept and no second tracking record is made.
                    if (presentation.Deleted != 1)
                    {
                        presentation.Deleted = 1;
                        presentation.ModifiedAtUnixUTC = timestamp;
                        await _itemRepository.UpdateAsync(presentation, cancellationToken);
                        await CascadeSyncTracking.RecordItemAsync(_trackingWriter, presentation, true, cancellationToken);
                    }
                }
                
                // Then delete the session itself
                await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
                    _itemParticipantRepository, _trackingWriter, session.Id, cancellationToken);
                if (_entityMetadataRepository != null)
                    await _entityMetadataRepository.DeleteByParentEntityIdAsync(session.Id);
                
                // Sessions follow the same rule: links and metadata are cleared every time, while
                // the flag, timestamp and tracking write happen only when the session is not yet
                // deleted.
                if (session.Deleted != 1)
                {
                    session.Deleted = 1;
                    session.ModifiedAtUnixUTC = timestamp;
                    await _itemRepository.UpdateAsync(session, cancellationToken);
                    await CascadeSyncTracking.RecordItemAsync(_trackingWriter, session, true, cancellationToken);
                }
            }

            // Soft-delete RoomParticipant links for the Room itself
            await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
                _itemParticipantRepository, _trackingWriter, roomId.ToString(), cancellationToken);
            // The room's own metadata is removed after its links; both happen before the room row
            // is flagged.
            if (_entityMetadataRepository != null)
                await _entityMetadataRepository.DeleteByParentEntityIdAsync(roomId.ToString());

            // Unlike its children, the room is written without checking its current Deleted value.
            entity.Deleted = 1;
            entity.ModifiedAtUnixUTC = timestamp;
            await _itemRepository.UpdateAsync(entity, cancellationToken);

            // Server-event change-feed: single Delete event for the room.
            if (_changeService != null)
            {
                // A single Delete record covers the whole cascade; both JSON values are null and
                // the task is not awaited.
                _ = _changeService.RecordAsync(
                    roomId.ToString(), "Room", "Delete",
                    oldJson: null,
                    newJson: null,
                    serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                    syncSource: syncSource,
                    cancellationToken: cancellationToken);
            }

            if (_trackingWriter != null)
            {
                // Room tracking is written after the children's records, with the flagged entity
                // as the snapshot.
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Room",
                    entityId: roomId.ToString(),
                    eventCode: entity.EventCode,
                    operation: "SoftDeleted",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                    ct: cancellationToken);
            }

            // Report completion
            if (onProgress != null)
            {
                // The completion message is sent only after all writes and tracking have finished.
                await onProgress($"  ✓ Room '{entity.Title}' deleted");
            }
            
            return true;
        }


        /// <inheritdoc />
        public async Task<bool> UndeleteAsync(Guid roomId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null)
        {
            // Returns false when the lookup finds nothing or the item is not a Room. The room's
            // current Deleted value is not checked, so restoring an active room still runs the
            // whole cascade.
            var entity = await _itemRepository.GetByIdAsync(roomId.ToString(), cancellationToken, true);
            if (entity == null || entity.EntityType != (int)EntityType.Room)
            {
                return false;
            }

            // As in DeleteAsync, one timestamp is stamped on the room and on every restored child.
            var timestamp = MappingExtensions.GetCurrentUnixTimestamp();

            // Cascade: restore all sessions and presentations associated with this room
            var sessions = (await _itemRepository.GetByRoomIdAsync(roomId.ToString(), true)).ToList();
            
            // Count total presentations
            var totalPresentations = 0;
            foreach (var session in sessions)
            {
                // Counts are gathered in a separate pass only for the progress message.
                totalPresentations += (await _itemRepository.GetBySessionIdAsync(session.Id, true)).Count();
            }
            
            // Report progress
            if (onProgress != null)
            {
                await onProgress($"Restoring Room '{entity.Title}': {sessions.Count} sessions, {totalPresentations} presentations");
            }
            
            foreach (var session in sessions)
            {
                // Restore presentations first
                var presentations = await _itemRepository.GetBySessionIdAsync(session.Id, true);
                foreach (var presentation in presentations)
                {
                    // Every presentation returned is restored, rewritten and tracked with no check
                    // of its current Deleted value, so children that were already active also get
                    // the new timestamp.
                    await CascadeSyncTracking.RestoreLinksForItemAsync(
                        _itemParticipantRepository, _trackingWriter, presentation.Id, cancellationToken);
                    presentation.Deleted = 0;
                    presentation.ModifiedAtUnixUTC = timestamp;
                    await _itemRepository.UpdateAsync(presentation, cancellationToken);
                    await CascadeSyncTracking.RecordItemAsync(_trackingWriter, presentation, false, cancellationToken);
                }
                
                // Restore session
                await CascadeSyncTracking.RestoreLinksForItemAsync(
                    _itemParticipantRepository, _trackingWriter, session.Id, cancellationToken);
                // Sessions are restored after their presentations, in the same order DeleteAsync
                // uses.
                session.Deleted = 0;
                session.ModifiedAtUnixUTC = timestamp;
                await _itemRepository.UpdateAsync(session, cancellationToken);
                await CascadeSyncTracking.RecordItemAsync(_trackingWriter, session, false, cancellationToken);
            }

            // Restore RoomParticipant links for the Room itself
            await CascadeSyncTracking.RestoreLinksForItemAsync(
                _itemParticipantRepository, _trackingWriter, roomId.ToString(), cancellationToken);

            // No metadata is restored and no change-feed record is emitted; only links, flags and
            // tracking are reversed.
            entity.Deleted = 0;
            entity.ModifiedAtUnixUTC = timestamp;
            await _itemRepository.UpdateAsync(entity, cancellationToken);

            if (_trackingWriter != null)
            {
                // Room tracking uses operation "Restored" and is written last, after every child.
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Room",
                    entityId: roomId.ToString(),
                    eventCode: entity.EventCode,
                    operation: "Restored",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                    ct: cancellationToken);
            }

            // Report completion
            if (onProgress != null)
            {
                await onProgress($"  ✓ Room '{entity.Title}' restored");
            }

            return true;
        }

        /// <inheritdoc />
        public async Task<IEnumerable<SessionDto>> GetSessionsAsync(Guid roomId, CancellationToken cancellationToken = default)
        {
            // All non-deleted sessions are loaded and filtered in memory by string equality on
            // RoomId, so the stored value must match the lowercase hyphenated form that
            // Guid.ToString produces.
            var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
            var filtered = entities.Where(e => e.RoomId == roomId.ToString());
            var dtos = SessionMapper.ToDto(filtered);
            // Sessions without a start time sort first because null becomes
            // DateTimeOffset.MinValue.
            return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
        }

        /// <inheritdoc />
        public async Task<IEnumerable<SessionDto>> GetSessionsByDateAsync(Guid roomId, long date, CancellationToken cancellationToken = default)
        {
            // FromUnixTimeSeconds yields a zero offset, so the day boundaries are UTC midnights.
            // For a date of 90000, startOfDay is 86400 and endOfDay is 172800.
            var dateTime = DateTimeOffset.FromUnixTimeSeconds(date);
            var startOfDay = new DateTimeOffset(dateTime.Date, dateTime.Offset).ToUnixTimeSeconds();
            var endOfDay = new DateTimeOffset(dateTime.Date.AddDays(1), dateTime.Offset).ToUnixTimeSeconds();

            var entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
            // The range is half-open, so a session starting exactly at endOfDay belongs to the
            // next day; sessions with no start time never match.
            var filtered = entities.Where(e => 
                e.RoomId == roomId.ToString() && 
                e.StartDateTimeUnixUTC >= startOfDay && 
                e.StartDateTimeUnixUTC < endOfDay);
            var dtos = SessionMapper.ToDto(filtered);
            return dtos.OrderBy(s => s.StartDateTime ?? DateTimeOffset.MinValue);
        }

        /// <inheritdoc />
        public async Task<bool> IsAvailableAsync(Guid roomId, long startTime, long endTime, Guid? excludeSessionId = null, CancellationToken cancellationToken = default)
        {
            // Soft-deleted sessions are not loaded, so they never block a slot.
            var sessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);
            var roomSessions = sessions.Where(e => e.RoomId == roomId.ToString());

            if (excludeSessionId.HasValue)
            {
                // Removing one session from the check means that session's own times cannot
                // conflict with the requested range.
                roomSessions = roomSessions.Where(e => e.Id != excludeSessionId.Value.ToString());
            }

            foreach (var session in roomSessions)
            {
                // Sessions missing either time are ignored, so they never make a room unavailable.
                if (session.StartDateTimeUnixUTC.HasValue && session.EndDateTimeUnixUTC.HasValue)
                {
                    // Check for overlap
                    if (!(endTime <= session.StartDateTimeUnixUTC.Value || startTime >= session.EndDateTimeUnixUTC.Value))
                    {
                        // Ranges that only touch at an edge do not overlap. With a session from
                        // 100 to 200, a request from 200 to 300 is available, while one from 150
                        // to 250 returns false.
                        return false; // Overlap found
                    }
                }
            }

            // Only time ranges are compared; the session's active flag is not examined here.
            return true;
        }

        /// <inheritdoc />
        public async Task<SessionDto?> GetCurrentSessionAsync(Guid roomId, CancellationToken cancellationToken = default)
        {
            // Both bounds are inclusive, so a session ending exactly now still counts as current.
            // Only sessions with IsActive equal to 1 qualify, and when several match, the first in
            // repository order is returned.
            var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);

            var currentSession = sessions.FirstOrDefault(e => 
                e.RoomId == roomId.ToString() && 
                e.EntityType == (int)EntityType.Session &&
                e.StartDateTimeUnixUTC <= currentTime && 
                e.EndDateTimeUnixUTC >= currentTime &&
                e.IsActive == 1);

            return currentSession != null ? SessionMapper.ToDto(currentSession) : null;
        }

        /// <inheritdoc />
        public async Task<SessionDto?> GetNextSessionAsync(Guid roomId, CancellationToken cancellationToken = default)
        {
            // Only sessions starting strictly after now qualify, and the earliest start wins, so a
            // session already in progress is never returned here.
            var currentTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sessions = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Session, false, cancellationToken);

            var nextSession = sessions
                .Where(e => 
                    e.RoomId == roomId.ToString() && 
                    e.EntityType == (int)EntityType.Session &&
                    e.StartDateTimeUnixUTC > currentTime &&
                    e.IsActive == 1)
                .OrderBy(e => e.StartDateTimeUnixUTC)
                .FirstOrDefault();

            return nextSession != null ? SessionMapper.ToDto(nextSession) : null;
        }

        /// <inheritdoc />
        public async Task<Dictionary<string, object>> GetUtilizationStatisticsAsync(Guid roomId, long? startDate = null, long? endDate = null, CancellationToken cancellationToken = default)
        {
            // Built on GetSessionsAsync, so soft-deleted sessions are excluded before any date
            // filter.
            var sessions = (await GetSessionsAsync(roomId, cancellationToken)).ToList();

            if (startDate.HasValue)
            {
                // Once a start bound is given, sessions with no start time drop out, because the
                // nullable comparison is false.
                sessions = sessions.Where(s => s.StartDateTimeUnixUTC >= startDate.Value).ToList();
            }
            if (endDate.HasValue)
            {
                // The end bound keeps only sessions that finish by endDate, so a session crossing
                // the end is excluded rather than clipped.
                sessions = sessions.Where(s => s.EndDateTimeUnixUTC <= endDate.Value).ToList();
            }

            var totalSessions = sessions.Count;
            // Active and cancelled counts are taken separately from their flags and need not add
            // up to the total.
            var activeSessions = sessions.Count(s => s.IsActive);
            var cancelledSessions = sessions.Count(s => s.IsCancelled);

            // Calculate total scheduled time
            var totalScheduledMinutes = 0.0;
            foreach (var session in sessions)
            {
                // Durations come from the DateTimeOffset fields, while the filters above use the
                // Unix fields; sessions lacking either time add nothing to the total.
                if (session.StartDateTime.HasValue && session.EndDateTime.HasValue)
                {
                    var duration = (session.EndDateTime.Value - session.StartDateTime.Value).TotalMinutes;
                    totalScheduledMinutes += duration;
                }
            }

            // The average divides by all filtered sessions, including those that added no
            // duration; zero sessions give 0 instead of dividing by zero.
            var avgSessionDurationMinutes = totalSessions > 0 ? totalScheduledMinutes / totalSessions : 0;

            var statistics = new Dictionary<string, object>
            {
                ["TotalSessions"] = totalSessions,
                ["ActiveSessions"] = activeSessions,
                ["CancelledSessions"] = cancelledSessions,
                ["TotalScheduledHours"] = Math.Round(totalScheduledMinutes / 60.0, 2),
                ["AverageSessionDurationMinutes"] = Math.Round(avgSessionDurationMinutes, 2)
            };

            // Calculate utilization percentage if we have date range
            if (startDate.HasValue && endDate.HasValue)
            {
                // Utilization is added only when both bounds are present. Example: bounds 0 and
                // 36000 give 600 available minutes, and sessions of 90 and 30 minutes give 120
                // scheduled, so TotalScheduledHours is 2, the average is 60 and
                // UtilizationPercentage is 20.
                var utilizationPercentage = 0.0;
                var totalAvailableMinutes = (endDate.Value - startDate.Value) / 60.0;
                // A zero-length or reversed range leaves the percentage at 0.
                if (totalAvailableMinutes > 0)
                {
                    utilizationPercentage = (totalScheduledMinutes / totalAvailableMinutes) * 100;
                }
                statistics["UtilizationPercentage"] = Math.Round(utilizationPercentage, 2);
            }

            return statistics;
        }

        /// <inheritdoc />
        public async Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
        {
            IEnumerable<Item> entities;

            // With an event id, rooms are counted by the event's code. The event row itself is not
            // type-checked, and a missing one gives 0.
            if (eventId.HasValue)
            {
                var eventEntity = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken);
                if (eventEntity == null)
                {
                    return 0;
                }

                var eventCode = eventEntity.EventCode;
                entities = await _itemRepository.GetByEventCodeAsync(eventCode, cancellationToken);
                entities = entities.Where(e => e.EntityType == (int)EntityType.Room);
                return entities.Count();
            }

            // Without an event id, all non-deleted rooms are counted.
            entities = await _itemRepository.GetByEntityTypeAsync((int)EntityType.Room, false, cancellationToken);
            return entities.Count();
        }

        /// <inheritdoc />
        public async Task<RoomDto> AssignEquipmentAsync(Guid roomId, IEnumerable<string> equipment, CancellationToken cancellationToken = default)
        {
            var entity = await _itemRepository.GetByIdAsync(roomId.ToString(), cancellationToken);
            if (entity == null || entity.EntityType != (int)EntityType.Room)
            {
                throw new InvalidOperationException($"Room with ID '{roomId}' not found.");
            }

            // Blank entries are dropped before joining. For Description "Hall A" and equipment
            // Projector, blank, Mic, the result is "Hall A; Equipment: Projector, Mic"; an empty
            // Description gets just "Projector, Mic" with no label.
            var equipmentString = string.Join(", ", equipment.Where(e => !string.IsNullOrWhiteSpace(e)));
            // Each call appends again, so the same equipment can appear more than once in
            // Description.
            entity.Description = string.IsNullOrWhiteSpace(entity.Description)
                ? equipmentString
                : $"{entity.Description}; Equipment: {equipmentString}";

            // The timestamp is set by hand because the entity is edited directly rather than
            // through RoomMapper.UpdateEntity.
            entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
            await _itemRepository.UpdateAsync(entity, cancellationToken);

            if (_trackingWriter != null)
            {
                // The changed-field record lists only Description, with a null old value. No hub
                // notification or change-feed record is sent on this path.
                await _trackingWriter.RecordChangeAsync(
                    entityType: "Room",
                    entityId: entity.Id,
                    eventCode: entity.EventCode,
                    operation: "Updated",
                    snapshotJson: System.Text.Json.JsonSerializer.Serialize(entity),
                    changedFieldsJson: System.Text.Json.JsonSerializer.Serialize(new[]
                    {
                        new FieldChange { Field = "Description", OldValue = null, NewValue = entity.Description }
                    }),
                    ct: cancellationToken);
            }

            var dto = RoomMapper.ToDto(entity);
            await EnrichRoomAsync(dto, cancellationToken);
            return dto;
        }

        /// <inheritdoc />
        public async Task<ImportResult> ImportAsync(IEnumerable<Dictionary<string, string>> sourceData, Guid eventId, CancellationToken cancellationToken = default)
        {
            var result = new ImportResult();

            // Null or empty input returns an empty result with zero counts.
            if (sourceData == null || !sourceData.Any())
            {
                return result;
            }

            // The event id is not type-checked; any existing item supplies the EventCode used for
            // every row.
            var eventEntity = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
            if (eventEntity == null)
            {
                result.Errors.Add($"Event with ID '{eventId}' not found.");
                return result;
            }

            foreach (var row in sourceData)
            {
                try
                {
                    // Column names have fallbacks: ExternalId or ID, Title or RoomName (else
                    // "Untitled Room"), Description or Location, and ComputerName or Computer.
                    var roomDto = new RoomDto
                    {
                        EventCode = eventEntity.EventCode,
                        ExternalId = row.GetValueOrDefault("ExternalId") ?? row.GetValueOrDefault("ID"),
                        Title = row.GetValueOrDefault("Title") ?? 
                               row.GetValueOrDefault("RoomName") ?? "Untitled Room",
                        Description = row.GetValueOrDefault("Description") ?? 
                                     row.GetValueOrDefault("Location"),
                        ComputerName = row.GetValueOrDefault("ComputerName") ?? 
                                     row.GetValueOrDefault("Computer")
                    };

                    // Capacity and Order are set only when the column holds a valid integer; a
                    // value such as "abc" is ignored without failing the row.
                    if (row.TryGetValue("Capacity", out var capacityStr) && 
                        !string.IsNullOrWhiteSpace(capacityStr) && 
                        int.TryParse(capacityStr, out var capacity))
                    {
                        roomDto.Capacity = capacity;
                    }

                    if (row.TryGetValue("Order", out var orderStr) && 
                        !string.IsNullOrWhiteSpace(orderStr) && 
                        int.TryParse(orderStr, out var order))
                    {
                        roomDto.Order = order;
                    }

                    // Each row goes through CreateAsync, so it is validated, given a code,
                    // persisted and announced the same way as a single create. A row that throws
                    // is counted as a failure and the loop continues.
                    await CreateAsync(roomDto, cancellationToken);
                    result.SuccessCount++;
                }
                catch (Exception ex)
                {
                    result.FailureCount++;
                    // Only the exception message is kept, without a row index.
                    result.Errors.Add($"Row error: {ex.Message}");
                }
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<ValidationResult> ValidateAsync(RoomDto roomDto, bool isUpdate = false)
        {
            // A null DTO yields a failure result rather than an exception.
            if (roomDto == null)
            {
                return ValidationResult.Failure("Room data is required.");
            }

            var validationResult = await _validator.ValidateAsync(roomDto);

            if (!validationResult.IsValid)
            {
                // Validator messages are copied as plain strings; the business step below runs
                // only when the validator passes.
                return ValidationResult.Failure(validationResult.Errors.Select(e => e.ErrorMessage).ToList());
            }

            // Additional business validation
            if (!isUpdate && string.IsNullOrWhiteSpace(roomDto.Id))
            {
                // On create, a blank Id (null or whitespace) is normalised to an empty string on
                // the caller's own DTO, and CreateAsync then maps that changed object.
                roomDto.Id = string.Empty;
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Enrich a RoomDto with its associated sessions
        /// </summary>
        private async Task EnrichRoomAsync(RoomDto? dto, CancellationToken cancellationToken)
        {
            // A null DTO is a no-op.
            if (dto == null)
            {
                return;
            }

            // Each call reloads every non-deleted session through GetSessionsAsync and filters by
            // this room, so the list methods do one full session load per room. Guid.Parse throws
            // if dto.Id is not a GUID, an empty Id included.
            var sessions = await GetSessionsAsync(Guid.Parse(dto.Id), cancellationToken);
            RoomMapper.EnrichWithSessions(dto, sessions.ToList());
        }
    }
}

/*
 * Reads and writes presentations, which are Item rows told apart by their EntityType, together
 * with their links to people. Every read passes through ToEnrichedDtoAsync, which maps a row and
 * then fetches its session, room and participant people one lookup at a time. Writes validate,
 * save through the item repository, then report to the optional hub notifier, change feed and
 * tracking writer; any of these left null is skipped. Deletes are soft: links and metadata are
 * cascaded first, and a fresh ModifiedAtUnixUTC lets the tombstone or the restore reach peers.
 * File work is passed to PresentationFileChecks.
 */
using System.Text.Json;
using FluentValidation;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Service implementation for Presentation operations. Presentations are Item rows with
/// EntityType Presentation; speakers and authors are ItemParticipant links to people.
/// </summary>
public class PresentationService : IPresentationService
{
    private readonly IItemRepository _itemRepository;
    private readonly IPersonRepository _personRepository;
    private readonly IItemParticipantRepository _itemParticipantRepository;
    private readonly IValidator<PresentationDto> _validator;
    private readonly IInternalCodeService _internalCodeService;
    /// <summary>
    /// Optional. When it is null, no "changes available" notice is sent after a create or an
    /// update.
    /// </summary>
    private readonly ISyncHubNotifier? _hubNotifier;
    /// <summary>
    /// Optional change feed. Its RecordAsync calls are started but never awaited, so their failures
    /// do not reach the caller.
    /// </summary>
    private readonly IEntityChangeService? _changeService;
    /// <summary>
    /// Supplies the server code for change-feed entries. The code falls back from ServerCode to
    /// ComputerName, and then to "Unknown" when neither is set or the settings are absent.
    /// </summary>
    private readonly AppSettings? _appSettings;
    /// <summary>
    /// Optional. When set, DeleteAsync also removes the metadata rows whose parent is the
    /// presentation.
    /// </summary>
    private readonly IEntityMetadataRepository? _entityMetadataRepository;
    /// <summary>
    /// Optional. When null, no tracking rows are written. UpdateAsync also skips it on a sync
    /// apply.
    /// </summary>
    private readonly ITrackingWriter? _trackingWriter;

    /// <summary>
    /// The first five dependencies are required and throw ArgumentNullException when null. The last
    /// five may be omitted and then stay null.
    /// </summary>
    public PresentationService(
        IItemRepository itemRepository,
        IPersonRepository personRepository,
        IItemParticipantRepository itemParticipantRepository,
        IValidator<PresentationDto> validator,
        IInternalCodeService internalCodeService,
        ISyncHubNotifier? hubNotifier = null,
        IEntityChangeService? changeService = null,
        AppSettings? appSettings = null,
        IEntityMetadataRepository? entityMetadataRepository = null,
        ITrackingWriter? trackingWriter = null)
    {
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _personRepository = personRepository ?? throw new ArgumentNullException(nameof(personRepository));
        _itemParticipantRepository = itemParticipantRepository ?? throw new ArgumentNullException(nameof(itemParticipantRepository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _internalCodeService = internalCodeService ?? throw new ArgumentNullException(nameof(internalCodeService));
        _hubNotifier = hubNotifier;
        _changeService = changeService;
        _appSettings = appSettings;
        _entityMetadataRepository = entityMetadataRepository;
        _trackingWriter = trackingWriter;
    }

    /// <summary>
    /// The int form of the Presentation entity type. Every lookup compares it with Item.EntityType,
    /// so ids of other kinds of item are treated as not found.
    /// </summary>
    private const int PresentationType = (int)EntityType.Presentation;

    #region Read Operations

    public async Task<PresentationDto?> GetByIdAsync(Guid presentationId, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        // A row of any other entity type with this id is treated as not found.
        if (entity == null || entity.EntityType != PresentationType)
        {
            return null;
        }

        return await ToEnrichedDtoAsync(entity, cancellationToken);
    }

    public async Task<PresentationDto?> GetByInternalCodeAsync(string internalCode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(internalCode))
        {
            throw new ArgumentException("Internal code cannot be empty.", nameof(internalCode));
        }

        // CreateAsync assigns the readable code (InternalCodeStr), so that is what is matched.
        var presentations = await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken);
        // This scans every live presentation in memory. The match is ordinal and case-sensitive,
        // the first hit wins, and the numeric InternalCode is never compared.
        var entity = presentations.FirstOrDefault(p => p.InternalCodeStr == internalCode);

        return entity == null ? null : await ToEnrichedDtoAsync(entity, cancellationToken);
    }

    public async Task<IEnumerable<PresentationDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken);
        var dtos = await ToEnrichedDtosAsync(entities, cancellationToken);
        // Presentations with no start time map to DateTimeOffset.MinValue, so they sort first.
        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: true, cancellationToken);
        var dtos = await ToEnrichedDtosAsync(entities, cancellationToken);
        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        var evt = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
        // Only an Event id is accepted; other ids give an empty result, not an exception.
        if (evt == null || evt.EntityType != (int)EntityType.Event)
        {
            return Enumerable.Empty<PresentationDto>();
        }

        // Takes every item that shares the event's code, of any type, and then keeps only the
        // presentations.
        var presentations = (await _itemRepository.GetByEventCodeAsync(evt.EventCode, cancellationToken))
            .Where(e => e.EntityType == PresentationType);
        var dtos = await ToEnrichedDtosAsync(presentations, cancellationToken);
        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetBySessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var entities = (await _itemRepository.GetBySessionIdAsync(sessionId.ToString()))
            .Where(e => e.EntityType == PresentationType);
        // Example of the ordering below: Orders 2, null and 1 come out as null (sorted as 0), then
        // 1, then 2.
        var dtos = await ToEnrichedDtosAsync(entities, cancellationToken);

        // Running order within the session: no Order sorts as 0, then start time breaks ties.
        return dtos.OrderBy(p => p.Order ?? 0).ThenBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetByParticipantAsync(Guid participantId, CancellationToken cancellationToken = default)
    {
        var relationships = await _itemParticipantRepository.GetByParticipantIdAsync(participantId.ToString(), cancellationToken);
        // Distinct stops a presentation from being returned twice when the person holds more
        // than one role on it.
        var presentationIds = relationships.Select(r => r.ItemId).Distinct();

        var dtos = new List<PresentationDto>();
        // One repository call is made per id. Ids whose item is gone, or which belong to another
        // entity type, are dropped without error.
        foreach (var presentationId in presentationIds)
        {
            var entity = await _itemRepository.GetByIdAsync(presentationId, cancellationToken);
            if (entity != null && entity.EntityType == PresentationType)
            {
                dtos.Add(await ToEnrichedDtoAsync(entity, cancellationToken));
            }
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetByStatusAsync(PresentationStatus status, CancellationToken cancellationToken = default)
    {
        // Compares the stored integer with the enum's underlying value, so a status is matched by
        // number and not by StatusName.
        var entities = (await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken))
            .Where(e => e.Status == (int)status);
        var dtos = await ToEnrichedDtosAsync(entities, cancellationToken);
        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PresentationDto>> GetByFormatAsync(FileFormat format, CancellationToken cancellationToken = default)
    {
        var entities = (await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken))
            .Where(e => e.Format == (int)format);
        var dtos = await ToEnrichedDtosAsync(entities, cancellationToken);
        // Unlike the other list reads, this one sorts by title, since presentations of the same
        // format share no time order.
        return dtos.OrderBy(p => p.Title);
    }

    public async Task<IEnumerable<PresentationDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return Enumerable.Empty<PresentationDto>();
        }

        var entities = await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken);
        // Both sides are lowercased with the invariant culture, which makes the substring test
        // ignore case. An item matches when its title, description, abstract text or file path
        // contains the term.
        var searchLower = searchTerm.ToLowerInvariant();
        var filtered = entities.Where(e =>
            (e.Title?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.Description?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.AbstractText?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.PresentationFileWebUri?.ToLowerInvariant().Contains(searchLower) ?? false));

        var dtos = await ToEnrichedDtosAsync(filtered, cancellationToken);
        return dtos.OrderBy(p => p.Title);
    }

    #endregion

    #region Write Operations

    public async Task<PresentationDto> CreateAsync(PresentationDto presentationDto, CancellationToken cancellationToken = default, string? syncSource = null)
    {
        if (presentationDto == null)
        {
            throw new ArgumentNullException(nameof(presentationDto));
        }

        var validationResult = await ValidateAsync(presentationDto);
        if (!validationResult.IsValid)
        {
            // All validator messages are joined with "; " into a single ValidationException
            // message, so the caller sees every rule that failed at once.
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // The code is assigned only after validation passes; "PE" is the presentation series.
        presentationDto.InternalCode = 0;
        // The event code is passed for both of the first two arguments. The returned string
        // becomes InternalCodeStr, while the numeric InternalCode stays 0.
        presentationDto.InternalCodeStr = await _internalCodeService.NextAsync(presentationDto.EventCode, presentationDto.EventCode, "PE", cancellationToken);

        // The caller's DTO has been mutated by this point: it now holds the new code string and an
        // InternalCode of 0.
        var entity = PresentationMapper.ToEntity(presentationDto);
        await _itemRepository.CreateAsync(entity, cancellationToken);

        // The saved entity is enriched again, so the returned DTO carries session, room and people
        // names, not just the stored columns.
        var createdDto = await ToEnrichedDtoAsync(entity, cancellationToken);

        // Fire-and-forget: notification and change-feed failures never fail the create.
        if (_hubNotifier != null)
        {
            _ = _hubNotifier.NotifyChangesAvailableAsync(createdDto.EventCode, "Presentation");
        }

        if (_changeService != null)
        {
            // A create has no previous state, so oldJson is null and newJson holds the enriched
            // DTO.
            _ = _changeService.RecordAsync(
                createdDto.Id, "Presentation", "Create",
                oldJson: null,
                newJson: JsonSerializer.Serialize(createdDto),
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null)
        {
            // Tracking is awaited, unlike the notifier and the change feed. If it throws, the
            // exception reaches the caller even though the row has already been saved. Its
            // snapshot is the raw entity, not the DTO.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: createdDto.Id,
                eventCode: createdDto.EventCode,
                operation: "Created",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        return createdDto;
    }

    public async Task<PresentationDto> UpdateAsync(PresentationDto presentationDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null)
    {
        if (presentationDto == null)
        {
            throw new ArgumentNullException(nameof(presentationDto));
        }

        // An update needs an existing id. Unlike a create, no id is generated here.
        if (string.IsNullOrWhiteSpace(presentationDto.Id))
        {
            throw new ArgumentException("Presentation ID is required for update.", nameof(presentationDto));
        }

        var validationResult = await ValidateAsync(presentationDto, isUpdate: true);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // An id that belongs to another entity type is reported as not found, the same as a
        // missing id.
        var existingEntity = await _itemRepository.GetByIdAsync(presentationDto.Id, cancellationToken);
        if (existingEntity == null || existingEntity.EntityType != PresentationType)
        {
            throw new InvalidOperationException($"Presentation with ID '{presentationDto.Id}' not found.");
        }

        // Captured before UpdateEntity mutates the same entity instance.
        var oldDto = PresentationMapper.ToDto(existingEntity);

        // A sync apply keeps the sender's modification time.
        PresentationMapper.UpdateEntity(existingEntity, presentationDto, preserveTimestamp: syncApply);
        // Saves the same instance that UpdateEntity just changed. oldDto was built before that
        // change, so it still holds the prior values.
        await _itemRepository.UpdateAsync(existingEntity, cancellationToken);

        var updatedDto = await ToEnrichedDtoAsync(existingEntity, cancellationToken);

        // Skipped on sync apply so that applying a peer's change does not announce it again.
        if (_hubNotifier != null && !syncApply)
        {
            _ = _hubNotifier.NotifyChangesAvailableAsync(updatedDto.EventCode, "Presentation");
        }

        if (_changeService != null)
        {
            // The change feed is written even on a sync apply, carrying syncSource so the origin
            // of the change stays known. Only the notifier and tracking are skipped in that case.
            _ = _changeService.RecordAsync(
                updatedDto.Id, "Presentation", "Update",
                oldJson: JsonSerializer.Serialize(oldDto),
                newJson: JsonSerializer.Serialize(updatedDto),
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null && !syncApply)
        {
            // Records a field-level diff between the DTO from before the update and the updated
            // DTO, beside a snapshot of the saved entity.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: updatedDto.Id,
                eventCode: updatedDto.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(existingEntity),
                changedFieldsJson: TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto),
                ct: cancellationToken);
        }

        return updatedDto;
    }

    public async Task<bool> DeleteAsync(Guid presentationId, bool deleteFile = false, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null)
    {
        // A missing id, or an id of another type, returns false before any cascade or write
        // happens.
        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != PresentationType)
        {
            return false;
        }

        // The progress callback is optional and receives a start line and a finish line around the
        // delete.
        if (onProgress != null)
            await onProgress($"Deleting Presentation '{entity.Title}'");

        // CASCADE: soft-delete every ItemParticipant link and metadata sidecar of this item
        // before the item itself is tombstoned.
        await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, presentationId.ToString(), cancellationToken);
        // Metadata is removed only when that repository was supplied. The participant links above
        // are soft-deleted in every case.
        if (_entityMetadataRepository != null)
        {
            await _entityMetadataRepository.DeleteByParentEntityIdAsync(presentationId.ToString());
        }

        // A soft delete keeps the row (and its file) so UndeleteAsync can bring it back; a fresh
        // modified time makes the tombstone win the last-writer-wins comparison.
        entity.Deleted = 1;
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        // The row is saved only after its links and metadata are handled, so the item is
        // tombstoned last.
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_changeService != null)
        {
            // A delete entry carries neither old nor new JSON. Only the id, the type and the
            // operation identify it.
            _ = _changeService.RecordAsync(
                presentationId.ToString(), "Presentation", "Delete",
                oldJson: null,
                newJson: null,
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        if (_trackingWriter != null)
        {
            // Recorded as "SoftDeleted" with the tombstoned entity as its snapshot, where Deleted
            // is 1.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: presentationId.ToString(),
                eventCode: entity.EventCode,
                operation: "SoftDeleted",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        if (onProgress != null)
            await onProgress($"  ✓ Presentation '{entity.Title}' deleted");

        return true;
    }

    /// <summary>
    /// Reverses a soft delete: clears Deleted, bumps ModifiedAtUnixUTC so the restore wins against
    /// peers holding the deleted version, and restores the soft-deleted participant links.
    /// </summary>
    public async Task<bool> UndeleteAsync(Guid presentationId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null)
    {
        // includeDeleted must be true here, because the row being restored is itself soft-deleted
        // and would otherwise not be found.
        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken, includeDeleted: true);
        if (entity == null || entity.EntityType != PresentationType)
        {
            return false;
        }

        if (onProgress != null)
            await onProgress($"Restoring Presentation '{entity.Title}'");

        // Links are restored before the item is cleared, the reverse order of DeleteAsync. Only
        // the tracking writer hears of the restore: no change-feed entry or hub notice is made.
        await CascadeSyncTracking.RestoreLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, presentationId.ToString(), cancellationToken);

        entity.Deleted = 0;
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: presentationId.ToString(),
                eventCode: entity.EventCode,
                operation: "Restored",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        if (onProgress != null)
            await onProgress($"  ✓ Presentation '{entity.Title}' restored");

        return true;
    }

    #endregion

    #region ItemParticipant Relationship Management

    /// <summary>
    /// Returns false, never throws, when the presentation or the person is missing, or when the
    /// person already holds this role.
    /// </summary>
    public async Task<bool> AddParticipantAsync(Guid presentationId, Guid participantId, ItemParticipantType participantType, int order = 0, CancellationToken cancellationToken = default)
    {
        var presentation = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (presentation == null || presentation.EntityType != PresentationType)
        {
            return false;
        }

        var participant = await _personRepository.GetByIdAsync(participantId.ToString(), cancellationToken);
        if (participant == null)
        {
            return false;
        }

        // The same person may hold several roles, but each role only once.
        var existing = await _itemParticipantRepository.GetByItemParticipantAndRoleAsync(
            presentationId.ToString(), participantId.ToString(), (int)participantType);
        if (existing != null)
        {
            return false;
        }

        // A single Unix-seconds reading is used for both the created and the modified time of the
        // link.
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Both internal codes prefer the readable string and fall back to the numeric code as
        // text. An order of 0 or less is stored as null, and a new link is never marked primary.
        var relationship = new ItemParticipant
        {
            Id = MappingExtensions.NewGuidString(),
            EventCode = presentation.EventCode,
            ItemId = presentationId.ToString(),
            ItemInternalCode = presentation.InternalCodeStr ?? presentation.InternalCode.ToString(),
            ItemType = presentation.EntityType,
            ItemTypeName = presentation.EntityTypeName,
            ParticipantId = participantId.ToString(),
            ParticipantInternalCode = participant.InternalCodeStr ?? participant.InternalCode.ToString(),
            ItemParticipantType = (int)participantType,
            ItemParticipantTypeName = participantType.ToString(),
            Order = order > 0 ? order : null,
            IsPrimary = 0,
            CreatedAtUnixUTC = now,
            ModifiedAtUnixUTC = now,
        };

        await _itemParticipantRepository.CreateAsync(relationship, cancellationToken);

        if (_trackingWriter != null)
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, relationship, "Created", cancellationToken);
        return true;
    }

    public async Task<bool> RemoveParticipantAsync(Guid presentationId, Guid participantId, CancellationToken cancellationToken = default)
    {
        // Links are matched against Guid.ToString(), the lowercase hyphenated form, so the role is
        // ignored and every link of that person is picked up.
        var relationships = (await _itemParticipantRepository.GetByItemIdAsync(presentationId.ToString(), cancellationToken))
            .Where(r => r.ParticipantId == participantId.ToString())
            .ToList();
        if (relationships.Count == 0)
        {
            return false;
        }

        // Every role the person holds on the presentation is removed.
        foreach (var relationship in relationships)
        {
            await _itemParticipantRepository.DeleteAsync(relationship.Id, cancellationToken);

            if (_trackingWriter != null)
            {
                // Deleted is set on the in-memory link so that the tracked record shows it as
                // removed. The repository delete has already run just above.
                relationship.Deleted = 1;
                await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, relationship, "SoftDeleted", cancellationToken);
            }
        }
        return true;
    }

    public async Task<IEnumerable<PersonDto>> GetParticipantsAsync(Guid presentationId, CancellationToken cancellationToken = default)
    {
        var relationships = await _itemParticipantRepository.GetByItemIdAsync(presentationId.ToString(), cancellationToken);
        // Distinct keeps one entry for a person who holds several roles. Ids whose person cannot
        // be found are skipped.
        var participantIds = relationships.Select(r => r.ParticipantId).Distinct();

        var participants = new List<PersonDto>();
        foreach (var participantId in participantIds)
        {
            var participant = await _personRepository.GetByIdAsync(participantId, cancellationToken);
            if (participant != null)
            {
                participants.Add(participant.ToDto());
            }
        }

        // Sorted by last name and then first name, whatever the roles or link orders.
        return participants.OrderBy(p => p.LastName).ThenBy(p => p.FirstName);
    }

    #endregion

    #region Status Management

    public async Task<PresentationDto> UpdateStatusAsync(Guid presentationId, PresentationStatus newStatus, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != PresentationType)
        {
            throw new InvalidOperationException($"Presentation with ID '{presentationId}' not found.");
        }

        // The old name is kept for the changed-fields entry, which lists StatusName only, even
        // though Status and ModifiedAtUnixUTC change too.
        var oldStatusName = entity.StatusName;

        entity.Status = (int)newStatus;
        entity.StatusName = newStatus.ToString();
        // Sets no guard on the transition: any status can replace any other, including the same
        // one again.
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: entity.Id,
                eventCode: entity.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(entity),
                changedFieldsJson: JsonSerializer.Serialize(new[] { new { FieldName = nameof(Item.StatusName), OldValue = oldStatusName, NewValue = entity.StatusName } }),
                ct: cancellationToken);
        }

        return await ToEnrichedDtoAsync(entity, cancellationToken);
    }

    #endregion

    #region File Processing

    public async Task<PresentationDto> ProcessFileUploadAsync(Guid presentationId, string filePath, string originalFileName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != PresentationType)
        {
            throw new InvalidOperationException($"Presentation with ID '{presentationId}' not found.");
        }

        // The file is checked before any field is touched, so a rejected file leaves the row
        // unchanged and throws a ValidationException.
        var validation = await ValidateFileAsync(filePath, cancellationToken);
        if (!validation.IsValid)
        {
            throw new ValidationException(string.Join("; ", validation.Errors));
        }

        var oldFormatName = entity.FormatName;
        // The local path, exactly as given, is stored as the file URI. This is the value that
        // CreateBackupAsync and RestoreFromBackupAsync later copy from and to.
        entity.PresentationFileWebUri = filePath;
        entity.Format = (int)validation.Format;
        entity.FormatName = validation.Format.ToString();
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Presentation",
                entityId: entity.Id,
                eventCode: entity.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(entity),
                changedFieldsJson: JsonSerializer.Serialize(new[] { new { FieldName = nameof(Item.FormatName), OldValue = oldFormatName, NewValue = entity.FormatName } }),
                ct: cancellationToken);
        }

        return await ToEnrichedDtoAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Does not look at the presentation. The cancellation token is not passed through.
    /// </summary>
    public Task<FileValidationResult> ValidateFileAsync(string filePath, CancellationToken cancellationToken = default) =>
        PresentationFileChecks.ValidateAsync(filePath);

    /// <summary>
    /// Thumbnails are made by the thumbnail service, not here; as for posters, null is returned.
    /// </summary>
    public Task<string?> GenerateThumbnailAsync(Guid presentationId, CancellationToken cancellationToken = default)
    {
        return Task.FromResult<string?>(null);
    }

    public Task<Dictionary<string, object>> ExtractMetadataAsync(string filePath, CancellationToken cancellationToken = default) =>
        PresentationFileChecks.ExtractMetadataAsync(filePath);

    public Task<string> CalculateChecksumAsync(string filePath, string algorithm = "SHA256", CancellationToken cancellationToken = default) =>
        PresentationFileChecks.CalculateChecksumAsync(filePath, algorithm, cancellationToken);

    public async Task<string?> CreateBackupAsync(Guid presentationId, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != PresentationType)
        {
            return null;
        }

        // Returns null when no file path is recorded or when the file is not on disk, without
        // throwing.
        if (string.IsNullOrWhiteSpace(entity.PresentationFileWebUri) || !File.Exists(entity.PresentationFileWebUri))
        {
            return null;
        }

        // The backup sits beside the original, suffixed with the UTC time down to the second.
        // Because overwrite is false, a file already at that path makes File.Copy throw
        // IOException.
        var backupPath = $"{entity.PresentationFileWebUri}.backup_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
        File.Copy(entity.PresentationFileWebUri, backupPath, overwrite: false);
        return backupPath;
    }

    public async Task<bool> RestoreFromBackupAsync(Guid presentationId, string backupPath, CancellationToken cancellationToken = default)
    {
        // The backup's existence is checked before the presentation is loaded. A missing backup
        // returns false without touching the database.
        if (!File.Exists(backupPath))
        {
            return false;
        }

        var entity = await _itemRepository.GetByIdAsync(presentationId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != PresentationType || string.IsNullOrWhiteSpace(entity.PresentationFileWebUri))
        {
            return false;
        }

        // Overwrites the current file in place. Only ModifiedAtUnixUTC changes on the row, and no
        // tracking or change-feed entry is written.
        File.Copy(backupPath, entity.PresentationFileWebUri, overwrite: true);

        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        return true;
    }

    #endregion

    #region Statistics

    public async Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        // Counts whatever GetEntitiesAsync returns, so an unknown event id gives 0 rather than an
        // error.
        return (await GetEntitiesAsync(eventId, cancellationToken)).Count();
    }

    public async Task<Dictionary<PresentationStatus, int>> GetStatusStatisticsAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        // Materialised once, so the per-status loop counts over a fixed list instead of re-running
        // the query for each status.
        var entities = (await GetEntitiesAsync(eventId, cancellationToken)).ToList();

        // Every status gets an entry, including a count of zero.
        var stats = new Dictionary<PresentationStatus, int>();
        // Enum.GetValues yields each declared status. A stored status with no matching enum member
        // is counted under none of them.
        foreach (PresentationStatus status in Enum.GetValues(typeof(PresentationStatus)))
        {
            stats[status] = entities.Count(e => e.Status == (int)status);
        }

        return stats;
    }

    #endregion

    #region Validation

    public async Task<ValidationResult> ValidateAsync(PresentationDto presentationDto, bool isUpdate = false)
    {
        if (presentationDto == null)
        {
            // Returns at the first failing stage: null input first, then the validator rules,
            // whose messages are all passed back together.
            return ValidationResult.Failure("Presentation data is required.");
        }

        var result = await _validator.ValidateAsync(presentationDto);
        if (!result.IsValid)
        {
            return ValidationResult.Failure(result.Errors.Select(e => e.ErrorMessage).ToList());
        }

        // For a create with a blank or whitespace id, the id is normalised to empty. The DTO
        // object itself is changed by this.
        if (!isUpdate && string.IsNullOrWhiteSpace(presentationDto.Id))
        {
            presentationDto.Id = string.Empty; // Clear for new entities
        }

        return ValidationResult.Success();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Live presentations of one event (by the event's code), or of all events.
    /// </summary>
    private async Task<IEnumerable<Item>> GetEntitiesAsync(Guid? eventId, CancellationToken cancellationToken)
    {
        if (eventId.HasValue)
        {
            // The id is not checked to be an event. Any item's EventCode is used, and only
            // presentations sharing that code are kept.
            var evt = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken);
            if (evt == null) return Enumerable.Empty<Item>();
            return (await _itemRepository.GetByEventCodeAsync(evt.EventCode, cancellationToken))
                .Where(e => e.EntityType == PresentationType);
        }

        return await _itemRepository.GetByEntityTypeAsync(PresentationType, includeDeleted: false, cancellationToken);
    }

    private async Task<List<PresentationDto>> ToEnrichedDtosAsync(IEnumerable<Item> entities, CancellationToken cancellationToken)
    {
        var dtos = new List<PresentationDto>();
        foreach (var entity in entities)
        {
            dtos.Add(await ToEnrichedDtoAsync(entity, cancellationToken));
        }
        return dtos;
    }

    /// <summary>
    /// Maps a presentation and fills session title, room name, speakers (Speaker/CoSpeaker links),
    /// authors (Author/CoAuthor links) and the speaker's name and photo.
    /// </summary>
    private async Task<PresentationDto> ToEnrichedDtoAsync(Item entity, CancellationToken cancellationToken)
    {
        var dto = PresentationMapper.ToDto(entity);

        string? sessionTitle = null;
        // Session and room titles come from separate lookups by id. A missing row leaves its title
        // null instead of failing the read.
        if (!string.IsNullOrWhiteSpace(dto.SessionId))
        {
            var session = await _itemRepository.GetByIdAsync(dto.SessionId, cancellationToken);
            sessionTitle = session?.Title;
        }

        string? roomName = null;
        if (!string.IsNullOrWhiteSpace(dto.RoomId))
        {
            var room = await _itemRepository.GetByIdAsync(dto.RoomId, cancellationToken);
            roomName = room?.Title;
        }

        var speakers = new List<PersonDto>();
        var authors = new List<PersonDto>();
        // Each link costs one person lookup. Links whose person is missing are skipped, and roles
        // other than the four below appear in neither list.
        foreach (var relationship in await _itemParticipantRepository.GetByItemIdAsync(dto.Id, cancellationToken))
        {
            var person = await _personRepository.GetByIdAsync(relationship.ParticipantId, cancellationToken);
            if (person == null) continue;

            var participantDto = person.ToMinimalDto();
            // A link without an order sorts as 0, ahead of every positive order.
            participantDto.Order = relationship.Order ?? 0;

            switch ((ItemParticipantType)relationship.ItemParticipantType)
            {
                case ItemParticipantType.Speaker:
                case ItemParticipantType.CoSpeaker:
                    speakers.Add(participantDto);
                    break;
                case ItemParticipantType.Author:
                case ItemParticipantType.CoAuthor:
                    authors.Add(participantDto);
                    break;
            }
        }

        // Within each list, the lowest Order comes first and full name breaks ties. Example:
        // orders 0, 2, 0 for Bo, Al and Cy give Bo, Cy, Al.
        speakers = [.. speakers.OrderBy(s => s.Order).ThenBy(s => s.FullName)];
        authors = [.. authors.OrderBy(a => a.Order).ThenBy(a => a.FullName)];

        // A set SpeakerId wins; otherwise the first linked speaker is used.
        string? speakerName = null;
        string? speakerPhotoUri = null;
        if (!string.IsNullOrWhiteSpace(dto.SpeakerId))
        {
            // The name is first and last name joined by a space and trimmed, so a blank first name
            // leaves just the last name. An unknown SpeakerId leaves both name and photo null; it
            // does not fall back to the links.
            var speaker = await _personRepository.GetByIdAsync(dto.SpeakerId, cancellationToken);
            if (speaker != null)
            {
                speakerName = $"{speaker.FirstName} {speaker.LastName}".Trim();
                speakerPhotoUri = speaker.PhotoWebUri;
            }
        }
        else if (speakers.Count > 0)
        {
            speakerName = speakers[0].FullName;
            speakerPhotoUri = speakers[0].PhotoWebUri;
        }

        // Writes the gathered names, photo and sorted lists onto the DTO. Any value that was not
        // found stays null.
        PresentationMapper.EnrichWithRelatedData(dto, sessionTitle, roomName, speakerName, speakerPhotoUri, speakers, authors);
        return dto;
    }

    #endregion
}

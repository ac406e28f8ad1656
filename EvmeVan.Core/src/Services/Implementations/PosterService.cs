/*
 * Serves poster records, which are stored as generic Item rows whose EntityType equals the Poster
 * value, through read, write, participant-link, status, file and statistics operations. Each read
 * maps repository entities to PosterDto and then runs EnrichPosterAsync, which looks up the
 * session title, the room title, author-type participant links and a display author name through
 * the same repositories. Writes validate through the injected FluentValidation validator and
 * persist through the item repository. They then fan out to optional collaborators: a hub
 * notifier, an entity change recorder and a tracking writer, each skipped when it was not
 * supplied. Deletes are soft: linked participant rows are cascaded first and then the Deleted flag
 * and ModifiedAtUnixUTC are set, and UndeleteAsync reverses this in the same order.
 */
#nullable enable

using System.Security.Cryptography;
using System.Text.Json;
using FluentValidation;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Service implementation for Poster operations.
/// </summary>
public class PosterService : IPosterService
{
    /// <summary>
    /// One repository holds posters, events, sessions and rooms alike, so poster lookups here check
    /// EntityType against the Poster value to exclude the other kinds.
    /// </summary>
    private readonly IItemRepository _itemRepository;
    private readonly IPersonRepository _personRepository;
    private readonly IItemParticipantRepository _itemParticipantRepository;
    private readonly IValidator<PosterDto> _validator;
    private readonly ILogger<PosterService> _logger;
    private readonly IInternalCodeService _internalCodeService;
    /// <summary>
    /// The five nullable collaborators from here down are optional. Every use is guarded by a null
    /// check or the null-conditional operator, so the service still works when none of them is
    /// supplied.
    /// </summary>
    private readonly ISyncHubNotifier? _hubNotifier;
    private readonly IEntityChangeService? _changeService;
    private readonly AppSettings? _appSettings;
    private readonly IEntityMetadataRepository? _entityMetadataRepository;
    private readonly ITrackingWriter? _trackingWriter;

    /// <summary>
    /// The first six dependencies are required and throw ArgumentNullException when null, and the
    /// remaining five default to null. The person repository arrives under the parameter name
    /// participantRepository.
    /// </summary>
    public PosterService(
        IItemRepository itemRepository,
        IPersonRepository participantRepository,
        IItemParticipantRepository itemParticipantRepository,
        IValidator<PosterDto> validator,
        ILogger<PosterService> logger,
        IInternalCodeService internalCodeService,
        ISyncHubNotifier? hubNotifier = null,
        IEntityChangeService? changeService = null,
        AppSettings? appSettings = null,
        IEntityMetadataRepository? entityMetadataRepository = null,
        ITrackingWriter? trackingWriter = null)
    {
        // Null checks happen here, at construction, so later methods can use the required fields
        // without guarding them.
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _personRepository = participantRepository ?? throw new ArgumentNullException(nameof(participantRepository));
        _itemParticipantRepository = itemParticipantRepository ?? throw new ArgumentNullException(nameof(itemParticipantRepository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _internalCodeService = internalCodeService ?? throw new ArgumentNullException(nameof(internalCodeService));
        _hubNotifier = hubNotifier;
        _changeService = changeService;
        _appSettings = appSettings;
        _entityMetadataRepository = entityMetadataRepository;
        _trackingWriter = trackingWriter;
    }

    #region Read Operations

    /// <summary>
    /// Returns null both when no row exists and when the id belongs to a non-poster Item such as a
    /// session, so callers cannot tell those two cases apart. The Guid is converted to its string
    /// form because the repository is keyed by string.
    /// </summary>
    public async Task<PosterDto?> GetByIdAsync(Guid posterId, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            return null;
        }

        // Enrich with related data
        var dto = entity.ToDto();
        // Enrichment issues further repository lookups for this one poster, covering the session,
        // the room, each linked person and the speaker.
        await EnrichPosterAsync(dto, cancellationToken);
        
        return dto;
    }

    public async Task<PosterDto?> GetByInternalCodeAsync(string internalCode, CancellationToken cancellationToken = default)
    {
        // A blank or whitespace-only code throws, while a well-formed code that matches no poster
        // returns null.
        if (string.IsNullOrWhiteSpace(internalCode))
        {
            throw new ArgumentException("Internal code cannot be empty.", nameof(internalCode));
        }

        // Find poster by internal code
        var posters = await _itemRepository.GetByEntityTypeAsync(
            (int)PresentationType.Poster, 
            includeDeleted: false,
            cancellationToken);
        
        // Every non-deleted poster is loaded and filtered in memory; the match is an exact,
        // case-sensitive string comparison against the code CreateAsync assigns.
        var entity = posters.FirstOrDefault(p => 
            p.InternalCodeStr == internalCode);
        
        // No match among non-deleted posters gives null, so a soft-deleted poster is not found by
        // its code.
        if (entity == null)
        {
            return null;
        }

        var dto = entity.ToDto();
        await EnrichPosterAsync(dto, cancellationToken);
        
        return dto;
    }

    /// <summary>
    /// Excludes soft-deleted posters. Posters without a StartDateTime sort as
    /// DateTimeOffset.MinValue, so they come first in the result.
    /// </summary>
    public async Task<IEnumerable<PosterDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync(
            (int)PresentationType.Poster, 
            includeDeleted: false,
            cancellationToken);
        // The mapped DTOs are materialized into a list so the enrichment loop changes the same
        // instances that are then sorted and returned.
        var dtos = entities.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            // Posters are enriched one after another. Each one costs several repository calls, so
            // the total work grows with the number of posters.
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// Same flow as GetAllAsync but passes includeDeleted: true, so soft-deleted posters are
    /// returned and enriched as well.
    /// </summary>
    public async Task<IEnumerable<PosterDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
    {
        var entities = await _itemRepository.GetByEntityTypeAsync(
            (int)PresentationType.Poster, 
            includeDeleted: true,
            cancellationToken);
        var dtos = entities.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    /// <summary>
    /// The eventId must point at an Item whose EntityType is Event, and that event's EventCode then
    /// selects the posters. An unknown id or a non-event id yields an empty sequence rather than an
    /// exception.
    /// </summary>
    public async Task<IEnumerable<PosterDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        var evt = await _itemRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
        if (evt == null || evt.EntityType != (int)ItemType.Event)
        {
            return Enumerable.Empty<PosterDto>();
        }

        // The event-code query returns every Item kind that shares the code, so posters are picked
        // out by EntityType afterwards.
        var posters = (await _itemRepository.GetByEventCodeAsync(evt.EventCode, cancellationToken)).Where(e => e.EntityType == (int)PresentationType.Poster);
        var dtos = posters.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PosterDto>> GetBySessionAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        // Session membership is resolved by the repository from the session id string, and
        // non-poster items in that session are filtered out.
        var entities = (await _itemRepository.GetBySessionIdAsync(sessionId.ToString())).Where(e => e.EntityType == (int)PresentationType.Poster);
        var dtos = entities.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        // Sorts by Order first, with null treated as 0, and then by start time. For example,
        // posters with Order null, 2 and 1 come out as null (taken as 0), 1, 2.
        return dtos.OrderBy(p => p.Order ?? 0).ThenBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PosterDto>> GetByParticipantAsync(Guid participantId, CancellationToken cancellationToken = default)
    {
        // Uses the participant's link rows rather than a poster query, so a poster is found only
        // through an ItemParticipant relationship.
        var relationships = await _itemParticipantRepository.GetByParticipantIdAsync(participantId.ToString(), cancellationToken);
        // Distinct ids keep a poster from appearing twice when the person is linked to it in
        // several roles, for example both Author and CoAuthor.
        var posterIds = relationships.Select(r => r.ItemId).Distinct();
        
        var dtos = new List<PosterDto>();
        foreach (var posterId in posterIds)
        {
            var entity = await _itemRepository.GetByIdAsync(posterId, cancellationToken);
            // Links can point at non-poster items, so each fetched item is checked for the Poster
            // type before it is mapped.
            if (entity != null && entity.EntityType == (int)PresentationType.Poster)
            {
                var dto = entity.ToDto();
                await EnrichPosterAsync(dto, cancellationToken);
                dtos.Add(dto);
            }
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PosterDto>> GetByStatusAsync(PresentationStatus status, CancellationToken cancellationToken = default)
    {
        // The status filter compares the stored integer with the enum's numeric value, after
        // soft-deleted posters have already been excluded.
        var entities = (await _itemRepository.GetByEntityTypeAsync((int)PresentationType.Poster, includeDeleted: false, cancellationToken))
            .Where(e => e.Status == (int)status);
        var dtos = entities.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.StartDateTime ?? DateTimeOffset.MinValue);
    }

    public async Task<IEnumerable<PosterDto>> GetByFormatAsync(FileFormat format, CancellationToken cancellationToken = default)
    {
        // The format filter compares the stored integer with the enum's numeric value. Unlike most
        // reads here, this result is ordered by Title.
        var entities = (await _itemRepository.GetByEntityTypeAsync((int)PresentationType.Poster, includeDeleted: false, cancellationToken))
            .Where(e => e.Format == (int)format);
        var dtos = entities.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.Title);
    }

    public async Task<IEnumerable<PosterDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        // A null or whitespace term returns an empty result without querying the repository.
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            return Enumerable.Empty<PosterDto>();
        }

        var entities = await _itemRepository.GetByEntityTypeAsync(
            (int)PresentationType.Poster, 
            includeDeleted: false,
            cancellationToken);
        
        // Both the term and each field are lowered with the invariant culture, which makes the
        // match case-insensitive. For example, "Heart" matches a title containing "HEART study".
        var searchLower = searchTerm.ToLowerInvariant();
        // A match in any one of Title, Description, AbstractText or the file URI is enough, and a
        // null field counts as no match.
        var filtered = entities.Where(e =>
            (e.Title?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.Description?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.AbstractText?.ToLowerInvariant().Contains(searchLower) ?? false) ||
            (e.PresentationFileWebUri?.ToLowerInvariant().Contains(searchLower) ?? false));
        
        var dtos = filtered.ToDto().ToList();

        // Enrich each DTO
        foreach (var dto in dtos)
        {
            await EnrichPosterAsync(dto, cancellationToken);
        }

        return dtos.OrderBy(p => p.Title);
    }

    #endregion

    #region Write Operations

    /// <summary>
    /// Runs in this order: validate, assign the internal code, map, insert, map back and enrich,
    /// then notify, record the change and write tracking. Validation failures throw
    /// ValidationException with the messages joined by "; ".
    /// </summary>
    public async Task<PosterDto> CreateAsync(PosterDto posterDto, CancellationToken cancellationToken = default, string? syncSource = null)
    {
        if (posterDto == null)
        {
            throw new ArgumentNullException(nameof(posterDto));
        }

        // Validate the poster data
        var validationResult = await ValidateAsync(posterDto);
        if (!validationResult.IsValid)
        {
            // ValidationResult.Errors holds message strings from ValidateAsync, so the exception
            // text is a single readable line.
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // Assign unique internal code
        posterDto.InternalCode = 0; // Clear so mapper doesn't use it
        // The numeric code is zeroed so the mapper relies on the string code generated here. The
        // code service receives the event code in both of its first two arguments and the "PO"
        // prefix.
        posterDto.InternalCodeStr = await _internalCodeService.NextAsync(posterDto.EventCode, posterDto.EventCode, "PO", cancellationToken);

        // Map DTO to entity
        var entity = posterDto.ToEntity();
        
        // Create the entity
        await _itemRepository.CreateAsync(entity, cancellationToken);

        // Map back to get complete DTO with all fields populated (including computed properties and ModifiedAtUnixUTC)
        var createdDto = entity.ToDto();
        
        // Enrich with related data
        await EnrichPosterAsync(createdDto, cancellationToken);
        
        // Notify hub service to refresh status (if available)
        if (_hubNotifier != null)
        {
            // Listeners for this event code are told that Poster data changed. This happens only
            // after the insert, so a refresh sees the new row.
            _hubNotifier.NotifyChangesAvailableAsync(createdDto.EventCode, "Poster");
        }

        // Record change for audit and sync tracking using canonical DTO
        _changeService?.RecordAsync(
            entityId: createdDto.Id,
            entityType: "Poster",
            operation: "Create",
            oldJson: null,
            newJson: JsonSerializer.Serialize(createdDto),
            serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
            syncSource: syncSource,
            cancellationToken);

        // TrackingService: record a Created history row for the new poster.
        if (_trackingWriter != null)
        {
            // The tracking snapshot serializes the stored entity, whereas the change record above
            // receives the DTO JSON. The operation label here is "Created", compared with "Create"
            // for the change service.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: createdDto.Id,
                eventCode: createdDto.EventCode,
                operation: "Created",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        // The returned DTO comes from the persisted entity, so it carries the generated internal
        // code and any values the repository set.
        return createdDto;
    }

    /// <summary>
    /// syncApply marks an update that arrives from synchronization. It is passed to the mapper and
    /// suppresses both the hub notification and the tracking row, but the change service still
    /// records the update together with syncSource.
    /// </summary>
    public async Task<PosterDto> UpdateAsync(PosterDto posterDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null)
    {
        if (posterDto == null)
        {
            throw new ArgumentNullException(nameof(posterDto));
        }

        // An Id is required because the update looks up the existing row instead of creating one.
        if (string.IsNullOrWhiteSpace(posterDto.Id))
        {
            throw new ArgumentException("Poster ID is required for update.", nameof(posterDto));
        }

        // Validate the poster data
        var validationResult = await ValidateAsync(posterDto, isUpdate: true);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // Check if poster exists
        var existingEntity = await _itemRepository.GetByIdAsync(posterDto.Id, cancellationToken);
        // A missing or non-poster id throws InvalidOperationException, whereas reads return null
        // in that case. Validation runs before this lookup, so invalid data fails first even for
        // an unknown id.
        if (existingEntity == null || existingEntity.EntityType != (int)PresentationType.Poster)
        {
            throw new InvalidOperationException($"Poster with ID '{posterDto.Id}' not found.");
        }
        
        // Capture old DTO before mutation
        var oldDto = existingEntity.ToDto();

        // Update entity from DTO (preserve server-managed fields)
        PosterMapper.UpdateEntity(existingEntity, posterDto, null, syncApply);
        
        // oldDto was captured before UpdateEntity changed existingEntity in place. That ordering
        // is what gives the change record and the changed-fields diff their pre-update values;
        // capturing it after the update would make old and new identical.
        await _itemRepository.UpdateAsync(existingEntity, cancellationToken);

        // Map back to get complete DTO with all fields populated (including computed properties and ModifiedAtUnixUTC)
        var updatedDto = existingEntity.ToDto();
        
        // Enrich with related data
        await EnrichPosterAsync(updatedDto, cancellationToken);
        
        // Notify hub service to refresh status (if available)
        if (_hubNotifier != null && !syncApply)
        {
            // Sync-applied updates skip the notification, so an incoming change does not announce
            // itself again as a local change.
            _hubNotifier.NotifyChangesAvailableAsync(updatedDto.EventCode, "Poster");
        }

        // Record change for audit and sync tracking using canonical DTOs
        _changeService?.RecordAsync(
            entityId: updatedDto.Id,
            entityType: "Poster",
            operation: "Update",
            oldJson: JsonSerializer.Serialize(oldDto),
            newJson: JsonSerializer.Serialize(updatedDto),
            serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
            syncSource: syncSource,
            cancellationToken);

        // TrackingService: on Update (skip when this is a sync apply),
        // record an Updated history row reflecting replica-side logical changes.
        if (_trackingWriter != null && !syncApply)
        {
            // ComputeChangedFieldsJson compares the old and updated DTOs, so the history row lists
            // the fields that differ as seen through the DTO.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: updatedDto.Id,
                eventCode: updatedDto.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(existingEntity),
                changedFieldsJson: TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto),
                ct: cancellationToken);
        }

        return updatedDto;
    }

    /// <summary>
    /// Returns false for a missing or non-poster id, including an already soft-deleted one that the
    /// default lookup does not return. Otherwise it cascades the participant links, removes
    /// metadata sidecars, flags the row, and then records the change and the tracking entry.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid posterId, bool deleteFile = false, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null)
    {
        // Get the poster
        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            return false;
        }

        // onProgress is optional, and its messages quote the poster's title around the work.
        if (onProgress != null)
            await onProgress($"Deleting Poster '{entity.Title}'");

        // CASCADE: soft-delete every ItemParticipant link touching this Item.
        // Must run BEFORE we tombstone the Item row so FK harmonization can snapshot the parent.
        await CascadeSyncTracking.SoftDeleteLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, posterId.ToString(), cancellationToken);

        // CASCADE: remove per-row EntityMetadata sidecars tied to this poster.
        // EntityMetadata is configured cascade-on-delete at the DB level, but the
        // soft-delete path doesn't trigger the FK action — explicitly clean up sidecars.
        if (_entityMetadataRepository != null)
        {
            // When no metadata repository was injected, this cleanup step is skipped.
            await _entityMetadataRepository.DeleteByParentEntityIdAsync(posterId.ToString());
        }

        // Soft delete the poster
        entity.Deleted = 1;
        // Setting Deleted to 1 and refreshing the modified timestamp is the whole soft delete. The
        // row stays in the repository and drops out of queries that pass includeDeleted: false.
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        // Record Delete change
        // Note: snapshot not needed for delete as the entity is soft deleted
        _changeService?.RecordAsync(
            entityId: posterId.ToString(),
            entityType: "Poster",
            operation: "Delete",
            oldJson: null,
            newJson: null,
            serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
            syncSource: syncSource,
            cancellationToken);

        // TrackingService: parent DELETE is recorded on Delete (separate from StatusChange).
        if (_trackingWriter != null)
        {
            // The tracking label is "SoftDeleted", while the change service above receives
            // "Delete" with no old or new JSON.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: posterId.ToString(),
                eventCode: entity.EventCode,
                operation: "SoftDeleted",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        if (onProgress != null)
            await onProgress($"  ✓ Poster '{entity.Title}' deleted");

        return true;
    }

    /// <summary>
    /// Reverses a previous soft-delete: sets <c>Item.Deleted=0</c> and bumps
    /// <c>ModifiedAtUnixUTC</c> so the next sync push wins the LWW race against
    /// any peer that still holds the older "deleted" version. Soft-deleted
    /// <c>ItemParticipant</c> links are restored along with the poster.
    /// </summary>
    public async Task<bool> UndeleteAsync(Guid posterId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null)
    {
        // includeDeleted: true lets the lookup find a row that is flagged deleted. Calling this on
        // a poster that is not deleted still succeeds and refreshes its timestamp.
        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken, includeDeleted: true);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            return false;
        }

        if (onProgress != null)
            await onProgress($"Restoring Poster '{entity.Title}'");

        // CASCADE: re-activate ItemParticipant links soft-deleted by the parent's earlier
        // Delete, so the restored poster doesn't appear linkless to peers.
        await CascadeSyncTracking.RestoreLinksForItemAsync(
            _itemParticipantRepository, _trackingWriter, posterId.ToString(), cancellationToken);

        // Clear Deleted flag
        entity.Deleted = 0;
        // A fresh timestamp is written together with Deleted = 0, so the restored row counts as
        // the newest version.
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        // TrackingService: explicit Restored event distinguishes undelete from regular update.
        if (_trackingWriter != null)
        {
            // Only the tracking writer is informed here. This method issues no hub notification
            // and makes no change-service record.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: posterId.ToString(),
                eventCode: entity.EventCode,
                operation: "Restored",
                snapshotJson: JsonSerializer.Serialize(entity),
                ct: cancellationToken);
        }

        if (onProgress != null)
            await onProgress($"  ✓ Poster '{entity.Title}' restored");

        return true;
    }

    #endregion

    #region ItemParticipant Relationship Management

    /// <summary>
    /// Returns false when the poster is missing or not a poster, when the person is missing, or
    /// when that person already has a link of the same role type. The same person in a different
    /// role is accepted, for example Author after CoAuthor.
    /// </summary>
    public async Task<bool> AddParticipantAsync(Guid posterId, Guid participantId, ItemParticipantType participantType, int order = 0, CancellationToken cancellationToken = default)
    {
        // Verify poster exists
        var poster = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (poster == null || poster.EntityType != (int)PresentationType.Poster)
        {
            return false;
        }

        // Verify participant exists
        var participant = await _personRepository.GetByIdAsync(participantId.ToString(), cancellationToken);
        if (participant == null)
        {
            return false;
        }

        // Check if relationship already exists
        var alreadyLinked = (await _itemParticipantRepository.GetByItemIdAsync(posterId.ToString(), cancellationToken))
            .Any(r => r.ParticipantId == participantId.ToString() && r.ItemParticipantTypeName == participantType.ToString());
        
        // The duplicate test compares the participant id and the role's enum name. Links stored
        // with a differently spelled type name are not treated as duplicates.
        if (alreadyLinked)
        {
            return false;
        }

        // Create ItemParticipant relationship
        var poster2 = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        // The poster and the person are read again here, and these fresh copies supply the
        // denormalized codes and type fields copied into the link.
        if (poster2 == null) return false;
        var participant2 = await _personRepository.GetByIdAsync(participantId.ToString(), cancellationToken);
        if (participant2 == null) return false;
        // Order values of 0 or below are stored as null. IsPrimary starts at 0, and both
        // timestamps are Unix seconds. ParticipantInternalCode prefers the person's string code
        // and falls back to the numeric code's text.
        var relationship = new ItemParticipant
        {
            Id = MappingExtensions.NewGuidString(),
            EventCode = poster2.EventCode,
            ItemId = posterId.ToString(),
            ItemInternalCode = poster2.InternalCode.ToString(),
            ItemType = poster2.EntityType,
            ItemTypeName = poster2.EntityTypeName,
            ParticipantId = participantId.ToString(),
            ParticipantInternalCode = participant2.InternalCodeStr ?? participant2.InternalCode.ToString(),
            ItemParticipantType = (int)participantType,
            ItemParticipantTypeName = participantType.ToString(),
            Order = order > 0 ? order : null,
            IsPrimary = 0,
            CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        };

        // The link is inserted before its tracking record is written, so the record describes a
        // row that already exists.
        await _itemParticipantRepository.CreateAsync(relationship, cancellationToken);

        if (_trackingWriter != null)
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, relationship, "Created", cancellationToken);
        return true;
    }

    /// <summary>
    /// Matches on participant id alone, so when one person holds several role links, only the first
    /// link returned is removed. Returns false when the person has no link to this item.
    /// </summary>
    public async Task<bool> RemoveParticipantAsync(Guid posterId, Guid participantId, CancellationToken cancellationToken = default)
    {
        // Get all relationships for the poster
        var relationships = await _itemParticipantRepository.GetByItemIdAsync(posterId.ToString(), cancellationToken);
        var relationship = relationships.FirstOrDefault(r => r.ParticipantId == participantId.ToString());
        
        if (relationship == null)
        {
            return false;
        }

        // The link is removed through the repository by its id. The flag below is set afterwards
        // only on the in-memory object, and only for the tracking record.
        await _itemParticipantRepository.DeleteAsync(relationship.Id, cancellationToken);

        if (_trackingWriter != null)
        {
            // Marking the in-memory copy as deleted makes the tracked snapshot describe the
            // removed state.
            relationship.Deleted = 1;
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, relationship, "SoftDeleted", cancellationToken);
        }
        return true;
    }

    /// <summary>
    /// Lists each linked person once whatever their role, skips ids with no person row, and sorts
    /// by last name and then first name. The item id is not checked for the Poster type.
    /// </summary>
    public async Task<IEnumerable<PersonDto>> GetParticipantsAsync(Guid posterId, CancellationToken cancellationToken = default)
    {
        var relationships = await _itemParticipantRepository.GetByItemIdAsync(posterId.ToString(), cancellationToken);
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
        
        return participants.OrderBy(p => p.LastName).ThenBy(p => p.FirstName);
    }

    #endregion

    #region Status Management

    /// <summary>
    /// Throws InvalidOperationException for a missing or non-poster id. Setting the status it
    /// already has still writes a new timestamp and a tracking row.
    /// </summary>
    public async Task<PosterDto> UpdateStatusAsync(Guid posterId, PresentationStatus newStatus, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            throw new InvalidOperationException($"Poster with ID '{posterId}' not found.");
        }

        // Capture old status before mutation
        var oldStatusName = entity.StatusName;
        
        // The numeric status and its enum name are stored side by side and must stay in step,
        // which is why both are assigned here.
        entity.Status = (int)newStatus;
        entity.StatusName = newStatus.ToString();
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);

        // TrackingService: status changes are recorded as a parent "Updated" history event.
        if (_trackingWriter != null)
        {
            // The changed-fields JSON holds a single entry with the StatusName before and after,
            // for example Draft to Accepted.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: entity.Id,
                eventCode: entity.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(entity),
                changedFieldsJson: JsonSerializer.Serialize(new[] { new { FieldName = nameof(Item.StatusName), OldValue = oldStatusName, NewValue = entity.StatusName } }),
                ct: cancellationToken);
        }
        
        var dto = entity.ToDto();
        await EnrichPosterAsync(dto, cancellationToken);
        
        return dto;
    }

    #endregion

    #region File Processing

    /// <summary>
    /// Runs in this order: check the path, look up the poster, validate the file, copy the file
    /// details onto the entity, then save, write tracking, and map and enrich.
    /// </summary>
    public async Task<PosterDto> ProcessFileUploadAsync(Guid posterId, string filePath, string originalFileName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path is required.", nameof(filePath));
        }

        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            // The poster lookup comes before file validation, so an unknown id fails without
            // touching the file.
            throw new InvalidOperationException($"Poster with ID '{posterId}' not found.");
        }

        // Validate the file
        var validation = await ValidateFileAsync(filePath, cancellationToken);
        if (!validation.IsValid)
        {
            // Validation messages are joined with "; " into one ValidationException, and nothing
            // is saved when validation fails.
            throw new ValidationException(string.Join("; ", validation.Errors));
        }

        // Update poster with file information
        entity.PresentationFileWebUri = filePath;
        // The format comes from the validation result rather than from the caller, and it is
        // stored both as a number and as its enum name.
        entity.Format = (int)validation.Format;
        entity.FormatName = validation.Format.ToString();
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();

        // Optionally calculate checksum
        if (File.Exists(filePath))
        {
            // The checksum step runs only when the path exists on the local file system.
            await CalculateChecksumAsync(filePath, cancellationToken: cancellationToken);
        }

        await _itemRepository.UpdateAsync(entity, cancellationToken);

        // TrackingService: file/format adjustments are parent "Updated" history events.
        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Poster",
                entityId: entity.Id,
                eventCode: entity.EventCode,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(entity),
                changedFieldsJson: JsonSerializer.Serialize(new[] { new { FieldName = nameof(Item.FormatName), OldValue = (string?)null, NewValue = entity.FormatName } }),
                ct: cancellationToken);
        }

        var dto = entity.ToDto();
        await EnrichPosterAsync(dto, cancellationToken);
        
        return dto;
    }

    /// <summary>
    /// Validation is delegated to the shared presentation file checks.
    /// </summary>
    public Task<FileValidationResult> ValidateFileAsync(string filePath, CancellationToken cancellationToken = default) =>
        PresentationFileChecks.ValidateAsync(filePath);

    public async Task<string?> GenerateThumbnailAsync(Guid posterId, CancellationToken cancellationToken = default)
    {
        await Task.CompletedTask;
        return null;
    }

    /// <summary>
    /// Metadata extraction is delegated to the shared presentation file checks.
    /// </summary>
    public Task<Dictionary<string, object>> ExtractMetadataAsync(string filePath, CancellationToken cancellationToken = default) =>
        PresentationFileChecks.ExtractMetadataAsync(filePath);

    /// <summary>
    /// The checksum is delegated to the shared checks with SHA256 as the default algorithm name and
    /// the token forwarded.
    /// </summary>
    public Task<string> CalculateChecksumAsync(string filePath, string algorithm = "SHA256", CancellationToken cancellationToken = default) =>
        PresentationFileChecks.CalculateChecksumAsync(filePath, algorithm, cancellationToken);

    /// <summary>
    /// Returns null when the poster is missing, not a poster, has no file URI, or its file does not
    /// exist locally. Otherwise the file is copied beside the original, with "backup_" and the UTC
    /// time as yyyyMMddHHmmss appended.
    /// </summary>
    public async Task<string?> CreateBackupAsync(Guid posterId, CancellationToken cancellationToken = default)
    {
        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(entity.PresentationFileWebUri) || !File.Exists(entity.PresentationFileWebUri))
        {
            return null;
        }

        var backupPath = $"{entity.PresentationFileWebUri}.backup_{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
        // Because overwrite is false, a second backup taken within the same second hits an
        // existing path, and File.Copy throws IOException.
        File.Copy(entity.PresentationFileWebUri, backupPath, overwrite: false);
        return backupPath;
    }

    /// <summary>
    /// Checks in this order: the backup file exists, the poster exists and is a poster, and the
    /// poster has a file URI. Any failed check returns false without copying.
    /// </summary>
    public async Task<bool> RestoreFromBackupAsync(Guid posterId, string backupPath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(backupPath))
        {
            return false;
        }

        var entity = await _itemRepository.GetByIdAsync(posterId.ToString(), cancellationToken);
        if (entity == null || entity.EntityType != (int)PresentationType.Poster)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(entity.PresentationFileWebUri))
        {
            return false;
        }

        // Restore file from backup
        File.Copy(backupPath, entity.PresentationFileWebUri, overwrite: true);
        
        // Only the timestamp changes on the row, which marks it as modified. No tracking or change
        // record is written.
        entity.ModifiedAtUnixUTC = MappingExtensions.GetCurrentUnixTimestamp();
        await _itemRepository.UpdateAsync(entity, cancellationToken);
        
        return true;
    }

    #endregion

    #region Statistics

    /// <summary>
    /// With an eventId, any Item id is accepted and its EventCode selects the posters, with no
    /// check that the item is an Event. Without an eventId, non-deleted posters are counted.
    /// </summary>
    public async Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        if (eventId.HasValue)
        {
            var evt = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken);
            // An unknown event id counts as 0 posters rather than throwing.
            if (evt == null) return 0;
            var posters = (await _itemRepository.GetByEventCodeAsync(evt.EventCode, cancellationToken))
                .Where(e => e.EntityType == (int)PresentationType.Poster);
            return posters.Count();
        }

        var all = await _itemRepository.GetByEntityTypeAsync((int)PresentationType.Poster, includeDeleted: false, cancellationToken);
        return all.Count();
    }

    /// <summary>
    /// Returns an entry for every PresentationStatus value, including zero counts, except when
    /// eventId is unknown, which gives an empty dictionary. For example, three posters with two in
    /// one status yield 2, 1 and 0 for each remaining status.
    /// </summary>
    public async Task<Dictionary<PresentationStatus, int>> GetStatusStatisticsAsync(Guid? eventId = null, CancellationToken cancellationToken = default)
    {
        IEnumerable<Item> entities;
        
        if (eventId.HasValue)
        {
            var evt = await _itemRepository.GetByIdAsync(eventId.Value.ToString(), cancellationToken);
            if (evt == null) return new Dictionary<PresentationStatus, int>();
            entities = (await _itemRepository.GetByEventCodeAsync(evt.EventCode, cancellationToken)).Where(e => e.EntityType == (int)PresentationType.Poster);
        }
        else
        {
            entities = await _itemRepository.GetByEntityTypeAsync((int)PresentationType.Poster, includeDeleted: false, cancellationToken);
        }

        var stats = new Dictionary<PresentationStatus, int>();
        foreach (PresentationStatus status in Enum.GetValues(typeof(PresentationStatus)))
        {
            // The filtered sequence is counted once for each enum value, so the source is scanned
            // once per status.
            stats[status] = entities.Count(e => e.Status == (int)status);
        }

        return stats;
    }

    #endregion

    #region Validation

    /// <summary>
    /// A null DTO gives a failure result rather than an exception. FluentValidation messages are
    /// collected in order as strings.
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(PosterDto posterDto, bool isUpdate = false)
    {
        if (posterDto == null)
        {
            return ValidationResult.Failure("Poster data is required.");
        }

        // Use FluentValidation
        var result = await _validator.ValidateAsync(posterDto);
        
        if (!result.IsValid)
        {
            var errors = result.Errors.Select(e => e.ErrorMessage).ToList();
            return ValidationResult.Failure(errors);
        }

        // Create paths normalise a blank Id to the empty string. This changes the caller's DTO
        // after validation has passed.
        if (!isUpdate && string.IsNullOrWhiteSpace(posterDto.Id))
        {
            posterDto.Id = string.Empty; // Clear for new entities
        }

        return ValidationResult.Success();
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Enriches a PosterDto with related data from repositories (session, room, participants).
    /// </summary>
    private async Task EnrichPosterAsync(PosterDto dto, CancellationToken cancellationToken)
    {
        // A null DTO returns without changes. The session and room titles come from item lookups
        // by id. Only links typed "Author" or "CoAuthor" become authors, ordered by link Order and
        // then FullName. The same author list is passed twice to EnrichWithRelatedData.
        if (dto == null) return;

        _logger.LogDebug("EnrichPosterAsync: Starting for PosterId={PosterId}, SpeakerId={SpeakerId}", 
            dto.Id, dto.SpeakerId);

        // Fetch session title
        string? sessionTitle = null;
        if (!string.IsNullOrWhiteSpace(dto.SessionId))
        {
            // Session and room ids are looked up in the item repository, and each Item's Title is
            // used as the session or room name.
            var session = await _itemRepository.GetByIdAsync(dto.SessionId, cancellationToken);
            sessionTitle = session?.Title;
        }

        // Fetch room name
        string? roomName = null;
        if (!string.IsNullOrWhiteSpace(dto.RoomId))
        {
            var room = await _itemRepository.GetByIdAsync(dto.RoomId, cancellationToken);
            roomName = room?.Title;
        }

        // Fetch participants
        var participantsList = await _itemParticipantRepository.GetByItemIdAsync(dto.Id, cancellationToken);

        _logger.LogDebug("EnrichPosterAsync: Found {Count} ItemParticipant relationships for PosterId={PosterId}", 
            participantsList.Count(), dto.Id);

        // Collect authors and coauthors
        var authors = new List<PersonDto>();

        foreach (var relationship in participantsList)
        {
            _logger.LogDebug("EnrichPosterAsync: Processing relationship - PersonId={PersonId}, Type={Type}, Order={Order}", 
                relationship.ParticipantId, relationship.ItemParticipantTypeName, relationship.Order);

            var person = await _personRepository.GetByIdAsync(relationship.ParticipantId, cancellationToken);
            if (person != null)
            {
                var participantDto = person.ToMinimalDto();
                // A null link Order becomes 0, so unordered authors sort ahead of authors with
                // positive orders.
                participantDto.Order = relationship.Order ?? 0;

                // Categorize by role type
                if (relationship.ItemParticipantTypeName == "Author" || relationship.ItemParticipantTypeName == "CoAuthor")
                {
                    _logger.LogDebug("EnrichPosterAsync: Adding author {PersonId} - {Name}", 
                        participantDto.Id, participantDto.FullName);
                    authors.Add(participantDto);
                }
            }
            else
            {
                // Links whose person no longer exists are logged and left out of the author list
                // instead of failing enrichment.
                _logger.LogWarning("EnrichPosterAsync: Participant {ParticipantId} not found", 
                    relationship.ParticipantId);
            }
        }

        // Sort authors by order
        authors = [.. authors.OrderBy(a => a.Order).ThenBy(a => a.FullName)];

        // The display name is resolved in two steps: the speaker first, then the first author as a
        // fallback.
        string? authorName = null;
        
        // Try to get from SpeakerId first
        if (!string.IsNullOrWhiteSpace(dto.SpeakerId))
        {
            var speaker = await _personRepository.GetByIdAsync(dto.SpeakerId, cancellationToken);
            if (speaker != null)
            {
                // Trim removes the joining space when one name part is empty, so an empty first
                // name gives only the last name.
                authorName = $"{speaker.FirstName} {speaker.LastName}".Trim();
            }
        }
        // Fallback: use first author
        else if (authors.Any())
        {
            // The fallback runs only when SpeakerId is blank. A SpeakerId that points at a missing
            // person leaves authorName null, even when authors exist.
            authorName = authors.First().FullName;
        }

        _logger.LogDebug("EnrichPosterAsync: Completed - Authors={AuthorCount}, Authors={AuthorCount}, SpeakerName={SpeakerName}", 
            authors.Count, authors.Count, authorName);

        // Enrich with all related data
        dto.EnrichWithRelatedData(sessionTitle, roomName, authorName, authors, authors);
    }

    #endregion
}

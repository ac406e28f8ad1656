/*
 * Manages person records and each person's links to events. Reads load entities from the person
 * repository and map them to DTOs; some reads also fill each DTO's EventCodes with one batched
 * link query. Create and update run in a fixed order: validation, an email placeholder, uniqueness
 * checks on email, operator PIN and barcodes, persistence, and then up to four optional outputs
 * (hub notification, change feed, tracking repository, tracking writer). Delete and undelete also
 * cascade to the person's item-participant links. The rest of the file handles event assignments,
 * per-event badge barcodes with barcode and PIN lookups, and building a speaker schedule from role
 * links. The only instance state is the collaborators and server code set once in the constructor.
 */
using FluentValidation;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Mapping;
using EvmeVan.Core.Services.Helpers;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Repositories;
using EvmeVan.Data.Entities;
using System.Text.Json;

namespace EvmeVan.Core.Services.Implementations;

public class PersonService : IPersonService
{
    /// <summary>
    /// These three repositories, the validator, the logger and the internal code service are
    /// required, and the constructor throws ArgumentNullException if any of them is null.
    /// </summary>
    private readonly EvmeVan.Data.Repositories.IPersonRepository _personRepository;
    private readonly EvmeVan.Data.Repositories.IItemRepository _itemRepository;
    private readonly EvmeVan.Data.Repositories.IItemParticipantRepository _itemParticipantRepository;
    private readonly IValidator<PersonDto> _validator;
    private readonly ILogger<PersonService> _logger;
    private readonly IInternalCodeService _internalCodeService;
    /// <summary>
    /// This field and the ones through _trackingWriter are optional, and any of them may be null.
    /// Every use is guarded by a null check or by ?., so a missing collaborator switches its
    /// feature off rather than failing.
    /// </summary>
    private readonly ISyncHubNotifier? _hubNotifier;
    private readonly IEntityChangeService? _changeService;
    private readonly EvmeVan.Data.Repositories.ITrackingRepository? _trackingRepository;
    private readonly EvmeVan.Data.Repositories.IEntityMetadataRepository? _entityMetadataRepository;
    private readonly AppSettings? _appSettings;
    /// <summary>
    /// Resolved once in the constructor and written as CreatedBy on rows from WriteTrackingAsync.
    /// For example, if ServerCode is null and ComputerName is "HOST1", the value is "HOST1"; if
    /// there are no settings at all, it is "unknown".
    /// </summary>
    private readonly string _serverCode;
    private readonly ITrackingWriter? _trackingWriter;
    /// <summary>
    /// Passed as both the first and second argument of NextAsync, so every person draws from one
    /// shared sequence whatever event they later join.
    /// </summary>
    private const string PersonCounterBucket = "GLOBAL_PERSONS";

    /// <summary>
    /// The six optional parameters default to null, so the service can be built with only the
    /// required dependencies. Null arguments are stored as they are and never replaced with
    /// defaults.
    /// </summary>
    public PersonService(
        EvmeVan.Data.Repositories.IPersonRepository personRepository,
        EvmeVan.Data.Repositories.IItemRepository itemRepository,
        EvmeVan.Data.Repositories.IItemParticipantRepository itemParticipantRepository,
        IValidator<PersonDto> validator,
        ILogger<PersonService> logger,
        IInternalCodeService internalCodeService,
        ISyncHubNotifier? hubNotifier = null,
        IEntityChangeService? changeService = null,
        EvmeVan.Data.Repositories.ITrackingRepository? trackingRepository = null,
        AppSettings? appSettings = null,
        EvmeVan.Data.Repositories.IEntityMetadataRepository? entityMetadataRepository = null,
        ITrackingWriter? trackingWriter = null)
    {
        _personRepository = personRepository ?? throw new ArgumentNullException(nameof(personRepository));
        _itemRepository = itemRepository ?? throw new ArgumentNullException(nameof(itemRepository));
        _itemParticipantRepository = itemParticipantRepository ?? throw new ArgumentNullException(nameof(itemParticipantRepository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _internalCodeService = internalCodeService ?? throw new ArgumentNullException(nameof(internalCodeService));
        _hubNotifier = hubNotifier;
        _changeService = changeService;
        _trackingRepository = trackingRepository;
        _appSettings = appSettings;
        _entityMetadataRepository = entityMetadataRepository;
        _serverCode = appSettings?.ServerCode ?? appSettings?.ComputerName ?? "unknown";
        _trackingWriter = trackingWriter;
    }

    /// <summary>
    /// The Guid is converted to its string form, which is the repository key. Returns null when no
    /// row matches, and does not run the EventCodes batch step used by GetAllAsync.
    /// </summary>
    public async Task<PersonDto?> GetByIdAsync(Guid personId, CancellationToken cancellationToken = default)
    {
        var person = await _personRepository.GetByIdAsync(personId.ToString(), cancellationToken);
        return person == null ? null : PersonMapper.ToDto(person);
    }

    public async Task<PersonDto?> GetByEmailAsync(string email, CancellationToken cancellationToken = default, bool includeDeleted = false)
    {
        // A blank email returns null without a query. includeDeleted is passed straight to the
        // repository, so callers can also match soft-deleted persons.
        if (string.IsNullOrWhiteSpace(email))
            return null;

        var person = await _personRepository.GetByEmailAsync(email, cancellationToken, includeDeleted);
        return person == null ? null : PersonMapper.ToDto(person);
    }

    public async Task<IEnumerable<PersonDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        var persons = await _personRepository.GetAllAsync(cancellationToken);
        // ToList fixes the DTO instances, so the EventCodes assigned below stay on the same
        // objects that are returned.
        var dtos = PersonMapper.ToDto(persons).ToList();

        // Batch load EventCodes for all persons
        if (dtos.Count > 0)
        {
            var personIds = dtos.Select(d => d.Id).ToList();
            // One repository call covers every person instead of one call per person. The result
            // maps a person id to the event codes of that person's links.
            var eventCodesMap = await _itemParticipantRepository.GetEventCodesByParticipantIdsAsync(personIds, cancellationToken);
            
            // Populate EventCodes for each person
            foreach (var dto in dtos)
            {
                if (eventCodesMap.TryGetValue(dto.Id, out var codes))
                {
                    // A person with two links in event E1 and one in E2 gets ["E1", "E2"].
                    // Distinct uses the default case-sensitive string comparison.
                    dto.EventCodes = codes.Distinct().ToList();
                }
                else
                {
                    // A person with no links gets an empty list, so after this loop EventCodes is
                    // never null for any returned DTO.
                    dto.EventCodes = new List<string>();
                }
            }
        }

        return dtos;
    }

    public async Task<IEnumerable<PersonDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default)
    {
        // Same flow as GetAllAsync, but the repository also returns persons flagged as deleted,
        // and they get EventCodes the same way.
        var persons = await _personRepository.GetAllIncludingDeletedAsync(cancellationToken);
        var dtos = PersonMapper.ToDto(persons).ToList();

        // Batch load EventCodes for all persons (including deleted)
        if (dtos.Count > 0)
        {
            var personIds = dtos.Select(d => d.Id).ToList();
            var eventCodesMap = await _itemParticipantRepository.GetEventCodesByParticipantIdsAsync(personIds, cancellationToken);
            
            // Populate EventCodes for each person
            foreach (var dto in dtos)
            {
                if (eventCodesMap.TryGetValue(dto.Id, out var codes))
                {
                    dto.EventCodes = codes.Distinct().ToList();
                }
                else
                {
                    dto.EventCodes = new List<string>();
                }
            }
        }

        return dtos;
    }

    public async Task<IEnumerable<PersonDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default)
    {
        // Returns mapped persons without the EventCodes batch step.
        var persons = await _personRepository.GetByEventIdAsync(eventId.ToString(), cancellationToken);
        return PersonMapper.ToDto(persons);
    }

    public async Task<IEnumerable<PersonDto>> GetByEventCodeMembershipAsync(string eventCode, CancellationToken cancellationToken = default)
    {
        var persons = await _personRepository.GetByEventCodeMembershipAsync(eventCode, cancellationToken);
        // Persons are chosen by membership in eventCode, but the batch below fills EventCodes with
        // every event each person is linked to. A member of E1 who is also in E2 gets ["E1",
        // "E2"].
        var dtos = PersonMapper.ToDto(persons).ToList();

        // Batch load EventCodes for all persons
        if (dtos.Count > 0)
        {
            var personIds = dtos.Select(d => d.Id).ToList();
            var eventCodesMap = await _itemParticipantRepository.GetEventCodesByParticipantIdsAsync(personIds, cancellationToken);
            
            // Populate EventCodes for each person
            foreach (var dto in dtos)
            {
                if (eventCodesMap.TryGetValue(dto.Id, out var codes))
                {
                    dto.EventCodes = codes.Distinct().ToList();
                }
                else
                {
                    dto.EventCodes = new List<string>();
                }
            }
        }

        return dtos;
    }

    public async Task<IEnumerable<PersonDto>> GetByRoleAsync(int role, CancellationToken cancellationToken = default)
    {
        // The role is passed to the repository as a raw int.
        var persons = await _personRepository.GetByRoleAsync(role, cancellationToken);
        return PersonMapper.ToDto(persons);
    }

    public async Task<IEnumerable<PersonDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default)
    {
        // A blank term returns the full list through GetAllAsync, including EventCodes. A real
        // term goes to a name search whose results skip that enrichment.
        if (string.IsNullOrWhiteSpace(searchTerm))
            return await GetAllAsync(cancellationToken);

        var persons = await _personRepository.SearchByNameAsync(searchTerm, cancellationToken);
        return PersonMapper.ToDto(persons);
    }

    /// <summary>
    /// Nothing is persisted and no internal code is requested until validation and all three
    /// uniqueness checks have passed. Any of them throws: ValidationException for validator errors,
    /// InvalidOperationException for a taken email, PIN or barcode. syncSource is only passed on to
    /// the change feed.
    /// </summary>
    public async Task<PersonDto> CreateAsync(PersonDto personDto, CancellationToken cancellationToken = default, string? syncSource = null)
    {
        if (personDto == null)
            throw new ArgumentNullException(nameof(personDto));

        // The validator sees the DTO before EnsureEmail runs, so it checks the email exactly as
        // the caller supplied it.
        var validationResult = await _validator.ValidateAsync(personDto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        // If the caller didn't supply an email, generate a placeholder so the person
        // always has an email.
        personDto.Email = EmailHelper.EnsureEmail(personDto.Email, personDto.FirstName, personDto.LastName);

        // Check if email already exists
        if (await _personRepository.EmailExistsAsync(personDto.Email, null, cancellationToken))
        {
            throw new InvalidOperationException($"Email '{personDto.Email}' is already in use.");
        }

        // excludeId is null here, so any existing holder of the PIN or a barcode counts as a
        // conflict.
        await EnsureUniqueIdentityFieldsAsync(personDto, null, cancellationToken);

        // Ensure Id is set before mapping to entity
        if (string.IsNullOrWhiteSpace(personDto.Id))
        {
            // An id supplied by the caller is kept as it is; a new Guid string is generated only
            // when Id is blank.
            personDto.Id = Guid.NewGuid().ToString();
        }
        
        // Assign InternalCode from the global person counter.
        // GLOBAL_PERSONS is a singleton bucket — person codes are not reset per event.
        var nextCode = await _internalCodeService.NextAsync(
            PersonCounterBucket, PersonCounterBucket, "PE", cancellationToken);
        // The code from NextAsync, using the "PE" prefix, is stored in InternalCodeStr, and the
        // numeric InternalCode is set to 0.
        personDto.InternalCodeStr = nextCode;
        personDto.InternalCode = 0;
        
        // Set timestamps
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Both timestamps come from one reading, in Unix seconds, so a new person has
        // CreatedAtUnixUTC equal to ModifiedAtUnixUTC.
        personDto.CreatedAtUnixUTC = now;
        personDto.ModifiedAtUnixUTC = now;
        
        // Mapping happens only after Id, codes and timestamps are set on the DTO. The returned DTO
        // is mapped from what the repository gives back, not from the input.
        var person = PersonMapper.ToEntity(personDto);
        var createdPerson = await _personRepository.CreateAsync(person, cancellationToken);
        var createdDto = PersonMapper.ToDto(createdPerson);

        // Global change-feed notification + hub push
        _hubNotifier?.NotifyChangesAvailableAsync(null, nameof(Person));
        // The RecordAsync task is discarded, as is the hub notification just above, so the caller
        // does not wait for either. On create the old snapshot is null and the new one is the
        // serialized created DTO.
        if (_changeService != null)
        {
            _ = _changeService.RecordAsync(
                createdDto.Id,
                "Person",
                "Create",
                oldJson: null,
                newJson: JsonSerializer.Serialize(createdDto),
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        // Write tracking: creation
        if (_trackingRepository != null)
        {
            // This is not awaited either. WriteTrackingAsync catches its own exceptions and logs
            // them as a warning.
            _ = WriteTrackingAsync(createdDto.Id, EvmeVan.Core.Enums.TrackingType.ParticipantCreated,
                $"Email: {createdDto.Email}", cancellationToken);
        }

        // Write Person Created tracking row
        if (_trackingWriter != null)
        {
            // Unlike the two outputs above, this call is awaited, so the caller waits for it. Its
            // snapshot is the serialized entity, not the DTO.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Person",
                entityId: createdDto.Id,
                eventCode: null,
                operation: "Created",
                snapshotJson: JsonSerializer.Serialize(createdPerson),
                sourceServerCode: null,
                originTimestamp: null,
                ct: cancellationToken);
        }

        return createdDto;
    }

    /// <summary>
    /// syncApply changes three things: UpdateEntity gets preserveTimestamp, and both the hub
    /// notification and the tracking writer row are skipped. The change feed and the tracking
    /// repository row are still written, and syncSource goes to the change feed.
    /// </summary>
    public async Task<PersonDto> UpdateAsync(PersonDto personDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null)
    {
        if (personDto == null)
            throw new ArgumentNullException(nameof(personDto));

        // A blank Id is rejected before validation, because the update needs it for the lookup and
        // for the uniqueness exclusions.
        if (string.IsNullOrWhiteSpace(personDto.Id))
            throw new ArgumentException("Person ID is required for update.", nameof(personDto));

        var validationResult = await _validator.ValidateAsync(personDto, cancellationToken);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(validationResult.Errors);
        }

        // Check if person exists
        var existing = await _personRepository.GetByIdAsync(personDto.Id, cancellationToken);
        // The entity loaded here is later mutated in place and saved, so an update cannot create a
        // missing person.
        if (existing == null)
            throw new InvalidOperationException($"Person with ID '{personDto.Id}' not found.");

        // Generate a placeholder if the caller submitted an empty email.
        personDto.Email = EmailHelper.EnsureEmail(personDto.Email, personDto.FirstName, personDto.LastName);

        // Check if email is being changed and if new email already exists
        if (await _personRepository.EmailExistsAsync(personDto.Email, personDto.Id, cancellationToken))
        {
            throw new InvalidOperationException($"Email '{personDto.Email}' is already in use by another person.");
        }

        // Passing the person's own Id lets the person keep an unchanged PIN or barcode without
        // colliding with their own row.
        await EnsureUniqueIdentityFieldsAsync(personDto, personDto.Id, cancellationToken);

        // Capture original person values before mutating the entity
        personDto.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Taken before UpdateEntity runs, so it holds the stored values. It feeds both the
        // change-feed old snapshot and the field diff below.
        var oldDto = PersonMapper.ToDto(existing);
        PersonMapper.UpdateEntity(existing, personDto, preserveTimestamp: syncApply);
        // Only the fields UpdateEntity copies from personDto reach the stored row.
        var updatedPerson = await _personRepository.UpdateAsync(existing, cancellationToken);
        var updatedDto = PersonMapper.ToDto(updatedPerson);

        // Global change-feed notification + hub push (skip during sync-apply)
        if (!syncApply)
        {
            _hubNotifier?.NotifyChangesAvailableAsync(null, nameof(Person));
        }
        // Runs whether or not syncApply is set, so sync-applied updates still appear in the change
        // feed, tagged with syncSource.
        if (_changeService != null)
        {
            _ = _changeService.RecordAsync(
                updatedDto.Id,
                "Person",
                "Update",
                oldJson: JsonSerializer.Serialize(oldDto),
                newJson: JsonSerializer.Serialize(updatedDto),
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        // Also written during sync-apply. It is fire-and-forget, like on create.
        if (_trackingRepository != null)
        {
            _ = WriteTrackingAsync(updatedDto.Id, EvmeVan.Core.Enums.TrackingType.ParticipantUpdated,
                $"Email: {updatedDto.Email}", cancellationToken);
        }

        // Write Person Updated tracking row (field-level diff)
        if (_trackingWriter != null && !syncApply)
        {
            // ComputeChangedFieldsJson compares the pre-update DTO with the mapped result, so only
            // fields whose stored value changed are listed.
            await _trackingWriter.RecordChangeAsync(
                entityType: "Person",
                entityId: updatedDto.Id,
                eventCode: null,
                operation: "Updated",
                snapshotJson: JsonSerializer.Serialize(updatedPerson),
                changedFieldsJson: TrackingWriter.ComputeChangedFieldsJson(oldDto, updatedDto),
                sourceServerCode: null,
                originTimestamp: null,
                ct: cancellationToken);
        }

        return updatedDto;
    }

    /// <summary>
    /// Every step after the repository delete depends on its boolean result. When it returns false,
    /// there is no cascade, no change record, no tracking and no final progress message, and false
    /// is returned.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid personId, CancellationToken cancellationToken = default, string? syncSource = null, Func<string, Task>? onProgress = null)
    {
        // Get entity before deletion for display name and guard check
        var entity = await _personRepository.GetByIdAsync(personId.ToString(), cancellationToken);

        // For example, FirstName "A" with a null LastName gives "A". When no entity is found, the
        // id string is used as the display name.
        var displayName = entity != null
            ? $"{entity.FirstName} {entity.LastName}".Trim()
            : personId.ToString();

        if (onProgress != null)
            await onProgress($"Deleting Person '{displayName}'");

        var result = await _personRepository.DeleteAsync(personId.ToString(), cancellationToken);

        // Cascade: soft delete all ItemParticipant links for this person
        if (result)
        {
            // Links are cascaded first, then metadata rows whose parent is this person are
            // removed. Both are awaited before anything is recorded.
            await CascadeSyncTracking.SoftDeleteLinksForParticipantAsync(
                _itemParticipantRepository, _trackingWriter, personId.ToString(), cancellationToken);

            if (_entityMetadataRepository != null)
            {
                await _entityMetadataRepository.DeleteByParentEntityIdAsync(personId.ToString());
            }
        }

        // A delete is recorded with null old and new snapshots, so the feed carries only the id
        // and the operation.
        if (result && _changeService != null)
        {
            _ = _changeService.RecordAsync(
                personId.ToString(),
                "Person",
                "Delete",
                oldJson: null,
                newJson: null,
                serverCode: _appSettings?.ServerCode ?? _appSettings?.ComputerName ?? "Unknown",
                syncSource: syncSource,
                cancellationToken: cancellationToken);
        }

        if (result && _trackingRepository != null)
        {
            _ = WriteTrackingAsync(personId.ToString(), EvmeVan.Core.Enums.TrackingType.ParticipantDeleted,
                $"PersonId: {personId}", cancellationToken);
        }

        // Requires the entity loaded before the delete, because its serialized form is the
        // snapshot. If the person was not found beforehand, this row is skipped even when result
        // is true.
        if (result && _trackingWriter != null && entity != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Person",
                entityId: personId.ToString(),
                eventCode: null,
                operation: "SoftDeleted",
                snapshotJson: JsonSerializer.Serialize(entity),
                sourceServerCode: null,
                originTimestamp: null,
                ct: cancellationToken);
        }

        if (result && onProgress != null)
            await onProgress($"  ✓ Person '{displayName}' deleted");

        return result;
    }

    /// <summary>
    /// Links are restored before the person row, and only when restoreLinks is true. The Deleted
    /// flag is then cleared and the row saved.
    /// </summary>
    public async Task<bool> UndeleteAsync(Guid personId, CancellationToken cancellationToken = default, Func<string, Task>? onProgress = null, bool restoreLinks = true)
    {
        // Get entity including deleted ones to check existence
        var entity = await _personRepository.GetByIdAsync(personId.ToString(), cancellationToken, includeDeleted: true);
        
        // false is returned only when no row exists, even among deleted ones. Otherwise the method
        // goes on and returns true once the save has not thrown.
        if (entity == null)
            return false;

        var displayName = $"{entity.FirstName} {entity.LastName}".Trim();

        if (onProgress != null)
            await onProgress($"Restoring Person '{displayName}'");

        // With restoreLinks false, the person comes back but the links keep whatever state they
        // have.
        if (restoreLinks)
        {
            await CascadeSyncTracking.RestoreLinksForParticipantAsync(
                _itemParticipantRepository, _trackingWriter, personId.ToString(), cancellationToken);
        }

        // Restore the person by clearing the Deleted flag
        entity.Deleted = 0;
        if (CascadeSyncTracking.WasPersonCascadeDeleted(entity))
            entity.ModifiedBy = null;
        entity.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // The result of UpdateAsync is not inspected; only an exception stops the method.
        await _personRepository.UpdateAsync(entity, cancellationToken);

        // Write Person Restored tracking row
        if (_trackingWriter != null)
        {
            await _trackingWriter.RecordChangeAsync(
                entityType: "Person",
                entityId: personId.ToString(),
                eventCode: null,
                operation: "Restored",
                snapshotJson: JsonSerializer.Serialize(entity),
                sourceServerCode: null,
                originTimestamp: null,
                ct: cancellationToken);
        }

        if (onProgress != null)
            await onProgress($"  ✓ Person '{displayName}' restored");

        return true;
    }

    /// <summary>
    /// A blank email returns false without a query. A null excludePersonId becomes a null string,
    /// so no row is excluded.
    /// </summary>
    public async Task<bool> EmailExistsAsync(string email, Guid? excludePersonId = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;

        var excludeId = excludePersonId?.ToString();

        return await _personRepository.EmailExistsAsync(email, excludeId, cancellationToken);
    }

    /// <summary>
    /// With an event id, the full person list for that event is loaded and counted in memory.
    /// Without one, the repository count is used.
    /// </summary>
    public async Task<int> GetCountAsync(string? eventId = null, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(eventId))
        {
            var persons = await _personRepository.GetByEventIdAsync(eventId, cancellationToken);
            return persons.Count();
        }

        return await _personRepository.GetCountAsync(cancellationToken);
    }

    /// <summary>
    /// Returns a service-level result instead of throwing, and flattens validator errors to their
    /// messages. A null DTO becomes a single failure message. isUpdate does not change the checks.
    /// </summary>
    public async Task<ValidationResult> ValidateAsync(PersonDto personDto, bool isUpdate = false)
    {
        if (personDto == null)
            return ValidationResult.Failure("Person data is required.");

        var validationResult = await _validator.ValidateAsync(personDto);
        if (!validationResult.IsValid)
        {
            var errors = validationResult.Errors.Select(e => e.ErrorMessage).ToList();
            return ValidationResult.Failure(errors);
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// Every caller checks _trackingRepository for null before calling, which is what the ! below
    /// relies on. Any exception is caught and logged, so a failed insert never reaches the caller.
    /// </summary>
    private async Task WriteTrackingAsync(string personId, TrackingType trackingType, string? value, CancellationToken ct = default)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Rows use the fixed event code "GLOBAL" and the Person entity type. The time is
            // stored both as Unix seconds and as a round-trip ISO 8601 string from the same
            // instant.
            await _trackingRepository!.InsertAsync(new Tracking
            {
                Id = Guid.NewGuid().ToString(),
                EventCode = "GLOBAL",
                EntityType = (int)EntityType.Person,
                EntityTypeName = "Person",
                ParentEntityId = personId,
                TrackingType = (int)trackingType,
                TrackingTypeName = trackingType.ToString(),
                Value = value,
                CreatedAtUnixUTC = now.ToUnixTimeSeconds(),
                CreatedAt = now.ToString("o"),
                CreatedBy = _serverCode
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write tracking row for person {PersonId} type {Type}", personId, trackingType);
        }
    }

    public async Task<IEnumerable<EventDto>> GetEventsByPersonAsync(Guid personId, CancellationToken cancellationToken = default)
    {
        var linkDataList = await _itemParticipantRepository.GetByParticipantIdAsync(personId.ToString(), cancellationToken);
        // Blank codes are dropped, and case-insensitive Distinct keeps the first spelling seen.
        // For example, links with "ABC", "abc" and "" lead to one lookup, for "ABC".
        var distinctEventCodes = linkDataList
            .Select(ip => ip.EventCode)
            .Where(ec => !string.IsNullOrWhiteSpace(ec))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (!distinctEventCodes.Any())
        {
            return Enumerable.Empty<EventDto>();
        }

        // One item lookup per distinct code. A code with no Event-type item is skipped, so there
        // can be fewer events than codes.
        var events = new List<EventDto>();
        foreach (var eventCode in distinctEventCodes)
        {
            // Only the first event item per code is used.
            var eventItems = await _itemRepository.GetByEventCodeAndEntityTypeAsync(eventCode, (int)ItemType.Event);
            var eventItem = eventItems.FirstOrDefault();
            if (eventItem != null)
            {
                events.Add(EvmeVan.Core.Mapping.EventMapper.ToDto(eventItem));
            }
        }

        return events;
    }

    /// <summary>
    /// Changes the person's Event-type links to match eventIds. Links to events not in the list are
    /// removed, missing ones are created as Attendee links, and links to other item types are left
    /// alone.
    /// </summary>
    public async Task UpdateEventAssignmentsAsync(Guid personId, IEnumerable<Guid> eventIds, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("UpdateEventAssignmentsAsync: Starting for PersonId={PersonId}", personId);
        
        var personIdStr = personId.ToString();
        var eventIdList = eventIds.Select(e => e.ToString()).ToList();

        _logger.LogInformation("UpdateEventAssignmentsAsync: EventIds count={Count}, Ids={EventIds}", 
            eventIdList.Count, string.Join(", ", eventIdList));

        // Get person to retrieve internal code
        var person = await _personRepository.GetByIdAsync(personIdStr, cancellationToken);
        if (person == null)
        {
            _logger.LogError("UpdateEventAssignmentsAsync: Person {PersonId} not found", personId);
            throw new InvalidOperationException($"Person {personId} not found");
        }

        _logger.LogInformation("UpdateEventAssignmentsAsync: Found person {PersonId}, InternalCode={InternalCode}", 
            personId, person.InternalCode);

        // Get current event assignments
        var currentAssignments = await _itemParticipantRepository.GetByParticipantIdAsync(personIdStr, cancellationToken);
        // Each current link costs one item lookup, and only links whose item is an Event are
        // compared with the request.
        var currentEventAssignments = new List<ItemParticipant>();
        
        foreach (var assignment in currentAssignments)
        {
            var item = await _itemRepository.GetByIdAsync(assignment.ItemId, cancellationToken);
            if (item != null && item.EntityType == (int)ItemType.Event)
            {
                currentEventAssignments.Add(assignment);
            }
        }

        // For example, current events A and B with requested B and C give toRemove = the link to A
        // and toAdd = [C]. B is untouched, and comparison is by exact id string.
        var currentEventIds = currentEventAssignments.Select(a => a.ItemId).ToList();

        // Remove deleted assignments (assigned events no longer in the list)
        var toRemove = currentEventAssignments.Where(a => !eventIdList.Contains(a.ItemId)).ToList();

        // Add new assignments
        var toAdd = eventIdList.Where(eid => !currentEventIds.Contains(eid)).ToList();

        // Delete removed assignments
        foreach (var assignment in toRemove)
        {
            // Each removal is committed before the next, and its tracking row is written right
            // after it.
            await _itemParticipantRepository.DeleteAsync(assignment.Id, cancellationToken);
            if (_trackingWriter != null)
            {
                // The junction row is now soft-deleted — stamp Deleted=1 on the in-memory
                // snapshot so the recorded change matches the row's stored state.
                assignment.Deleted = 1;
                await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, assignment, "SoftDeleted", cancellationToken);
            }
        }

        _logger.LogInformation("UpdateEventAssignmentsAsync: Adding {Count} new event assignments", toAdd.Count);

        // Create new assignments
        foreach (var eventId in toAdd)
        {
            _logger.LogInformation("UpdateEventAssignmentsAsync: Processing eventId={EventId}", eventId);
            
            var eventItem = await _itemRepository.GetByIdAsync(eventId, cancellationToken);
            // A requested id with no item is logged and skipped instead of failing the call. Its
            // type is not checked, so any existing item id gets a link.
            if (eventItem == null)
            {
                _logger.LogWarning("UpdateEventAssignmentsAsync: Event {EventId} not found, skipping", eventId);
                continue;
            }

            _logger.LogInformation("UpdateEventAssignmentsAsync: Found event {EventId}, EventCode={EventCode}, EntityType={EntityType}", 
                eventId, eventItem.EventCode, eventItem.EntityType);

            // ParticipantInternalCode prefers the person's string code and falls back to the
            // numeric code. New links are non-primary Attendee links, and both timestamps are set
            // at creation.
            var assignment = new ItemParticipant
            {
                Id = Guid.NewGuid().ToString(),
                EventCode = eventItem.EventCode,
                ParticipantId = personIdStr,
                ParticipantInternalCode = person.InternalCodeStr ?? person.InternalCode.ToString(),
                ItemId = eventId,
                ItemInternalCode = eventItem.InternalCode.ToString(),
                ItemType = eventItem.EntityType,
                ItemTypeName = eventItem.EntityTypeName,
                ItemParticipantType = (int)ItemParticipantType.Attendee,
                ItemParticipantTypeName = ItemParticipantType.Attendee.ToString(),
                IsPrimary = 0,
                Deleted = 0,
                CreatedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            };

            _logger.LogInformation(
                "UpdateEventAssignmentsAsync: Creating ItemParticipant - Id={Id}, EventCode={EventCode}, ItemId={ItemId}, ParticipantId={ParticipantId}, ItemParticipantType={ItemParticipantType}", 
                assignment.Id, assignment.EventCode, assignment.ItemId, assignment.ParticipantId, assignment.ItemParticipantType);

            // The exception is logged and rethrown. Removals and earlier creations in this call
            // are already committed and stay in place.
            try
            {
                await _itemParticipantRepository.CreateAsync(assignment, cancellationToken);
                _logger.LogInformation("UpdateEventAssignmentsAsync: Successfully created ItemParticipant {Id}", assignment.Id);
                if (_trackingWriter != null)
                    await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, assignment, "Created", cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UpdateEventAssignmentsAsync: Failed to create ItemParticipant for eventId={EventId}, error={Error}", 
                    eventId, ex.Message);
                throw;
            }
        }

        _logger.LogInformation("UpdateEventAssignmentsAsync: Completed successfully for PersonId={PersonId}", personId);
    }

    // ── Barcode scanning ───────────────────────────────────────────────────
    //   FindByBarcodeAsync — global lookup against the person's identity barcodes.
    //   FindByBarcodeForEventAsync — two-pass within one event: the badge matches the
    //                        event's bound barcode set first; only on a miss does it
    //                        fall back to the person's global barcodes, in which case the
    //                        result is effective for the event only if the person is a
    //                        member of it.

    public async Task<PersonDto?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default)
    {
        // A blank barcode returns null without a query. Otherwise the value is trimmed before the
        // global lookup.
        if (string.IsNullOrWhiteSpace(barcode))
            return null;

        var person = await _personRepository.FindByBarcodeAsync(barcode.Trim(), cancellationToken);
        return person == null ? null : PersonMapper.ToDto(person);
    }

    public async Task<BarcodeScanResult> FindByBarcodeForEventAsync(string barcode, string eventCode, CancellationToken cancellationToken = default)
    {
        // A blank barcode or event code returns (null, false) without touching the repositories.
        if (string.IsNullOrWhiteSpace(barcode) || string.IsNullOrWhiteSpace(eventCode))
            return new BarcodeScanResult(null, false);

        var trimmed = barcode.Trim();

        // Pass 1 — event-bound: matches the event's own barcode fields.
        var boundPerson = await _personRepository.FindByEventBarcodeAsync(eventCode, trimmed, cancellationToken);
        // A match on the event's own barcodes is effective straight away, with no separate
        // membership check.
        if (boundPerson != null)
            return new BarcodeScanResult(PersonMapper.ToDto(boundPerson), true);

        // Pass 2 — fallback to the person global barcodes. Even if a matching person is
        // found here, checking whether they're actually a member of this event is separate:
        // a person whose global barcode coincidentally equals a badge must not be treated
        // as an effective scan for an event they don't belong to.
        var viaPerson = await _personRepository.FindByBarcodeAsync(trimmed, cancellationToken);
        if (viaPerson == null)
            return new BarcodeScanResult(null, false);

        // Membership counts links of any item type in the event; the repository returns live
        // links only.
        var isMemberOfEvent = (await _itemParticipantRepository.GetByParticipantIdAsync(viaPerson.Id, cancellationToken))
            .Any(l => string.Equals(l.EventCode, eventCode, StringComparison.OrdinalIgnoreCase));
        // For example, a global barcode owned by a person with a live link in "EV1" scanned at
        // "ev1" returns that person and true. The same scan at "EV2" returns the person and false.
        return new BarcodeScanResult(PersonMapper.ToDto(viaPerson), isMemberOfEvent);
    }

    /// <summary>
    /// Stores badge values on the person's Event-type link for eventCode. It requires an existing
    /// membership, is a no-op when nothing changes, and rejects values already used in the event.
    /// </summary>
    public async Task SetEventBarcodesAsync(string personId, string eventCode,
        string? internalBarcode, string? externalBarcode, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(personId) || string.IsNullOrWhiteSpace(eventCode))
            throw new ArgumentException("Person id and event code are required.");

        // After Norm, "  " becomes null and " X1 " becomes "X1". So blanking a field clears it,
        // and blank values never take part in conflict checks.
        var newInternal = Norm(internalBarcode);
        var newExternal = Norm(externalBarcode);

        // The badge lives on the person's membership link for the event — the person must
        // already be assigned to this event.
        var links = await _itemParticipantRepository.GetByParticipantIdAsync(personId, cancellationToken);
        // The event code is matched case-insensitively, and only Event-type links count. A session
        // or presentation link in the same event does not count as membership.
        var membership = links.FirstOrDefault(l =>
            string.Equals(l.EventCode, eventCode, StringComparison.OrdinalIgnoreCase) &&
            l.ItemType == (int)ItemType.Event);

        if (membership == null)
            throw new InvalidOperationException(
                $"Person {personId} has no membership link in event '{eventCode}' — assign them to the event first.");

        // Idempotent: saving the same values again is a no-op.
        if (membership.InternalBarcode == newInternal && membership.ExternalBarcode == newExternal)
            return;

        // Single-event uniqueness: a badge value may appear only once within one event,
        // across either column.
        var activeLinks = (await _itemParticipantRepository.GetByEventCodeAsync(eventCode))
            .Where(l => l.Id != membership.Id && (l.Deleted ?? 0) == 0).ToList();

        // Only non-null values are checked, against both columns of every other non-deleted link
        // in the event, ignoring case. A new internal "B1" conflicts with another link whose
        // external value is "b1". The person's own link is excluded, so using one value for both
        // columns is allowed.
        foreach (var value in new[] { newInternal, newExternal }.Where(v => v != null))
        {
            var conflict = activeLinks.FirstOrDefault(l =>
                string.Equals(l.InternalBarcode, value, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(l.ExternalBarcode, value, StringComparison.OrdinalIgnoreCase));
            if (conflict != null)
                throw new InvalidOperationException(
                    $"Barcode '{value}' is already assigned in event '{eventCode}' (participant {conflict.ParticipantId}).");
        }

        // Written only after every conflict check has passed, so a rejected value leaves the link
        // unchanged.
        membership.InternalBarcode = newInternal;
        membership.ExternalBarcode = newExternal;
        membership.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        await _itemParticipantRepository.UpdateAsync(membership);

        // Record the link-level change.
        if (_trackingWriter != null)
            await ItemParticipantTracking.RecordLinkChangeAsync(_trackingWriter, membership, "Updated", cancellationToken);
    }

    /// <summary>
    /// Returns one entry per Event-type link with its code and both badge values. A blank id
    /// returns an empty list without a query.
    /// </summary>
    public async Task<IReadOnlyList<EventBarcodes>> GetEventBarcodesAsync(string personId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(personId))
            return Array.Empty<EventBarcodes>();

        var links = await _itemParticipantRepository.GetByParticipantIdAsync(personId, cancellationToken);
        return links
            .Where(l => l.ItemType == (int)ItemType.Event)
            .Select(l => new EventBarcodes(l.EventCode, l.InternalBarcode, l.ExternalBarcode))
            .ToList();
    }

    // Trim and normalize blanks to null so an empty string and an absent value both
    // mean "unbound" consistently in the DB and the uniqueness check.
    internal static string? Norm(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Uniqueness guards for the operator PIN and the global identity barcodes.
    /// An empty value is exempt and means "no assignment".
    /// </summary>
    private async Task EnsureUniqueIdentityFieldsAsync(PersonDto personDto, string? excludeId, CancellationToken cancellationToken)
    {
        // The PIN is checked as given, without trimming. A blank PIN is never checked.
        if (!string.IsNullOrWhiteSpace(personDto.OperatorPin))
        {
            if (await _personRepository.OperatorPinExistsAsync(personDto.OperatorPin, excludeId, cancellationToken))
                throw new InvalidOperationException("Operator PIN is already in use by another person.");
        }

        // InternalBarcode goes through ToString before use, and each non-blank value is looked up
        // globally.
        foreach (var barcode in new[] { personDto.InternalBarcode?.ToString(), personDto.ExternalBarcode })
        {
            if (string.IsNullOrWhiteSpace(barcode)) continue;

            var holder = await _personRepository.FindByBarcodeAsync(barcode, cancellationToken);
            // A holder whose Id equals excludeId is the person being updated, so it is not a
            // conflict. On create excludeId is null, so any holder conflicts.
            if (holder != null && holder.Id != excludeId)
                throw new InvalidOperationException(
                    $"Barcode '{barcode}' is already in use by {holder.FirstName} {holder.LastName}.".Trim());
        }
    }

    public async Task<bool> OperatorPinExistsAsync(string pin, Guid? excludePersonId = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return false;

        // The PIN is trimmed before the lookup. A null excludePersonId excludes nobody.
        return await _personRepository.OperatorPinExistsAsync(pin.Trim(), excludePersonId?.ToString(), cancellationToken);
    }

    public async Task<PersonDto?> FindByOperatorPinAsync(string pin, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(pin))
            return null;

        // The PIN is passed to the repository as given. A blank PIN returns null without a query.
        var person = await _personRepository.FindByOperatorPinAsync(pin, cancellationToken);
        return person == null ? null : PersonMapper.ToDto(person);
    }

    /// <summary>
    /// Get speaker/moderator assignments for a person across all sessions and presentations in the given event.
    /// This includes:
    /// - Direct assignments to presentations, with the parent session and its room for navigation
    /// - Direct assignments to sessions, with the session's room
    /// </summary>
    public async Task<IEnumerable<SpeakerScheduleItemDto>> GetSpeakerScheduleAsync(Guid personId, string eventCode, CancellationToken cancellationToken = default)
    {
        // A blank event code returns an empty sequence without loading links.
        if (string.IsNullOrWhiteSpace(eventCode))
            return Enumerable.Empty<SpeakerScheduleItemDto>();

        // 1. Get all ItemParticipant records where person's ItemParticipantType is a speaker or moderator role
        var participantLinks = await _itemParticipantRepository.GetByParticipantIdAsync(personId.ToString(), cancellationToken);
        // Five participant types count as speaking roles. Links with any other type, such as
        // Attendee, never appear in the schedule.
        var speakerAndModeratorTypes = new HashSet<int> 
        { 
            (int)ItemParticipantType.Speaker, 
            (int)ItemParticipantType.Moderator,
            (int)ItemParticipantType.CoSpeaker,
            (int)ItemParticipantType.Panelist,
            (int)ItemParticipantType.CoModerator
        };
        // The event code must match exactly, case-sensitively. Links flagged as deleted are
        // dropped, with a null Deleted treated as 0.
        var speakerLinks = participantLinks
            .Where(l => 
                l.EventCode == eventCode && 
                (l.Deleted ?? 0) == 0 &&
                speakerAndModeratorTypes.Contains(l.ItemParticipantType))
            .ToList();

        // 2. Build the schedule entries
        var result = new List<SpeakerScheduleItemDto>();
        
        // Each link costs one item lookup, plus up to two more for a presentation's session and
        // room. Items that are missing, deleted, or neither a presentation nor a session are
        // skipped. Entries are finally ordered by session start, then on-stage start, with missing
        // times sorted last.
        foreach (var link in speakerLinks)
        {
            var item = await _itemRepository.GetByIdAsync(link.ItemId, cancellationToken);
            if (item == null || (item.Deleted ?? 0) != 0)
                continue;

            // Case A: Direct assignment to a presentation (ItemType = Presentation)
            if (item.EntityType == (int)ItemType.Presentation)
            {
                // Get session and room info for backward navigation
                Item? sessionItem = null;
                string? sessionRoomName = null;

                // If the session cannot be loaded, SessionId falls back to the presentation's
                // stored SessionId, or an empty string, and the session title, room and session
                // times stay empty.
                if (!string.IsNullOrEmpty(item.SessionId))
                {
                    sessionItem = await _itemRepository.GetByIdAsync(item.SessionId, cancellationToken);
                    if (sessionItem != null && !string.IsNullOrEmpty(sessionItem.RoomId))
                    {
                        var roomItem = await _itemRepository.GetByIdAsync(sessionItem.RoomId, cancellationToken);
                        sessionRoomName = roomItem?.Title;
                    }
                }

                // Create DTO with both session (backward nav) and presentation (on-stage times)
                result.Add(new SpeakerScheduleItemDto
                {
                    SessionId = sessionItem?.Id ?? item.SessionId ?? string.Empty,  // Backward navigation to parent session
                    SessionTitle = sessionItem?.Title ?? string.Empty,
                    RoomId = sessionItem?.RoomId,
                    RoomName = sessionRoomName,
                    SessionStart = sessionItem?.StartDateTimeUnixUTC != null 
                        ? DateTimeOffset.FromUnixTimeSeconds(sessionItem.StartDateTimeUnixUTC.Value) 
                        : null,
                    SessionEnd = sessionItem?.EndDateTimeUnixUTC != null 
                        ? DateTimeOffset.FromUnixTimeSeconds(sessionItem.EndDateTimeUnixUTC.Value) 
                        : null,
                    PresentationId = item.Id,
                    PresentationTitle = item.Title,
                    OnStageStart = item.StartDateTimeUnixUTC != null 
                        ? DateTimeOffset.FromUnixTimeSeconds(item.StartDateTimeUnixUTC.Value) 
                        : null,
                    OnStageEnd = item.EndDateTimeUnixUTC != null 
                        ? DateTimeOffset.FromUnixTimeSeconds(item.EndDateTimeUnixUTC.Value) 
                        : null,
                    Role = link.ItemParticipantType,
                    RoleName = link.ItemParticipantTypeName,
                    IsPrimary = link.IsPrimary == 1
                });
            }
            // Case B: Direct assignment to a session (ItemType = Session)
            else if (item.EntityType == (int)ItemType.Session)
            {
                // Get room info from session
                string? roomName = null;
                if (!string.IsNullOrEmpty(item.RoomId))
                {
                    var roomItem = await _itemRepository.GetByIdAsync(item.RoomId, cancellationToken);
                    roomName = roomItem?.Title;
                }

                // A session assignment has no separate on-stage window, so the session's start and
                // end are reused for both the session and on-stage fields.
                DateTimeOffset? sessionStart = item.StartDateTimeUnixUTC != null
                    ? DateTimeOffset.FromUnixTimeSeconds(item.StartDateTimeUnixUTC.Value)
                    : null;
                DateTimeOffset? sessionEnd = item.EndDateTimeUnixUTC != null
                    ? DateTimeOffset.FromUnixTimeSeconds(item.EndDateTimeUnixUTC.Value)
                    : null;

                // For example, presentations at 10:20 and 10:05 in a session starting at 10:00
                // sort as 10:05 then 10:20. An entry with no session start goes after every dated
                // one.
                result.Add(new SpeakerScheduleItemDto
                {
                    SessionId = item.Id,
                    SessionTitle = item.Title ?? string.Empty,
                    RoomId = item.RoomId,
                    RoomName = roomName,
                    SessionStart = sessionStart,
                    SessionEnd = sessionEnd,
                    PresentationId = null,
                    PresentationTitle = null,
                    OnStageStart = sessionStart,
                    OnStageEnd = sessionEnd,
                    Role = link.ItemParticipantType,
                    RoleName = link.ItemParticipantTypeName,
                    IsPrimary = link.IsPrimary == 1
                });
            }
        }

        // Sort by SessionStart, then by OnStageStart
        return result.OrderBy(r => r.SessionStart ?? DateTimeOffset.MaxValue)
                     .ThenBy(r => r.OnStageStart ?? DateTimeOffset.MaxValue);
    }
}

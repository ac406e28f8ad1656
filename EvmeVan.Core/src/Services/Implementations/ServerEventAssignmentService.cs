/*
 * Manages server-to-event assignments by turning service calls into repository calls and mapping
 * entities to DTOs on the way out. Writes go through the same path in order: FluentValidation plus
 * this class's own ID check, then the repository write, then Primary demotion via
 * EnsureSinglePrimaryAsync. The convenience writers (AssignServerToEventAsync, ChangeRoleAsync,
 * UpdatePermissionsAsync) build or load a DTO and hand it to CreateAsync or UpdateAsync, so they
 * get the same checks. Deactivation, reactivation, sync status and counts go straight to the
 * repository, so no validation or demotion in this class runs for them.
 */
using FluentValidation;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Implementation of IServerEventAssignmentService over the ServerEventAssignments table.
/// Removing an assignment only deactivates it; one server-event pair holds at most one active
/// assignment, and an event at most one active Primary (a new Primary demotes the others to Backup).
/// </summary>
public class ServerEventAssignmentService : IServerEventAssignmentService
{
    /// <summary>
    /// Role checks in this class use ordinal, case-sensitive string equality, so an active
    /// assignment saved as "primary" does not trigger demotion of other Primaries.
    /// </summary>
    private const string PrimaryRole = "Primary";
    private const string BackupRole = "Backup";

    private readonly IServerEventAssignmentRepository _repository;
    private readonly IValidator<ServerEventAssignmentDto> _validator;

    public ServerEventAssignmentService(
        IServerEventAssignmentRepository repository,
        IValidator<ServerEventAssignmentDto> validator)
    {
        // Both dependencies are required; a missing one fails at construction rather than on the
        // first call.
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    public async Task<ServerEventAssignmentDto?> GetByIdAsync(string assignmentId, CancellationToken cancellationToken = default)
    {
        var entity = await _repository.GetByIdAsync(assignmentId, cancellationToken);
        return entity == null ? null : ServerEventAssignmentMapper.ToDto(entity);
    }

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetByServerCodeAsync(string serverCode, bool activeOnly = true, CancellationToken cancellationToken = default)
    {
        // activeOnly picks between two repository queries; false also returns deactivated
        // assignments of the server.
        var entities = activeOnly
            ? await _repository.GetActiveByServerCodeAsync(serverCode, cancellationToken)
            : await _repository.GetByServerCodeAsync(serverCode, cancellationToken);
        // ToList forces the mapping to run here, so the caller receives a finished list rather
        // than a deferred sequence.
        return ServerEventAssignmentMapper.ToDto(entities).ToList();
    }

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetByEventCodeAsync(string eventCode, bool activeOnly = true, CancellationToken cancellationToken = default)
    {
        var entities = activeOnly
            ? await _repository.GetActiveByEventCodeAsync(eventCode, cancellationToken)
            : await _repository.GetByEventCodeAsync(eventCode, cancellationToken);
        return ServerEventAssignmentMapper.ToDto(entities).ToList();
    }

    public async Task<ServerEventAssignmentDto?> GetByServerAndEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default)
    {
        var entity = await _repository.GetByServerAndEventAsync(serverCode, eventCode, cancellationToken);
        return entity == null ? null : ServerEventAssignmentMapper.ToDto(entity);
    }

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetByServerCodeAndRoleAsync(string serverCode, string role, CancellationToken cancellationToken = default)
    {
        // Role is passed through unchanged, so its match follows the repository's comparison;
        // inactive rows are not filtered here.
        return ServerEventAssignmentMapper.ToDto(await _repository.GetByServerCodeAndRoleAsync(serverCode, role, cancellationToken)).ToList();
    }

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetByEventCodeAndRoleAsync(string eventCode, string role, CancellationToken cancellationToken = default)
    {
        return ServerEventAssignmentMapper.ToDto(await _repository.GetByEventCodeAndRoleAsync(eventCode, role, cancellationToken)).ToList();
    }

    public async Task<ServerEventAssignmentDto?> GetPrimaryServerForEventAsync(string eventCode, CancellationToken cancellationToken = default)
    {
        var entity = await _repository.GetPrimaryServerForEventAsync(eventCode, cancellationToken);
        return entity == null ? null : ServerEventAssignmentMapper.ToDto(entity);
    }

    public Task<bool> IsServerAssignedToEventAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default)
        => _repository.IsServerAssignedToEventAsync(serverCode, eventCode, cancellationToken);

    public Task<bool> CanServerCreateEntitiesAsync(string serverCode, string eventCode, CancellationToken cancellationToken = default)
        => _repository.CanServerCreateEntitiesAsync(serverCode, eventCode, cancellationToken);

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetPendingSyncAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        return ServerEventAssignmentMapper.ToDto(await _repository.GetPendingSyncAssignmentsAsync(cancellationToken)).ToList();
    }

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetFailedSyncAssignmentsAsync(CancellationToken cancellationToken = default)
    {
        return ServerEventAssignmentMapper.ToDto(await _repository.GetFailedSyncAssignmentsAsync(cancellationToken)).ToList();
    }

    /// <summary>
    /// The default role literal equals PrimaryRole, so a call with no role makes this server the
    /// event's Primary and demotes any other active Primary.
    /// </summary>
    public async Task<ServerEventAssignmentDto> AssignServerToEventAsync(
        string serverCode,
        string eventCode,
        string role = "Primary",
        bool canCreate = true,
        bool canSync = true,
        bool canDelete = false,
        string? currentUser = null,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        // The DTO is always active and stamped with the current UTC time, so CreateAsync's
        // duplicate check always runs for it.
        var dto = new ServerEventAssignmentDto
        {
            ServerCode = serverCode,
            EventCode = eventCode,
            Role = role,
            IsActive = true,
            CanCreateEntities = canCreate,
            CanSyncEntities = canSync,
            CanDeleteEntities = canDelete,
            AssignedAt = DateTimeOffset.UtcNow,
            AssignedBy = currentUser,
            Notes = notes
        };

        // Delegating to CreateAsync applies validation, the duplicate check and Primary demotion
        // exactly as for a caller-built DTO.
        return await CreateAsync(dto, currentUser, cancellationToken);
    }

    public async Task<ServerEventAssignmentDto> CreateAsync(ServerEventAssignmentDto assignmentDto, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        if (assignmentDto == null) throw new ArgumentNullException(nameof(assignmentDto));

        // Validation failures are joined into one message separated by "; " and thrown before any
        // repository call.
        var validationResult = await ValidateAsync(assignmentDto);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // The pair check runs only for active DTOs, so an inactive assignment can be recorded for
        // a pair that already has one.
        if (assignmentDto.IsActive
            && await _repository.IsServerAssignedToEventAsync(assignmentDto.ServerCode, assignmentDto.EventCode, cancellationToken))
        {
            throw new InvalidOperationException(
                $"Server '{assignmentDto.ServerCode}' is already assigned to event '{assignmentDto.EventCode}'.");
        }

        // default(DateTimeOffset) means the caller left AssignedAt unset; it is replaced with the
        // current UTC time before mapping.
        if (assignmentDto.AssignedAt == default)
        {
            assignmentDto.AssignedAt = DateTimeOffset.UtcNow;
        }

        var entity = ServerEventAssignmentMapper.ToEntity(assignmentDto, currentUser);
        await _repository.CreateAsync(entity, cancellationToken);

        // Demotion runs after the insert and is keyed by server code, so the new row and any other
        // rows of the same server are left as they are.
        if (entity.IsActive && entity.Role == PrimaryRole)
        {
            await EnsureSinglePrimaryAsync(entity.EventCode, entity.ServerCode, currentUser, cancellationToken);
        }

        return ServerEventAssignmentMapper.ToDto(entity);
    }

    public async Task<ServerEventAssignmentDto> UpdateAsync(ServerEventAssignmentDto assignmentDto, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        if (assignmentDto == null) throw new ArgumentNullException(nameof(assignmentDto));

        // isUpdate makes an empty or whitespace Id a validation failure before the lookup below
        // runs.
        var validationResult = await ValidateAsync(assignmentDto, isUpdate: true);
        if (!validationResult.IsValid)
        {
            throw new ValidationException(string.Join("; ", validationResult.Errors));
        }

        // A missing record raises InvalidOperationException rather than returning null, unlike
        // GetByIdAsync.
        var entity = await _repository.GetByIdAsync(assignmentDto.Id, cancellationToken)
            ?? throw new InvalidOperationException($"Assignment with ID '{assignmentDto.Id}' not found.");

        // The tracked entity is changed in place from the DTO; this path does not run the
        // server-event pair check that CreateAsync runs.
        ServerEventAssignmentMapper.UpdateEntity(entity, assignmentDto, currentUser);
        await _repository.UpdateAsync(entity, cancellationToken);

        // Demotion runs only if the saved result is an active Primary, so a role change to Primary
        // on an inactive assignment demotes nothing.
        if (entity.IsActive && entity.Role == PrimaryRole)
        {
            await EnsureSinglePrimaryAsync(entity.EventCode, entity.ServerCode, currentUser, cancellationToken);
        }

        return ServerEventAssignmentMapper.ToDto(entity);
    }

    public async Task<bool> UnassignServerFromEventAsync(string serverCode, string eventCode, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        // Returns false without touching the repository when no record exists or it is already
        // inactive; otherwise the result is DeactivateAsync's.
        var entity = await _repository.GetByServerAndEventAsync(serverCode, eventCode, cancellationToken);
        if (entity == null || !entity.IsActive)
        {
            return false;
        }

        return await _repository.DeactivateAsync(entity.Id, currentUser, cancellationToken);
    }

    public Task<bool> DeactivateAsync(string assignmentId, string? currentUser = null, CancellationToken cancellationToken = default)
        => _repository.DeactivateAsync(assignmentId, currentUser, cancellationToken);

    /// <summary>
    /// The stored unassignment details are cleared; currentUser is not recorded.
    /// </summary>
    public Task<bool> ReactivateAsync(string assignmentId, string? currentUser = null, CancellationToken cancellationToken = default)
        => _repository.ReactivateAsync(assignmentId, cancellationToken);

    /// <summary>
    /// Soft delete: the row is deactivated with no user recorded, the same as DeactivateAsync with
    /// a null currentUser.
    /// </summary>
    public Task<bool> DeleteAsync(string assignmentId, CancellationToken cancellationToken = default)
        => _repository.DeactivateAsync(assignmentId, null, cancellationToken);

    /// <summary>
    /// The result is the count reported by the repository's bulk deactivation.
    /// </summary>
    public Task<int> UnassignAllByServerCodeAsync(string serverCode, string? currentUser = null, CancellationToken cancellationToken = default)
        => _repository.DeactivateAllByServerCodeAsync(serverCode, currentUser, cancellationToken);

    public Task<int> UnassignAllByEventCodeAsync(string eventCode, string? currentUser = null, CancellationToken cancellationToken = default)
        => _repository.DeactivateAllByEventCodeAsync(eventCode, currentUser, cancellationToken);

    public Task<bool> UpdateSyncStatusAsync(string assignmentId, string syncStatus, string? syncDirection = null, CancellationToken cancellationToken = default)
        => _repository.UpdateSyncStatusAsync(assignmentId, syncStatus, syncDirection, cancellationToken);

    /// <summary>
    /// The record is loaded as a DTO and sent through UpdateAsync, so the new role is validated
    /// and, if it is Primary on an active assignment, other Primaries are demoted.
    /// </summary>
    public async Task<ServerEventAssignmentDto> ChangeRoleAsync(string assignmentId, string newRole, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        var dto = await GetByIdAsync(assignmentId, cancellationToken)
            ?? throw new InvalidOperationException($"Assignment with ID '{assignmentId}' not found.");

        dto.Role = newRole;
        return await UpdateAsync(dto, currentUser, cancellationToken);
    }

    /// <summary>
    /// All three flags are overwritten together; a caller changing one must pass the current values
    /// of the other two.
    /// </summary>
    public async Task<ServerEventAssignmentDto> UpdatePermissionsAsync(string assignmentId, bool canCreate, bool canSync, bool canDelete, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        var dto = await GetByIdAsync(assignmentId, cancellationToken)
            ?? throw new InvalidOperationException($"Assignment with ID '{assignmentId}' not found.");

        dto.CanCreateEntities = canCreate;
        dto.CanSyncEntities = canSync;
        dto.CanDeleteEntities = canDelete;
        return await UpdateAsync(dto, currentUser, cancellationToken);
    }

    public Task<int> GetActiveCountByServerCodeAsync(string serverCode, CancellationToken cancellationToken = default)
        => _repository.GetActiveCountByServerCodeAsync(serverCode, cancellationToken);

    public Task<int> GetActiveCountByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default)
        => _repository.GetActiveCountByEventCodeAsync(eventCode, cancellationToken);

    public async Task<IEnumerable<ServerEventAssignmentDto>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return ServerEventAssignmentMapper.ToDto(await _repository.GetAllAsync(cancellationToken)).ToList();
    }

    public async Task<ValidationResult> ValidateAsync(ServerEventAssignmentDto assignmentDto, bool isUpdate = false)
    {
        // Checks stop at the first failing stage: null DTO, then missing Id on update, then the
        // injected validator.
        if (assignmentDto == null)
        {
            return ValidationResult.Failure("Assignment data is required.");
        }

        if (isUpdate && string.IsNullOrWhiteSpace(assignmentDto.Id))
        {
            return ValidationResult.Failure("Assignment ID is required for update.");
        }

        var fvResult = await _validator.ValidateAsync(assignmentDto);
        if (!fvResult.IsValid)
        {
            // Only the FluentValidation error messages are kept; property names and error codes
            // are dropped.
            return ValidationResult.Failure(fvResult.Errors.Select(e => e.ErrorMessage).ToList());
        }

        return ValidationResult.Success();
    }

    /// <summary>
    /// Every other active Primary assignment of the event becomes Backup, keeping its permissions.
    /// </summary>
    public async Task<bool> EnsureSinglePrimaryAsync(string eventCode, string newPrimaryServerCode, string? currentUser = null, CancellationToken cancellationToken = default)
    {
        // Example: an event has active Primaries on servers A and B and server C becomes Primary;
        // A and B are found here and switched to Backup, while C's own rows are excluded.
        var others = (await _repository.GetByEventCodeAndRoleAsync(eventCode, PrimaryRole, cancellationToken))
            .Where(a => a.IsActive && a.ServerCode != newPrimaryServerCode)
            .ToList();

        foreach (var other in others)
        {
            // Each entity goes through a DTO and back through UpdateEntity so the change is
            // stamped with currentUser the same way as a normal update.
            var dto = ServerEventAssignmentMapper.ToDto(other);
            dto.Role = BackupRole;
            ServerEventAssignmentMapper.UpdateEntity(other, dto, currentUser);
            // Each demotion is a separate repository update, so a failure partway leaves earlier
            // demotions saved.
            await _repository.UpdateAsync(other, cancellationToken);
        }

        // The result is true whether or not any assignment was demoted.
        return true;
    }
}

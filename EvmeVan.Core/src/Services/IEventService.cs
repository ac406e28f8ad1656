/*
 * Contract for event records. It covers lookups by id or code, listings split by deletion,
 * activity or timing, search, create and update, delete and undelete, participant linking, counts,
 * statistics, archiving, duplication and validation.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

public interface IEventService
{
    Task<EventDto?> GetByIdAsync(Guid eventId, CancellationToken cancellationToken = default);
    /// <summary>
    /// includeDeleted defaults to false and comes after the cancellation token. A caller who sets
    /// it must either name it or pass a token first.
    /// </summary>
    Task<EventDto?> GetByEventCodeAsync(string eventCode, CancellationToken cancellationToken = default, bool includeDeleted = false);
    Task<IEnumerable<EventDto>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<EventDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<EventDto>> GetActiveEventsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<EventDto>> GetUpcomingEventsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<EventDto>> GetPastEventsAsync(CancellationToken cancellationToken = default);
    Task<IEnumerable<EventDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

    /// <summary>
    /// skipAutoSubscribe and syncSource also follow the token, so the same named-argument rule
    /// applies.
    /// </summary>
    Task<EventDto> CreateAsync(EventDto eventDto, CancellationToken cancellationToken = default, bool skipAutoSubscribe = false, string? syncSource = null);
    /// <summary>
    /// syncApply defaults to false, and syncSource defaults to null.
    /// </summary>
    Task<EventDto> UpdateAsync(EventDto eventDto, CancellationToken cancellationToken = default, bool syncApply = false, string? syncSource = null);
    /// <summary>
    /// onProgress receives string messages and is optional. deactivateServerAssignments defaults to
    /// true.
    /// </summary>
    Task<bool> DeleteAsync(
        Guid eventId,
        CancellationToken cancellationToken = default,
        string? syncSource = null,
        Func<string, Task>? onProgress = null,
        bool deactivateServerAssignments = true);

    /// <summary>
    /// participantType defaults to Attendee, and both barcodes are optional.
    /// </summary>
    Task<bool> AddParticipantAsync(
        Guid eventId,
        Guid participantId,
        ItemParticipantType participantType = ItemParticipantType.Attendee,
        string? internalBarcode = null,
        string? externalBarcode = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes an optional progress callback like DeleteAsync, but no sync source.
    /// </summary>
    Task<bool> UndeleteAsync(
        Guid eventId,
        CancellationToken cancellationToken = default,
        Func<string, Task>? onProgress = null);
    Task<bool> EventCodeExistsAsync(string eventCode, Guid? excludeEventId = null, CancellationToken cancellationToken = default);
    Task<int> GetCountAsync(CancellationToken cancellationToken = default);
    Task<int> GetActiveCountAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Statistics come back as an untyped string-to-object dictionary.
    /// </summary>
    Task<Dictionary<string, object>> GetStatisticsAsync(Guid eventId, CancellationToken cancellationToken = default);
    Task<bool> ArchiveAsync(Guid eventId, CancellationToken cancellationToken = default);
    /// <summary>
    /// copyData defaults to false.
    /// </summary>
    Task<EventDto> DuplicateAsync(Guid sourceEventId, string newEventCode, bool copyData = false, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no cancellation token, and isUpdate defaults to false.
    /// </summary>
    Task<ValidationResult> ValidateAsync(EventDto eventDto, bool isUpdate = false);
}

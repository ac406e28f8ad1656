using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

/// <summary>
/// Service interface for Person entity operations
/// </summary>
public interface IPersonService
{
    // --- Basic CRUD ---

    /// <summary>
    /// Get a person by ID
    /// </summary>
    Task<PersonDto?> GetByIdAsync(Guid personId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a person by email
    /// </summary>
    Task<PersonDto?> GetByEmailAsync(string email, CancellationToken cancellationToken = default, bool includeDeleted = false);

    /// <summary>
    /// Get all persons
    /// </summary>
    Task<IEnumerable<PersonDto>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ALL persons including soft-deleted ones (for Deleted tab)
    /// </summary>
    Task<IEnumerable<PersonDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get persons by event ID
    /// </summary>
    Task<IEnumerable<PersonDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get persons by event code
    /// </summary>
    Task<IEnumerable<PersonDto>> GetByEventCodeMembershipAsync(string eventCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get persons by role
    /// </summary>
    Task<IEnumerable<PersonDto>> GetByRoleAsync(int role, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search persons by a search term
    /// </summary>
    Task<IEnumerable<PersonDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new person
    /// </summary>
    Task<PersonDto> CreateAsync(PersonDto personDto, CancellationToken cancellationToken = default, string syncSource = null);

    /// <summary>
    /// Update an existing person. <paramref name="syncApply"/> marks an update applied
    /// by the reconciliation worker.
    /// </summary>
    Task<PersonDto> UpdateAsync(PersonDto personDto, CancellationToken cancellationToken = default, bool syncApply = false, string syncSource = null);

    /// <summary>
    /// Delete a person
    /// </summary>
    Task<bool> DeleteAsync(Guid personId, CancellationToken cancellationToken = default, string syncSource = null, Func<string, Task> onProgress = null);

    /// <summary>Restore a soft-deleted person.</summary>
    Task<bool> UndeleteAsync(Guid personId, CancellationToken cancellationToken = default, Func<string, Task> onProgress = null, bool restoreLinks = true);

    // --- Email Operations ---

    /// <summary>
    /// Check if email exists
    /// </summary>
    Task<bool> EmailExistsAsync(string email, Guid? excludePersonId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get count of persons
    /// </summary>
    Task<int> GetCountAsync(string eventId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate person data
    /// </summary>
    Task<ValidationResult> ValidateAsync(PersonDto personDto, bool isUpdate = false);

    // Person-Event relationship methods
    Task<IEnumerable<EventDto>> GetEventsByPersonAsync(Guid personId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Replaces the person's event assignments with the given event IDs; this is a set, not an
    /// append.
    /// </summary>
    Task UpdateEventAssignmentsAsync(Guid personId, IEnumerable<Guid> eventIds, CancellationToken cancellationToken = default);

    // Barcode operations
    Task<PersonDto?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Scoped to one event code, so the same barcode can resolve differently per event; the result
    /// type carries the match outcome rather than a bare person.
    /// </summary>
    Task<BarcodeScanResult> FindByBarcodeForEventAsync(string barcode, string eventCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// A person can hold an internal and an external barcode per event code, so both are stored
    /// against that pair.
    /// </summary>
    Task SetEventBarcodesAsync(string personId, string eventCode, string internalBarcode, string externalBarcode, CancellationToken cancellationToken = default);
    /// <summary>
    /// Lists every event-code barcode pair stored for the person, one entry per event.
    /// </summary>
    Task<IReadOnlyList<EventBarcodes>> GetEventBarcodesAsync(string personId, CancellationToken cancellationToken = default);

    // Operator PIN: FindByOperatorPinAsync resolves a PIN to a person;
    // OperatorPinExistsAsync checks PIN uniqueness.
    Task<PersonDto?> FindByOperatorPinAsync(string pin, CancellationToken cancellationToken = default);
    /// <summary>
    /// Pass the person's own ID as excludePersonId when editing, so their current PIN is not
    /// counted as a clash with itself.
    /// </summary>
    Task<bool> OperatorPinExistsAsync(string pin, Guid? excludePersonId = null, CancellationToken cancellationToken = default);

    // Speaker schedule
    Task<IEnumerable<SpeakerScheduleItemDto>> GetSpeakerScheduleAsync(Guid personId, string eventCode, CancellationToken cancellationToken = default);
}

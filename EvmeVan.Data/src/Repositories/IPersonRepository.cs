using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories;

/// <summary>
/// Repository interface for person data access operations
/// </summary>
public interface IPersonRepository
{
    /// <summary>
    /// Get a single person by ID (primary key)
    /// </summary>
    /// <param name="id">Person ID or scan code</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="includeDeleted">Include soft-deleted records</param>
    Task<Person?> GetByIdAsync(string id, CancellationToken cancellationToken = default, bool includeDeleted = false);
    
    /// <summary>
    /// Get a single person by email address
    /// </summary>
    /// <param name="email">Email address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <param name="includeDeleted">Include soft-deleted records</param>
    Task<Person?> GetByEmailAsync(string email, CancellationToken cancellationToken = default, bool includeDeleted = false);
    
    /// <summary>
    /// Get all persons for a specific event
    /// </summary>
    /// <param name="eventId">Event ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> GetByEventIdAsync(string eventId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all persons who have an PersonEvent membership for the given event code (event-centric)
    /// </summary>
    /// <param name="eventCode">Event code (not EventId)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> GetByEventCodeMembershipAsync(string eventCode, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all persons by role
    /// </summary>
    /// <param name="role">Role ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> GetByRoleAsync(int role, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Search persons by name (first name or last name contains)
    /// </summary>
    /// <param name="searchTerm">Name to search for</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> SearchByNameAsync(string searchTerm, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all persons (active only by default)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> GetAllAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get all persons including soft-deleted records
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<IEnumerable<Person>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create a new person record
    /// </summary>
    /// <param name="person">Person to create</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<Person> CreateAsync(Person person, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update an existing person record
    /// </summary>
    /// <param name="person">Person to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<Person> UpdateAsync(Person person, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Delete a person (soft delete - marks as deleted but keeps data for sync)
    /// </summary>
    /// <param name="id">Person ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Hard delete a person (actually removes from database - use with caution)
    /// </summary>
    /// <param name="id">Person ID</param>
    Task<bool> HardDeleteAsync(string id);
    
    /// <summary>
    /// Check if a person exists
    /// </summary>
    /// <param name="id">Person ID</param>
    Task<bool> ExistsAsync(string id);
    
    /// <summary>
    /// Check if an email address is already registered
    /// </summary>
    /// <param name="email">Email to check</param>
    /// <param name="excludeId">Person ID to exclude from check (for updates)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<bool> EmailExistsAsync(string email, string? excludeId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get the maximum internal code (for sequential ID generation)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<int> GetMaxInternalCodeAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get count of total active persons
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task<int> GetCountAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Find a person by their operator PIN across all events.
    /// Returns the first non-deleted match, or null.
    /// </summary>
    Task<Person?> FindByOperatorPinAsync(string pin, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check whether an operator PIN is already used by another person.
    /// </summary>
    Task<bool> OperatorPinExistsAsync(string pin, string? excludeId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Find a person by their barcode ID across all events.
    /// </summary>
    Task<Person?> FindByBarcodeAsync(string barcode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Find a person by barcode within an event
    /// </summary>
    Task<Person?> FindByEventBarcodeAsync(string eventCode, string barcode, CancellationToken cancellationToken = default);
}

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services
{
    /// <summary>
    /// Service interface for Presentation entity operations
    /// </summary>
    public interface IPresentationService
    {
        // --- Core CRUD Operations ---
        
        /// <summary>
        /// Get a presentation by its unique identifier
        /// </summary>
        Task<PresentationDto> GetByIdAsync(Guid presentationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get a presentation by its internal code
        /// </summary>
        Task<PresentationDto> GetByInternalCodeAsync(string internalCode, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get all presentations
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetAllAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get ALL presentations including soft-deleted ones (for Deleted tab)
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentations by event ID
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentations by session ID
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetBySessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentations by participant (person) ID
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetByParticipantAsync(Guid participantId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentations by presentation status
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetByStatusAsync(PresentationStatus status, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentations by file format
        /// </summary>
        Task<IEnumerable<PresentationDto>> GetByFormatAsync(FileFormat format, CancellationToken cancellationToken = default);

        /// <summary>
        /// Search presentations by a search term
        /// </summary>
        Task<IEnumerable<PresentationDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

        /// <summary>
        /// Create a new presentation
        /// </summary>
        Task<PresentationDto> CreateAsync(PresentationDto presentationDto, CancellationToken cancellationToken = default, string syncSource = null);

        /// <summary>
        /// Update an existing presentation. <paramref name="syncApply"/> marks an update applied
        /// by the reconciliation worker.
        /// </summary>
        Task<PresentationDto> UpdateAsync(PresentationDto presentationDto, CancellationToken cancellationToken = default, bool syncApply = false, string syncSource = null);

        /// <summary>
        /// Delete a presentation
        /// </summary>
        Task<bool> DeleteAsync(Guid presentationId, bool deleteFile = false, CancellationToken cancellationToken = default, string syncSource = null, Func<string, Task> onProgress = null);

        /// <summary>Restore a soft-deleted presentation.</summary>
        Task<bool> UndeleteAsync(Guid presentationId, CancellationToken cancellationToken = default, Func<string, Task> onProgress = null);

        /// <summary>
        /// Add a participant (author/speaker) to a presentation
        /// </summary>
        Task<bool> AddParticipantAsync(Guid presentationId, Guid participantId, ItemParticipantType participantType, 
            int order = 0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Remove a participant from a presentation
        /// </summary>
        Task<bool> RemoveParticipantAsync(Guid presentationId, Guid participantId, 
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Get participants of a presentation
        /// </summary>
        Task<IEnumerable<PersonDto>> GetParticipantsAsync(Guid presentationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Update presentation status
        /// </summary>
        Task<PresentationDto> UpdateStatusAsync(Guid presentationId, PresentationStatus newStatus, CancellationToken cancellationToken = default);

        // --- File Operations ---

        /// <summary>
        /// Process uploaded presentation file and update metadata
        /// </summary>
        Task<PresentationDto> ProcessFileUploadAsync(Guid presentationId, string filePath, string originalFileName, 
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Validate presentation file
        /// </summary>
        Task<FileValidationResult> ValidateFileAsync(string filePath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Generate presentation thumbnail/preview
        /// </summary>
        Task<string> GenerateThumbnailAsync(Guid presentationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Extract presentation file metadata
        /// </summary>
        Task<Dictionary<string, object>> ExtractMetadataAsync(string filePath, 
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Calculate file checksum for integrity verification
        /// </summary>
        Task<string> CalculateChecksumAsync(string filePath, string algorithm = "SHA256", 
            CancellationToken cancellationToken = default);

        // --- Backup Operations ---

        /// <summary>
        /// Create backup of presentation file
        /// </summary>
        Task<string> CreateBackupAsync(Guid presentationId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Restore presentation from backup
        /// </summary>
        Task<bool> RestoreFromBackupAsync(Guid presentationId, string backupPath, CancellationToken cancellationToken = default);

        // --- Statistics & Reports ---

        /// <summary>
        /// Get total count of presentations
        /// </summary>
        Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Get presentation status distribution
        /// </summary>
        Task<Dictionary<PresentationStatus, int>> GetStatusStatisticsAsync(Guid? eventId = null, 
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Validate presentation data without saving
        /// </summary>
        Task<ValidationResult> ValidateAsync(PresentationDto presentationDto, bool isUpdate = false);
    }
}

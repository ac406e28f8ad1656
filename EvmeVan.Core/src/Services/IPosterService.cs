using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Services;

/// <summary>
/// Service interface for Poster entity operations
/// </summary>
public interface IPosterService
{
    // --- Core CRUD Operations ---

    /// <summary>
    /// Get a poster by its unique identifier
    /// </summary>
    Task<PosterDto?> GetByIdAsync(Guid posterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a poster by its internal code
    /// </summary>
    Task<PosterDto?> GetByInternalCodeAsync(string internalCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get all posters
    /// </summary>
    Task<IEnumerable<PosterDto>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get ALL posters including soft-deleted ones (for Deleted tab)
    /// </summary>
    Task<IEnumerable<PosterDto>> GetAllIncludingDeletedAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get posters by event ID
    /// </summary>
    Task<IEnumerable<PosterDto>> GetByEventAsync(Guid eventId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get posters by session ID
    /// </summary>
    Task<IEnumerable<PosterDto>> GetBySessionAsync(Guid sessionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get posters by participant (person) ID
    /// </summary>
    Task<IEnumerable<PosterDto>> GetByParticipantAsync(Guid participantId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get posters by presentation status
    /// </summary>
    Task<IEnumerable<PosterDto>> GetByStatusAsync(PresentationStatus status, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get posters by file format
    /// </summary>
    Task<IEnumerable<PosterDto>> GetByFormatAsync(FileFormat format, CancellationToken cancellationToken = default);

    /// <summary>
    /// Search posters by a search term
    /// </summary>
    Task<IEnumerable<PosterDto>> SearchAsync(string searchTerm, CancellationToken cancellationToken = default);

    /// <summary>
    /// Create a new poster
    /// </summary>
    Task<PosterDto> CreateAsync(PosterDto posterDto, CancellationToken cancellationToken = default, string syncSource = null);

    /// <summary>
    /// Update an existing poster. <paramref name="syncApply"/> marks an update applied
    /// by the reconciliation worker.
    /// </summary>
    Task<PosterDto> UpdateAsync(PosterDto posterDto, CancellationToken cancellationToken = default, bool syncApply = false, string syncSource = null);

    /// <summary>
    /// Delete a poster
    /// </summary>
    Task<bool> DeleteAsync(Guid posterId, bool deleteFile = false, CancellationToken cancellationToken = default, string syncSource = null, Func<string, Task> onProgress = null);

    /// <summary>Restore a soft-deleted poster.</summary>
    Task<bool> UndeleteAsync(Guid posterId, CancellationToken cancellationToken = default, Func<string, Task> onProgress = null);

    /// <summary>
    /// Add a participant (author/speaker) to a poster
    /// </summary>
    Task<bool> AddParticipantAsync(Guid posterId, Guid participantId, ItemParticipantType participantType,
        int order = 0, CancellationToken cancellationToken = default);

    /// <summary>
    /// Remove a participant from a poster
    /// </summary>
    Task<bool> RemoveParticipantAsync(Guid posterId, Guid participantId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Get participants of a poster
    /// </summary>
    Task<IEnumerable<PersonDto>> GetParticipantsAsync(Guid posterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update poster status
    /// </summary>
    Task<PosterDto> UpdateStatusAsync(Guid posterId, PresentationStatus newStatus, CancellationToken cancellationToken = default);

    // --- File Operations ---

    /// <summary>
    /// Process uploaded poster file and update metadata
    /// </summary>
    Task<PosterDto> ProcessFileUploadAsync(Guid posterId, string filePath, string originalFileName,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate poster file
    /// </summary>
    Task<FileValidationResult> ValidateFileAsync(string filePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generate poster thumbnail/preview
    /// </summary>
    Task<string?> GenerateThumbnailAsync(Guid posterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Extract poster file metadata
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
    /// Create backup of poster file
    /// </summary>
    Task<string?> CreateBackupAsync(Guid posterId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Restore poster from backup
    /// </summary>
    Task<bool> RestoreFromBackupAsync(Guid posterId, string backupPath, CancellationToken cancellationToken = default);

    // --- Statistics & Reports ---

    /// <summary>
    /// Get total count of posters
    /// </summary>
    Task<int> GetCountAsync(Guid? eventId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get poster status distribution
    /// </summary>
    Task<Dictionary<PresentationStatus, int>> GetStatusStatisticsAsync(Guid? eventId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validate poster data without saving
    /// </summary>
    Task<ValidationResult> ValidateAsync(PosterDto posterDto, bool isUpdate = false);
}

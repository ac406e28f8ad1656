using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services
{
    /// <summary>
    /// Service for the preview agenda feed and the media upload handshake.
    /// </summary>
    public interface IPreviewService
    {
        /// <summary>
        /// Returns the speaker's agenda for the event.
        /// </summary>
        Task<IEnumerable<SpeakerScheduleItemDto>> GetEnrichedScheduleAsync(
            Guid personId,
            string eventCode,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Returns all ItemVersion rows for a presentation.
        /// </summary>
        Task<IEnumerable<ItemVersionDto>> GetItemVersionsAsync(
            Guid presentationId,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Marks a presentation as validated by the given operator.
        /// </summary>
        Task<bool> ValidatePresentationAsync(
            Guid presentationId,
            string operatorName,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Registers the uploaded media file as a new ItemVersion of the presentation.
        /// </summary>
        Task<ItemVersionDto> UploadFileAsync(
            Guid presentationId,
            string eventCode,
            string fileName,
            Stream fileStream,
            string contentType,
            string? uploadedBy,
            string storageRoot,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Ensures the canonical event and presentation paths exist under
        /// <c>storageRoot</c>.
        /// </summary>
        Task EnsureCanonicalPathsAsync(
            Guid presentationId,
            string eventCode,
            string storageRoot,
            CancellationToken cancellationToken = default);
    }
}

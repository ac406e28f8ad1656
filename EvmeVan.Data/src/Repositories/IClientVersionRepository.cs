using EvmeVan.Data.Entities;

namespace EvmeVan.Data.Repositories
{
    /// <summary>
    /// Contract for client app versions, looked up by platform, channel and version string.
    /// </summary>
    public interface IClientVersionRepository
    {
        // Get the latest active version of an application
        Task<ClientVersion?> GetLatestActiveVersionAsync(string platform, string channel, CancellationToken cancellationToken = default);

        // Get a specific version by ID
        Task<ClientVersion?> GetByIdAsync(string id, CancellationToken cancellationToken = default);

        // Get a specific version by platform and version
        Task<ClientVersion?> GetByPlatformAndVersionAsync(string platform, string version, CancellationToken cancellationToken = default);

        // Get all versions for a platform
        Task<List<ClientVersion>> GetAllAsync(string? platform = null, CancellationToken cancellationToken = default);

        // Get version history for a platform
        Task<List<ClientVersion>> GetVersionHistoryAsync(
            string platform,
            string? channel = null,
            int limit = 50,
            CancellationToken cancellationToken = default);

        // Get download statistics
        Task<List<ClientVersionDownloadStatistics>> GetDownloadStatisticsAsync(
            string? platform = null,
            string? channel = null,
            int limit = 50,
            CancellationToken cancellationToken = default);

        // Record a download event
        Task RecordDownloadAsync(
            string versionId,
            string? clientIpAddress = null,
            string? userAgent = null,
            CancellationToken cancellationToken = default);

        // Create a new version
        Task CreateAsync(ClientVersion entity, CancellationToken cancellationToken = default);

        // Update an existing version
        Task UpdateAsync(ClientVersion entity, CancellationToken cancellationToken = default);

        // Delete a version
        Task DeleteAsync(string id, CancellationToken cancellationToken = default);
    }
}

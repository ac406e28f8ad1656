/*
 * Contract for client version records: finding the latest per platform and channel, looking up by
 * id or by platform and version, listing, creating, updating, deleting and recording downloads.
 */
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Services;

public interface IClientUpdateService
{
    /// <summary>
    /// channel defaults to "release". The result is nullable, so a lookup can yield null.
    /// </summary>
    Task<ClientVersionDto?> GetLatestVersionAsync(string platform, string channel = "release", CancellationToken cancellationToken = default);
    Task<ClientVersionDto?> GetByIdAsync(Guid versionId, CancellationToken cancellationToken = default);
    Task<ClientVersionDto?> GetByPlatformAndVersionAsync(string platform, string version, CancellationToken cancellationToken = default);
    /// <summary>
    /// platform defaults to null.
    /// </summary>
    Task<List<ClientVersionDto>> GetAllVersionsAsync(string? platform = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// The client IP address and user agent are both optional and default to null.
    /// </summary>
    Task RecordDownloadAsync(Guid versionId, string? clientIpAddress = null, string? userAgent = null, CancellationToken cancellationToken = default);
    Task<ClientVersionDto> CreateAsync(ClientVersionDto dto, CancellationToken cancellationToken = default);
    Task<ClientVersionDto> UpdateAsync(ClientVersionDto dto, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid versionId, CancellationToken cancellationToken = default);
}

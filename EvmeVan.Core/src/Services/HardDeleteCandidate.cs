using Microsoft.Extensions.Logging;

namespace EvmeVan.Core.Services
{
    /// <summary>
    /// Represents a candidate for hard-deletion
    /// </summary>
    public record HardDeleteCandidate(
        string Id,
        string DisplayName,
        string EventCode,
        string ExternalId,
        bool IsDeleted
    );
}

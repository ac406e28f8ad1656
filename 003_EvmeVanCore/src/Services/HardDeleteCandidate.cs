using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using EvmeVan.Data.Data;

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

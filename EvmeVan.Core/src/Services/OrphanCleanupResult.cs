namespace EvmeVan.Core.Services;

/// <summary>
/// Counts of orphaned records found and removed during cleanup
/// </summary>
public record OrphanCleanupResult(int OrphanedLinksFound, int OrphanedLinksDeleted, int OrphanedTrackingFound, int OrphanedTrackingDeleted, int OrphanedMetadataFound, int OrphanedMetadataDeleted, int OrphanedPeopleFound = 0, int OrphanedPeopleSoftDeleted = 0);

using System.Text.Json;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Services;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Finds and hard-deletes cascade-orphaned rows: rows whose entity has been removed but
/// their children remain. Targets ItemParticipant links, Tracking and EntityMetadata.
///
/// Also SOFT-deletes participant Person rows that no longer have any live ItemParticipant
/// referencing them. This is the user-facing concept of "remove from event", a participant
/// whose event subscription is gone. Soft-delete means it can be restored.
/// </summary>
public class OrphanCleanupService : IOrphanCleanupService
{
    private const int InFlightGraceDays = 7;

    private const int ParticipantRole = (int)AppRole.Participant;

    private readonly IItemParticipantRepository _linkRepo;
    private readonly IItemRepository _itemRepo;
    private readonly IPersonRepository _personRepo;
    private readonly ITrackingRepository _trackingRepo;
    private readonly IEntityMetadataRepository _metadataRepo;
    private readonly ITrackingWriter? _trackingWriter;

    public OrphanCleanupService(
        IItemParticipantRepository linkRepo,
        IItemRepository itemRepo,
        IPersonRepository personRepo,
        ITrackingRepository trackingRepo,
        IEntityMetadataRepository metadataRepo,
        ITrackingWriter? trackingWriter = null)
    {
        _linkRepo = linkRepo;
        _itemRepo = itemRepo;
        _personRepo = personRepo;
        _trackingRepo = trackingRepo;
        _metadataRepo = metadataRepo;
        _trackingWriter = trackingWriter;
    }

    public async Task<OrphanCleanupResult> CleanupAsync(
        bool dryRun,
        Func<string, Task>? onProgress = null,
        CancellationToken ct = default)
    {
        async Task Log(string msg)
        {
            if (onProgress != null) await onProgress(msg);
        }

        // ── Load all items into memory — needed for EventCode lookups ────────────
        await Log("Loading all items...");
        // Deleted items are included, like deleted people below, so that links of a soft-deleted
        // item are not treated as dangling.
        var allItems = new List<Item>();
        foreach (var type in Enum.GetValues<EntityType>())
            allItems.AddRange(await _itemRepo.GetByEntityTypeAsync((int)type, true, ct));
        var itemIds = allItems.Select(i => i.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        await Log($"  {itemIds.Count} items loaded");

        // ── Load all people, including deleted ones ─────────────────────────────
        await Log("Loading all people...");
        // Deleted people are included so that links and tracking that point at a soft-deleted
        // person are not treated as dangling; only rows whose person is fully gone count.
        var allPeople = (await _personRepo.GetAllIncludingDeletedAsync(ct)).ToList();
        var personIds = allPeople.Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        await Log($"  {personIds.Count} people loaded");

        // Tracking and metadata may point at either an item or a person, so both id sets are
        // merged; comparison ignores case to match the other sets.
        var allEntityIds = itemIds.Concat(personIds).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ── ItemParticipant: dangling either side ────────────────────────────────
        await Log("Scanning ItemParticipant links...");
        var allLinks = (await _linkRepo.GetAllIncludingDeletedSinceAsync(null, null, ct)).ToList();

        // A link is dangling when its item or its person no longer exists. Only dangling
        // links older than InFlightGraceDays count as orphaned; newer ones are kept because
        // their referent may still be syncing.
        var allDangling = allLinks
            .Where(l => !itemIds.Contains(l.ItemId) || !personIds.Contains(l.ParticipantId))
            .ToList();
        // Unix seconds, compared against CreatedAtUnixUTC on both links and people. With
        // InFlightGraceDays = 7, a row created 6 days ago is kept and one created 8 days ago
        // qualifies.
        var graceCutoff = DateTimeOffset.UtcNow.AddDays(-InFlightGraceDays).ToUnixTimeSeconds();
        var orphanLinks = allDangling
            .Where(l => l.CreatedAtUnixUTC < graceCutoff)
            .ToList();
        var recentDangling = allDangling.Count - orphanLinks.Count;
        await Log($"  {allLinks.Count} links — {allDangling.Count} dangling, {orphanLinks.Count} orphaned");
        if (recentDangling > 0)
            await Log($"  {recentDangling} dangling link(s) newer than {InFlightGraceDays}d kept — referent may still be syncing");

        // ── Tracking: entity no longer exists (all backend record types) ─────────
        await Log("Scanning Tracking rows...");
        // Load per-event tracking for each event item
        var allEventItems = allItems
            .Where(i => i.EntityType == (int)EntityType.Event)
            .ToList();

        var allTracking = new List<Tracking>();
        foreach (var eventItem in allEventItems)
        {
            // Tracking and metadata are only reached through event items (EntityType 1), so rows
            // under an event code with no item are never scanned.
            var trackings = await _trackingRepo.GetByEventCodeAsync(eventItem.EventCode);
            allTracking.AddRange(trackings);
        }

        var orphanTracking = allTracking
            .Where(t => !allEntityIds.Contains(t.ParentEntityId))
            .ToList();
        await Log($"  {allTracking.Count} tracking rows — {orphanTracking.Count} orphaned");

        // ── EntityMetadata: entity no longer exists ──────────────────────────────
        await Log("Scanning EntityMetadata rows...");
        var allMetadata = new List<EntityMetadata>();
        foreach (var eventItem in allEventItems)
        {
            var metadata = await _metadataRepo.GetByEventCodeAsync(eventItem.EventCode);
            allMetadata.AddRange(metadata);
        }

        var orphanMetadata = allMetadata
            .Where(m => !allEntityIds.Contains(m.ParentEntityId))
            .ToList();
        await Log($"  {allMetadata.Count} metadata rows — {orphanMetadata.Count} orphaned");

        // ── Orphan people: soft-delete (user-facing deactivate).
        // A participant is "orphaned" when no live (non-Deleted) ItemParticipant row points
        // at them and they are older than the grace window. Soft-delete (Person.Deleted=1)
        // rather than hard-delete so the action is recoverable via the restore flow.
        await Log($"Scanning for orphaned people (participants with no live event links)...");
        // A link marked deleted still counts as dangling above, but does not keep its participant
        // live here; only non-deleted links with a non-empty ParticipantId protect a person from
        // soft-delete.
        var liveLinkParticipants = allLinks
            .Where(l => l.Deleted.GetValueOrDefault() != 1 && !string.IsNullOrEmpty(l.ParticipantId))
            .Select(l => l.ParticipantId!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only active persons with Role == ParticipantRole older than the grace window are
        // candidates; other roles are never deactivated here.
        var orphanPeople = allPeople
            .Where(p => p.Deleted.GetValueOrDefault() != 1)
            .Where(p => p.Role == ParticipantRole)
            .Where(p => !liveLinkParticipants.Contains(p.Id))
            .Where(p => p.CreatedAtUnixUTC < graceCutoff)
            .ToList();
        await Log($"  {orphanPeople.Count} orphaned participant(s) — will be SOFT-deleted (recoverable)");

        await Log($"Total orphans: {orphanLinks.Count} links, {orphanTracking.Count} tracking, {orphanMetadata.Count} metadata, {orphanPeople.Count} people");

        int linksDeleted = 0;
        int trackingDeleted = 0;
        int metadataDeleted = 0;
        int peopleSoftDeleted = 0;

        // Everything above only reads; in a dry run the *Deleted counters stay at zero while the
        // orphan counts are still reported.
        if (!dryRun)
        {
            // 1. Delete orphaned participant links (hard — they carry no user data)
            foreach (var link in orphanLinks)
            {
                // Cancellation is checked only between rows, so rows already deleted stay deleted
                // and the returned counts are never reached; earlier steps are not rolled back.
                ct.ThrowIfCancellationRequested();
                await _linkRepo.HardDeleteAsync(link.Id);
                linksDeleted++;
                if (linksDeleted % 10 == 0)
                    await Log($"  Links: {linksDeleted}/{orphanLinks.Count}...");
            }
            if (orphanLinks.Count > 0) await Log($"  Links deleted: {linksDeleted} ✓");

            // 2. Delete orphaned tracking rows
            foreach (var row in orphanTracking)
            {
                ct.ThrowIfCancellationRequested();
                // Deletes by parent id, so every tracking row of that entity goes in one call;
                // later rows sharing the same parent repeat the call and are still counted, so
                // trackingDeleted counts scanned rows, not distinct deletes.
                await _trackingRepo.DeleteByParentEntityIdAsync(row.ParentEntityId);
                trackingDeleted++;
            }
            if (orphanTracking.Count > 0) await Log($"  Tracking deleted: {trackingDeleted} ✓");

            // 3. Delete orphaned metadata rows
            foreach (var row in orphanMetadata)
            {
                ct.ThrowIfCancellationRequested();
                // Same per-parent delete as tracking: metadataDeleted counts rows from the scan,
                // one per loop pass.
                await _metadataRepo.HardDeleteByParentEntityIdAsync(row.ParentEntityId);
                metadataDeleted++;
            }
            if (orphanMetadata.Count > 0) await Log($"  Metadata deleted: {metadataDeleted} ✓");

            // 4. Soft-delete orphaned people and record the change.
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            foreach (var person in orphanPeople)
            {
                ct.ThrowIfCancellationRequested();
                // Person.Deleted = 1 is the soft-delete flag the filters above skip, so a second
                // run does not pick the same person again.
                person.Deleted = 1;
                person.ModifiedAtUnixUTC = now;
                person.ModifiedBy = "cascade:orphan-cleanup";
                await _personRepo.UpdateAsync(person, ct);
                if (_trackingWriter != null)
                {
                    // The serialized person is taken after the fields above are set, so the
                    // recorded change carries Deleted = 1 and the new modified stamp. Skipped when
                    // no writer is supplied.
                    await _trackingWriter.RecordChangeAsync(
                        entityType: "Person",
                        entityId: person.Id,
                        eventCode: null,
                        operation: "SoftDeleted",
                        snapshotJson: JsonSerializer.Serialize(person),
                        ct: ct);
                }
                peopleSoftDeleted++;
                if (peopleSoftDeleted % 25 == 0)
                    await Log($"  People: {peopleSoftDeleted}/{orphanPeople.Count}...");
            }
            if (orphanPeople.Count > 0) await Log($"  People soft-deleted: {peopleSoftDeleted} ✓");

            await Log("Orphan cleanup complete ✓");
        }
        else
        {
            await Log("Dry run — no rows deleted");
        }

        // Each pair is found count then processed count; they differ only when the run is a dry
        // run.
        return new OrphanCleanupResult(
            orphanLinks.Count, linksDeleted,
            orphanTracking.Count, trackingDeleted,
            orphanMetadata.Count, metadataDeleted,
            orphanPeople.Count, peopleSoftDeleted);
    }
}

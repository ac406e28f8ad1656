/*
 * Lists rows that can be permanently removed, then permanently deletes a chosen batch along with
 * the rows that depend on them. BrowseAsync loads people or items of one entity type and filters
 * them in memory by deleted state, name or title, and event code. HardDeleteBatchAsync runs in a
 * fixed order: it authorizes through the purge safety service, writes a backup export, and then
 * walks the ids, sending each to a cascade helper for its entity type. The helpers share one
 * HardDeleteCounts instance for the end summary. An audit row is written after a successful run,
 * or before rethrowing a failure if at least one id had finished.
 */
using EvmeVan.Core.Enums;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

public class HardDeleteService : IHardDeleteService
{
    private readonly IItemRepository _itemRepo;
    private readonly IPersonRepository _personRepo;
    private readonly IItemParticipantRepository _linkRepo;
    private readonly ITrackingRepository _trackingRepo;
    private readonly IEntityMetadataRepository _metadataRepo;
    private readonly IPurgeSafetyService _purgeSafety;

    public HardDeleteService(
        IItemRepository itemRepo,
        IPersonRepository personRepo,
        IItemParticipantRepository linkRepo,
        ITrackingRepository trackingRepo,
        IEntityMetadataRepository metadataRepo,
        IPurgeSafetyService purgeSafety)
    {
        _itemRepo = itemRepo;
        _personRepo = personRepo;
        _linkRepo = linkRepo;
        _trackingRepo = trackingRepo;
        _metadataRepo = metadataRepo;
        _purgeSafety = purgeSafety;
    }

    /// <summary>
    /// Deleted == 1 marks a deleted row, and null or 0 marks an active one. includeActive keeps
    /// active rows and includeDeleted keeps deleted ones, so passing false for both always returns
    /// an empty list. For example, includeActive=false with includeDeleted=true returns only rows
    /// where Deleted == 1.
    /// </summary>
    public async Task<IReadOnlyList<HardDeleteCandidate>> BrowseAsync(
        EntityType entityType,
        string? titleFilter,
        string? eventCodeFilter,
        bool includeActive,
        bool includeDeleted,
        CancellationToken ct = default)
    {
        if (entityType == EntityType.Person)
        {
            // The deleted-state filters below still run after this fetch, so the choice of
            // repository call only decides which rows are loaded. eventCodeFilter is ignored for
            // people.
            var all = includeDeleted
                ? await _personRepo.GetAllIncludingDeletedAsync(ct)
                : await _personRepo.GetAllAsync(ct);

            // The title filter matches either "First Last" or the email, ignoring case. The
            // display name is trimmed so that a missing first or last name leaves no stray space.
            // People have no event code, so that slot is null.
            return all
                .Where(p => includeActive || p.Deleted == 1)
                .Where(p => includeDeleted || p.Deleted == null || p.Deleted == 0)
                .Where(p => string.IsNullOrWhiteSpace(titleFilter)
                            || ($"{p.FirstName} {p.LastName}").Contains(titleFilter, StringComparison.OrdinalIgnoreCase)
                            || (p.Email ?? "").Contains(titleFilter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(p => p.LastName)
                .ThenBy(p => p.FirstName)
                .Select(p => new HardDeleteCandidate(
                    p.Id, $"{p.FirstName} {p.LastName}".Trim(), null, p.ExternalId, p.Deleted == 1))
                .ToList();
        }

        // Always fetch including deleted rows, then apply the caller's own
        // active/deleted filters in-memory.
        var items = await _itemRepo.GetByEntityTypeAsync((int)entityType, true, ct);
        // The event code must match exactly (ignoring case), while the title only needs to contain
        // the filter. An item with a null title is shown by its Id.
        return items
            .Where(i => includeActive || i.Deleted == 1)
            .Where(i => includeDeleted || i.Deleted == null || i.Deleted == 0)
            .Where(i => string.IsNullOrWhiteSpace(eventCodeFilter)
                        || string.Equals(i.EventCode, eventCodeFilter, StringComparison.OrdinalIgnoreCase))
            .Where(i => string.IsNullOrWhiteSpace(titleFilter)
                        || (i.Title ?? "").Contains(titleFilter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.EventCode)
            .ThenBy(i => i.Title)
            .Select(i => new HardDeleteCandidate(
                i.Id, i.Title ?? i.Id, i.EventCode, i.ExternalId, i.Deleted == 1))
            .ToList();
    }

    /// <summary>
    /// Returns the number of ids that were processed, not the number of rows removed. ids is
    /// enumerated once into idList, so the same list is used for authorization, export, the delete
    /// loop and the audit.
    /// </summary>
    public async Task<int> HardDeleteBatchAsync(
        EntityType entityType,
        IEnumerable<string> ids,
        PurgeConfirmation confirmation,
        Func<string, Task>? onProgress = null,
        CancellationToken ct = default)
    {
        var counts = new HardDeleteCounts();
        var idList = ids.ToList();
        var count = 0;

        // Authorize BEFORE touching anything; the returned blast radius is what the audit row records.
        var blastRadius = await _purgeSafety.AuthorizeAsync(entityType, idList, confirmation, ct);

        // Backup comes next, also BEFORE the first mutation — if the export fails, the throw
        // propagates with the whole run unstarted (no partial delete to explain away).
        if (onProgress != null)
            await onProgress($"Purging {blastRadius.TotalRows} row(s) — writing backup first...");
        // A throw from the export leaves every row untouched. The returned path is later written
        // into the audit row.
        var backupPath = await _purgeSafety.ExportAsync(entityType, idList, ct);
        if (onProgress != null)
            await onProgress($"  Backup written: {backupPath}");

        try
        {
            foreach (var id in idList)
            {
                // Cancellation is checked before each id. If it throws here, the catch below still
                // audits any ids that were already completed.
                ct.ThrowIfCancellationRequested();

                switch (entityType)
                {
                    case EntityType.Event:
                        await CascadeDeleteEventAsync(id, onProgress, counts, ct);
                        break;
                    case EntityType.Room:
                        await CascadeDeleteRoomAsync(id, onProgress, counts, ct);
                        break;
                    case EntityType.Session:
                        await CascadeDeleteSessionAsync(id, onProgress, counts, ct);
                        break;
                    case EntityType.Presentation:
                    case EntityType.Poster:
                        // The item is read only to label the progress messages. If it is not
                        // found, its id is used as the label.
                        var item = await _itemRepo.GetByIdAsync(id, ct, true);
                        var itemTitle = item?.Title ?? id;
                        var typeLabel = entityType == EntityType.Poster ? "Poster" : "Presentation";
                        if (onProgress != null)
                            await onProgress($"{typeLabel} '{itemTitle}': deleting links, tracking, metadata...");
                        await CascadeDeleteItemAsync(id, counts, ct);
                        // Posters are added to the Presentations total as well, which is why the
                        // summary says "presentation/poster(s)".
                        counts.Presentations++;
                        if (onProgress != null)
                            await onProgress($"  ✓ {typeLabel} '{itemTitle}' hard deleted");
                        break;
                    case EntityType.Person:
                        await CascadeDeletePersonAsync(id, onProgress, counts, ct);
                        break;
                }

                // This increments only after the id's cascade has returned without throwing, so
                // count equals the number of ids that were fully processed.
                count++;
            }
        }
        catch
        {
            // Ids already processed stay deleted, so the run is still audited before rethrowing.
            if (count > 0)
                await _purgeSafety.RecordAuditAsync(entityType, idList, blastRadius, confirmation, backupPath, CancellationToken.None);
            // The audit in the catch uses CancellationToken.None so that a cancelled run is still
            // recorded. A bare throw keeps the original exception and its stack trace.
            throw;
        }

        // End-of-batch summary — covers every cascaded row, not just the directly selected ids.
        if (onProgress != null)
        {
            await onProgress("──────────────────────────────────────────────");
            // Only nonzero totals are listed. For example, deleting one session with two
            // presentations that have five links in total reports "1 session(s), 2
            // presentation/poster(s), 5 link(s)".
            var parts = new List<string>();
            if (counts.Events > 0) parts.Add($"{counts.Events} event(s)");
            if (counts.Rooms > 0) parts.Add($"{counts.Rooms} room(s)");
            if (counts.Sessions > 0) parts.Add($"{counts.Sessions} session(s)");
            if (counts.Presentations > 0) parts.Add($"{counts.Presentations} presentation/poster(s)");
            if (counts.People > 0) parts.Add($"{counts.People} person(s)");
            if (counts.Links > 0) parts.Add($"{counts.Links} link(s)");
            await onProgress("Done. Hard deleted: " + string.Join(", ", parts));
        }

        // Audit AFTER the work actually ran (count > 0) — recorded with the same blast radius
        // that was authorized before any delete, plus the backup path the export produced.
        if (count > 0)
            await _purgeSafety.RecordAuditAsync(entityType, idList, blastRadius, confirmation, backupPath, ct);

        return count;
    }

    #region Cascade helpers

    /// <summary>
    /// Deletes an item and all related records (links, tracking, metadata) using hard delete.
    /// </summary>
    private async Task CascadeDeleteItemAsync(string itemId, HardDeleteCounts counts, CancellationToken ct)
    {
        // Delete links
        counts.Links += await _linkRepo.HardDeleteByItemIdAsync(itemId);

        // Delete tracking and metadata (hard)
        await _trackingRepo.DeleteByParentEntityIdAsync(itemId);
        // Links, tracking and metadata are removed before the item row itself, so the dependent
        // rows are gone before their parent.
        await _metadataRepo.HardDeleteByParentEntityIdAsync(itemId);

        // Delete the item itself
        await _itemRepo.HardDeleteAsync(itemId);
    }

    /// <summary>
    /// Each presentation in the session goes through the full item cascade, and then the session
    /// itself goes through the same path, which also removes its own links, tracking and metadata.
    /// A session with 3 presentations therefore makes 4 CascadeDeleteItemAsync calls, adds 3 to
    /// Presentations and adds 1 to Sessions.
    /// </summary>
    private async Task CascadeDeleteSessionAsync(string sessionId, Func<string, Task>? onProgress, HardDeleteCounts counts, CancellationToken ct)
    {
        var session = await _itemRepo.GetByIdAsync(sessionId, ct, true);
        var title = session?.Title ?? sessionId;
        // The presentation list is read once, before anything is deleted, so later deletes cannot
        // change which children are visited.
        var presentations = (await _itemRepo.GetBySessionIdAsync(sessionId, true)).ToList();
        if (onProgress != null)
            await onProgress($"Session '{title}': {presentations.Count} presentation(s)");
        foreach (var p in presentations)
            await CascadeDeleteItemAsync(p.Id, counts, ct);
        counts.Presentations += presentations.Count;
        counts.Sessions++;

        // Delete the session itself
        await CascadeDeleteItemAsync(sessionId, counts, ct);
        if (onProgress != null)
            await onProgress($"  ✓ Session '{title}' hard deleted");
    }

    /// <summary>
    /// The room cascade delegates each session to CascadeDeleteSessionAsync, which also handles the
    /// session's presentations, and then deletes the room as an item.
    /// </summary>
    private async Task CascadeDeleteRoomAsync(string roomId, Func<string, Task>? onProgress, HardDeleteCounts counts, CancellationToken ct)
    {
        var room = await _itemRepo.GetByIdAsync(roomId, ct, true);
        var title = room?.Title ?? roomId;
        var sessions = (await _itemRepo.GetByRoomIdAsync(roomId, true)).ToList();

        // Find presentations via sessions
        var presCount = 0;
        // presCount is used only for the progress message. Each session's presentations are
        // queried again inside the session cascade.
        foreach (var s in sessions)
            presCount += (await _itemRepo.GetBySessionIdAsync(s.Id, true)).Count();
        if (onProgress != null)
            await onProgress($"Room '{title}': {sessions.Count} session(s) [with {presCount} presentation(s)]");

        // Cascade each session
        foreach (var s in sessions)
            await CascadeDeleteSessionAsync(s.Id, onProgress, counts, ct);
        counts.Rooms++;

        // Delete the room itself
        await CascadeDeleteItemAsync(roomId, counts, ct);
        if (onProgress != null)
            await onProgress($"  ✓ Room '{title}' hard deleted");
    }

    /// <summary>
    /// If the event is not found, this returns without deleting anything, but the batch loop still
    /// counts the id. Every item that shares the event code is deleted directly here rather than
    /// through the room or session helpers, so an event delete adds only to the Events and Links
    /// totals.
    /// </summary>
    private async Task CascadeDeleteEventAsync(string eventId, Func<string, Task>? onProgress, HardDeleteCounts counts, CancellationToken ct)
    {
        var ev = await _itemRepo.GetByIdAsync(eventId, ct, true);
        if (ev == null)
            return;

        // Get all items with this event code
        var allItems = (await _itemRepo.GetByEventCodeAsync(ev.EventCode, ct, true)).ToList();

        var roomCount = allItems.Count(i => i.EntityType == (int)EntityType.Room);
        var sessionCount = allItems.Count(i => i.EntityType == (int)EntityType.Session);
        var presCount = allItems.Count(i => i.EntityType == (int)EntityType.Presentation
                                         || i.EntityType == (int)EntityType.Poster);
        // linkCount feeds only the message. The summary uses the number returned by the actual
        // delete below.
        var linkCount = (await _linkRepo.GetByEventCodeAsync(ev.EventCode)).Count();

        if (onProgress != null)
            await onProgress($"Event '{ev.Title}' ({ev.EventCode}): {roomCount} room(s), {sessionCount} session(s), {presCount} presentation/poster(s), {linkCount} link(s)");

        // Delete all links by event code
        var linksDeleted = await _linkRepo.HardDeleteByEventCodeAsync(ev.EventCode);

        // Delete all items
        foreach (var item in allItems)
        {
            // For each item, tracking and metadata are removed first and then the item row, which
            // is the same order used by CascadeDeleteItemAsync.
            await _trackingRepo.DeleteByParentEntityIdAsync(item.Id);
            await _metadataRepo.HardDeleteByParentEntityIdAsync(item.Id);
            await _itemRepo.HardDeleteAsync(item.Id);
        }

        // Only the event is counted, together with the links removed by event code, even though
        // rooms, sessions and presentations may also have been deleted above.
        counts.Events++;
        counts.Links += linksDeleted;

        // Delete the event itself
        await _trackingRepo.DeleteByParentEntityIdAsync(eventId);
        await _metadataRepo.HardDeleteByParentEntityIdAsync(eventId);
        await _itemRepo.HardDeleteAsync(eventId);
        if (onProgress != null)
            await onProgress($"  ✓ Event '{ev.Title}' hard deleted");
    }

    private async Task CascadeDeletePersonAsync(string personId, Func<string, Task>? onProgress, HardDeleteCounts counts, CancellationToken ct)
    {
        var person = await _personRepo.GetByIdAsync(personId, ct, true);
        // If the person is missing or both name parts are empty, the name falls back to the person
        // id.
        var fullName = $"{person?.FirstName ?? ""} {person?.LastName ?? ""}".Trim();
        if (string.IsNullOrEmpty(fullName))
            fullName = personId;

        // This count is only for the progress message. counts.Links is advanced by the number the
        // delete call returns.
        var linkCount = await _linkRepo.GetItemCountForParticipantAsync(personId);
        if (onProgress != null)
            await onProgress($"Person '{fullName}': {linkCount} participant link(s)");

        // Delete person participant links
        counts.Links += await _linkRepo.HardDeleteByParticipantIdAsync(personId);

        // Delete person tracking/metadata
        await _trackingRepo.DeleteByParentEntityIdAsync(personId);
        await _metadataRepo.HardDeleteByParentEntityIdAsync(personId);

        // Delete the person
        await _personRepo.HardDeleteAsync(personId);
        // People are counted after the person row is gone, so a failure partway through leaves
        // this total unchanged.
        counts.People++;
        if (onProgress != null)
            await onProgress($"  ✓ Person '{fullName}' hard deleted");
    }

    /// <summary>Accumulates the cascade totals reported in the end-of-batch summary,
    /// so it reflects the real scale of the delete, not just the rows the operator clicked.</summary>
    private sealed class HardDeleteCounts
    {
        /// <summary>
        /// These are plain mutable fields. A single instance is created for each batch and passed
        /// by reference to every helper, which adds to it as it goes.
        /// </summary>
        public int Events;
        public int Rooms;
        public int Sessions;
        public int Presentations;
        public int People;
        public int Links;
    }

    #endregion
}

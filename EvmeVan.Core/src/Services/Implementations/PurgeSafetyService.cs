/*
 * Decides whether soft-deleted items or people may be permanently purged, and writes a backup and
 * an audit record around that purge. PreviewAsync loads each selected row, including deleted ones,
 * and counts everything a purge would reach, walking a whole event's children, links and metadata
 * when an event is selected. AuthorizeAsync reruns that preview and throws PurgeRefusedException
 * at the first rule the selection or the confirmation breaks. ExportAsync gathers the same rows
 * into one JSON file and returns its path. RecordAuditAsync then stores the blast radius, the
 * confirmation and that path together.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using EvmeVan.Core.Configuration;
using EvmeVan.Core.Enums;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Resolves a purge selection's blast radius by walking the item/person
/// model rather than by reading the selection alone. See
/// <see cref="IPurgeSafetyService" /> for why selection alone cannot be
/// trusted as the scope of an irreversible operation.
/// </summary>
public class PurgeSafetyService : IPurgeSafetyService
{
    /// <summary>
    /// A row becomes eligible only after its last modification is at least this many days old.
    /// </summary>
    public const int MinimumSoftDeletedDays = 7;
    /// <summary>
    /// Above this many total rows, AuthorizeAsync refuses unless the caller sets AcceptLargePurge;
    /// exactly 500 rows still passes.
    /// </summary>
    public const int LargePurgeThreshold = 500;

    /// <summary>
    /// The type-to-confirm phrase for a selection with no single event code
    /// to escalate to.
    /// </summary>
    public const string GenericConfirmationText = "PURGE";

    /// <summary>
    /// Every lookup below asks for deleted rows as well, because purge candidates are soft-deleted
    /// by definition.
    /// </summary>
    private readonly IItemRepository _itemRepo;
    private readonly IPersonRepository _personRepo;
    private readonly IItemParticipantRepository _linkRepo;
    private readonly IEntityMetadataRepository _metadataRepo;
    private readonly IPurgeAuditRepository _auditRepo;
    private readonly AppSettings _appSettings;
    private readonly FileStorageSettings _fileSettings;
    private readonly ILogger<PurgeSafetyService> _logger;

    public PurgeSafetyService(
        IItemRepository itemRepo,
        IPersonRepository personRepo,
        IItemParticipantRepository linkRepo,
        IEntityMetadataRepository metadataRepo,
        IPurgeAuditRepository auditRepo,
        AppSettings appSettings,
        FileStorageSettings fileSettings,
        ILogger<PurgeSafetyService> logger)
    {
        _itemRepo = itemRepo;
        _personRepo = personRepo;
        _linkRepo = linkRepo;
        _metadataRepo = metadataRepo;
        _auditRepo = auditRepo;
        _appSettings = appSettings;
        _fileSettings = fileSettings;
        _logger = logger;
    }

    public async Task<PurgeBlastRadius> PreviewAsync(
        EntityType entityType, IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        // Compared ignoring case, so "abc" and "ABC" collapse into one code, which keeps the
        // event-code confirmation available for them.
        var eventCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var notSoftDeleted = new List<string>();
        var tooRecent = new List<string>();

        int events = 0, rooms = 0, sessions = 0, presentations = 0, posters = 0, people = 0, links = 0, metadata = 0;
        // Seconds since the epoch, seven days ago; rows modified after this are too recent.
        var cutoff = DateTimeOffset.UtcNow.AddDays(-MinimumSoftDeletedDays).ToUnixTimeSeconds();

        if (entityType == EntityType.Person)
        {
            foreach (var id in ids)
            {
                var person = await _personRepo.GetByIdAsync(id, ct, includeDeleted: true);
                // An id with no row is skipped, so it adds to no count and to neither refusal
                // list.
                if (person is null) continue;
                people++;
                CheckEligibility(id, person.Deleted, person.ModifiedAtUnixUTC, cutoff, notSoftDeleted, tooRecent);

                // A person purge destroys every link that references this
                // person and vice versa — including links whose item or event
                // was never soft-deleted. Counting only visible links would
                // under-report the destruction relative to what is executed.
                links += (await _linkRepo.GetByParticipantIdIncludingDeletedAsync(id, ct)).Count();
                // Metadata is looked up by the person's id as parent.
                metadata += (await _metadataRepo.GetByParentEntityIdAsync(id)).Count();
            }
        }
        else
        {
            foreach (var id in ids)
            {
                var item = await _itemRepo.GetByIdAsync(id, ct, includeDeleted: true);
                if (item is null) continue;

                // Codes come from events and non-events alike, so several rooms of one event still
                // give a single code.
                if (!string.IsNullOrWhiteSpace(item.EventCode)) eventCodes.Add(item.EventCode!);
                CheckEligibility(id, item.Deleted, item.ModifiedAtUnixUTC, cutoff, notSoftDeleted, tooRecent);

                if (item.EntityType == (int)EntityType.Event)
                {
                    events++;
                    // An event purge destroys the whole event subtree and
                    // every participant link to it — including ones that were
                    // never soft-deleted.
                    var children = (await _itemRepo.GetByEventCodeAsync(item.EventCode!, ct, includeDeleted: true))
                        .Where(i => i.Id != item.Id).ToList();
                    // Only these four child types are counted; a child of any other type adds to
                    // no counter.
                    rooms += children.Count(c => c.EntityType == (int)EntityType.Room);
                    sessions += children.Count(c => c.EntityType == (int)EntityType.Session);
                    presentations += children.Count(c => c.EntityType == (int)EntityType.Presentation);
                    posters += children.Count(c => c.EntityType == (int)EntityType.Poster);

                    var eventLinks = (await _linkRepo.GetAllIncludingDeletedSinceAsync(null, new[] { item.EventCode! }, ct)).ToList();
                    links += eventLinks.Count;
                    // Participants are made distinct within this one event only, so a person
                    // linked to two selected events is counted twice.
                    people += eventLinks.Select(l => l.ParticipantId).Distinct(StringComparer.Ordinal).Count();
                    metadata += (await _metadataRepo.GetByEventCodeAsync(item.EventCode!)).Count();
                }
                else
                {
                    // A non-event item of any other type leaves all four counters unchanged but
                    // still adds its links and metadata.
                    switch ((EntityType)item.EntityType)
                    {
                        case EntityType.Room: rooms++; break;
                        case EntityType.Session: sessions++; break;
                        case EntityType.Presentation: presentations++; break;
                        case EntityType.Poster: posters++; break;
                    }
                    links += (await _linkRepo.GetByItemIdIncludingDeletedAsync(id, ct)).Count();
                    metadata += (await _metadataRepo.GetByParentEntityIdAsync(id)).Count();
                }
            }
        }

        return new PurgeBlastRadius(
            entityType, events, rooms, sessions, presentations, posters, people, links, metadata,
            eventCodes.ToList(), notSoftDeleted, tooRecent);
    }

    /// <summary>
    /// Sorts each found row into at most one of the two refusal lists; rows passing both checks are
    /// added to neither.
    /// </summary>
    private static void CheckEligibility(
        string id, int? deleted, long modifiedAt, long cutoff,
        List<string> notSoftDeleted, List<string> tooRecent)
    {
        // A null or 0 flag counts as not deleted; only exactly 1 passes.
        if (deleted != 1)
        {
            notSoftDeleted.Add(id);
            return;
        }
        // The last modification time stands in for when the row was
        // soft-deleted.
        if (modifiedAt > cutoff)
            tooRecent.Add(id);
    }

    public async Task<PurgeBlastRadius> AuthorizeAsync(
        EntityType entityType, IReadOnlyList<string> ids, PurgeConfirmation confirmation, CancellationToken ct = default)
    {
        // An empty list is refused here rather than producing an empty preview that might look
        // harmless.
        if (ids.Count == 0)
            throw new PurgeRefusedException("Nothing selected to purge.");

        // The scope is recomputed from the data here, not taken from any earlier preview, so rows
        // changed since then are judged as they are now.
        var preview = await PreviewAsync(entityType, ids, ct);

        // Checks run in a fixed order and the first failure throws, so a mixed selection reports
        // its not-deleted rows before its recent ones.
        if (preview.NotSoftDeleted.Count > 0)
            throw new PurgeRefusedException(
                $"{preview.NotSoftDeleted.Count} of {ids.Count} selected row(s) are not deleted. " +
                "Delete them first — a purge can only destroy what has already been soft-deleted, " +
                "so that a mistake is a reversible delete rather than an unrecoverable one.");

        if (preview.TooRecentlyDeleted.Count > 0)
            throw new PurgeRefusedException(
                $"{preview.TooRecentlyDeleted.Count} of {ids.Count} selected row(s) were deleted less than " +
                $"{MinimumSoftDeletedDays} days ago. Purge is only permitted once a deletion has stood for " +
                $"{MinimumSoftDeletedDays} days.");

        // One shared code gives that code as the phrase; zero codes (every person purge) or two or
        // more codes fall back to "PURGE". Example: items from events A1 and B2 require "PURGE".
        var expected = preview.EventCodes.Count == 1 ? preview.EventCodes[0] : GenericConfirmationText;
        // Surrounding spaces are trimmed and case is ignored, so " a1 " matches "A1"; a null text
        // never matches.
        if (!string.Equals(confirmation.ConfirmationText?.Trim(), expected, StringComparison.OrdinalIgnoreCase))
            throw new PurgeRefusedException(
                $"Confirmation does not match. Type '{expected}' exactly to confirm this purge.");

        // Reached only after the confirmation text matched.
        if (preview.TotalRows > LargePurgeThreshold && !confirmation.AcceptLargePurge)
            throw new PurgeRefusedException(
                $"This would permanently destroy {preview.TotalRows} rows " +
                $"({preview.Events} event(s), {preview.Rooms} room(s), {preview.Sessions} session(s), " +
                $"{preview.Presentations + preview.Posters} presentation/poster(s), {preview.People} person/people, " +
                $"{preview.Links} link(s)). That is above the {LargePurgeThreshold}-row safety limit — " +
                "review the blast radius and accept it explicitly to proceed.");

        // Blank or whitespace-only names are refused, since the audit stores this value.
        if (string.IsNullOrWhiteSpace(confirmation.RequestedBy))
            throw new PurgeRefusedException("A purge must record who requested it.");

        return preview;
    }

    /// <summary>
    /// Mirrors PreviewAsync's traversal but keeps the rows themselves, writing them to disk before
    /// anything is destroyed.
    /// </summary>
    public async Task<string> ExportAsync(
        EntityType entityType, IReadOnlyList<string> ids, CancellationToken ct = default)
    {
        // The dictionary's values are serialized by their runtime types, so each list below
        // appears as a JSON array of full rows.
        var backup = new Dictionary<string, object>
        {
            ["exportedAtUnixUTC"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            ["serverCode"] = _appSettings.ServerCode ?? _appSettings.ComputerName ?? "unknown",
            ["entityType"] = entityType.ToString(),
            ["requestedIds"] = ids
        };

        var items = new List<EvmeVan.Data.Entities.Item>();
        var people = new List<EvmeVan.Data.Entities.Person>();
        var links = new List<EvmeVan.Data.Entities.ItemParticipant>();
        var metadata = new List<EvmeVan.Data.Entities.EntityMetadata>();

        if (entityType == EntityType.Person)
        {
            foreach (var id in ids)
            {
                var person = await _personRepo.GetByIdAsync(id, ct, includeDeleted: true);
                if (person is not null)
                    people.Add(person);

                // Links and metadata are gathered by id even when no person row was found.
                links.AddRange(await _linkRepo.GetByParticipantIdIncludingDeletedAsync(id, ct));
                metadata.AddRange(await _metadataRepo.GetByParentEntityIdAsync(id));
            }
        }
        else
        {
            foreach (var id in ids)
            {
                var item = await _itemRepo.GetByIdAsync(id, ct, includeDeleted: true);
                if (item is null) continue;

                items.Add(item);

                if (item.EntityType == (int)EntityType.Event)
                {
                    // Includes deleted children, matching the counts PreviewAsync reported for the
                    // same event.
                    var children = await _itemRepo.GetByEventCodeAsync(item.EventCode!, ct, includeDeleted: true);
                    items.AddRange(children.Where(i => i.Id != item.Id));

                    var eventLinks = (await _linkRepo.GetAllIncludingDeletedSinceAsync(null, new[] { item.EventCode! }, ct)).ToList();
                    links.AddRange(eventLinks);
                    metadata.AddRange(await _metadataRepo.GetByEventCodeAsync(item.EventCode!));

                    // Loads the person row of each distinct participant so the backup holds both
                    // ends of each link.
                    foreach (var pid in eventLinks.Select(l => l.ParticipantId).Distinct(StringComparer.Ordinal))
                    {
                        var person = await _personRepo.GetByIdAsync(pid, ct, includeDeleted: true);
                        if (person is not null)
                            people.Add(person);
                    }
                }
                else
                {
                    links.AddRange(await _linkRepo.GetByItemIdIncludingDeletedAsync(id, ct));
                    metadata.AddRange(await _metadataRepo.GetByParentEntityIdAsync(id));
                }
            }
        }

        backup["items"] = items;
        // The same person, link or metadata row can arrive from several selected ids, so these are
        // reduced to one per Id; items are written as collected.
        backup["people"] = people.DistinctBy(p => p.Id).ToList();
        backup["itemParticipants"] = links.DistinctBy(l => l.Id).ToList();
        backup["entityMetadata"] = metadata.DistinctBy(m => m.Id).ToList();

        // Created under the configured storage base path; CreateDirectory does nothing when the
        // folder already exists.
        var dir = Path.Combine(_fileSettings.BasePath, "purge-backups");
        Directory.CreateDirectory(dir);
        // The file name has one-second resolution, includes the entity type and ends with a unique suffix.
        var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss");
        // Example: purge-Event-20240101-120000-<32 hex digits>.json; the Guid keeps two exports in
        // the same second and type apart.
        var path = Path.Combine(dir, $"purge-{entityType}-{stamp}-{Guid.NewGuid():N}.json");
        // Honours the cancellation token; a failed write throws before any path is returned.
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(backup, JsonOpts), ct);

        // The counts logged are of the lists as gathered, before the per-Id de-duplication applied
        // to the file.
        _logger.LogWarning("Purge: wrote pre-purge snapshot of {Items} item(s), {People} person/people, {Links} link(s) to {Path}",
            items.Count,
            people.Count,
            links.Count,
            path);
        // The returned path is the backupPath that RecordAuditAsync stores.
        return path;
    }

    /// <summary>
    /// Takes the blast radius from AuthorizeAsync or PreviewAsync and the path from ExportAsync, so
    /// it records what was approved and where the copy lives.
    /// </summary>
    public async Task RecordAuditAsync(
        EntityType entityType, IReadOnlyList<string> ids, PurgeBlastRadius blastRadius,
        PurgeConfirmation confirmation, string backupPath, CancellationToken ct = default)
    {
        // Ids, codes and the whole blast radius are stored as JSON text, so the row keeps the full
        // scope without extra tables.
        var audit = new EvmeVan.Data.Entities.PurgeAudit
        {
            EntityType = entityType.ToString(),
            EntityIds = JsonSerializer.Serialize(ids),
            EventCodes = JsonSerializer.Serialize(blastRadius.EventCodes),
            TotalRowsDestroyed = blastRadius.TotalRows,
            BlastRadiusJson = JsonSerializer.Serialize(blastRadius),
            ConfirmationText = confirmation.ConfirmationText,
            RequestedBy = confirmation.RequestedBy,
            ServerCode = _appSettings.ServerCode ?? _appSettings.ComputerName ?? "unknown",
            BackupPath = backupPath
        };

        // The log entry below is written only after the insert returns, so a failed insert leaves
        // no purge warning.
        await _auditRepo.InsertAsync(audit, ct);
        _logger.LogWarning(
            "PURGE: {Total} row(s) destroyed by '{RequestedBy}' on {ServerCode} ({EntityType}: {Ids}). Backup: {Backup}",
            blastRadius.TotalRows, confirmation.RequestedBy, audit.ServerCode, entityType,
            string.Join(", ", ids.Take(10)), backupPath);
    }

    /// <summary>
    /// Shared by every export so backups are indented and readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}

/*
 * Reports sync problems in two passes and returns the findings in pass order, or an empty list
 * when there are none. The first pass looks up each distinct subscribed event code locally and
 * flags it as missing or deleted. The second pass goes through active server assignments. It flags
 * those whose event is missing or deleted, and otherwise those not synced within the last seven
 * days. Event lookups in the second pass are cached per code.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Services;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Detects states that would otherwise cause silent sync failure:
///   - a subscribed event that is missing or tombstoned locally
///   - an assignment pointing at an event that no longer exists (or is tombstoned)
///   - an active assignment whose last sync is older than <see cref="StaleAfterDays"/>
/// </summary>
public class SyncHealthService : ISyncHealthService
{
    private const int StaleAfterDays = 7;

    private readonly IEventService _eventService;
    private readonly IServerEventAssignmentService _assignmentService;

    public SyncHealthService(IEventService eventService, IServerEventAssignmentService assignmentService)
    {
        _eventService = eventService;
        _assignmentService = assignmentService;
    }

    public async Task<IReadOnlyList<SyncHealthFinding>> CheckAsync(
        IEnumerable<string> subscribedEventCodes, CancellationToken cancellationToken = default)
    {
        var findings = new List<SyncHealthFinding>();

        // Blank codes are skipped, and codes differing only in case are checked once.
        foreach (var code in subscribedEventCodes.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The Deleted flag on the result is what tells a tombstoned event apart from one that
            // is absent, which comes back as null.
            var local = await _eventService.GetByEventCodeAsync(code, cancellationToken, true);
            if (local == null)
                findings.Add(new SyncHealthFinding(SyncHealthKind.SubscriptionEventMissing, code));
            else if (local.Deleted)
                findings.Add(new SyncHealthFinding(SyncHealthKind.SubscriptionEventDeleted, code));
        }

        var staleCutoff = DateTimeOffset.UtcNow.AddDays(-StaleAfterDays);
        // Cache value: null means no local event, true means deleted, false means live. Keys
        // ignore case.
        var eventStateByCode = new Dictionary<string, bool?>(StringComparer.OrdinalIgnoreCase);
        var assignments = await _assignmentService.GetAllAsync(cancellationToken);
        foreach (var assignment in assignments.Where(a => a.IsActive))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!eventStateByCode.TryGetValue(assignment.EventCode, out var isDeleted))
            {
                var local = await _eventService.GetByEventCodeAsync(assignment.EventCode, cancellationToken, true);
                isDeleted = local != null ? local.Deleted : null;
                eventStateByCode[assignment.EventCode] = isDeleted;
            }

            // A missing event and a deleted one are both reported as AssignmentEventDeleted.
            if (!isDeleted.HasValue || isDeleted.Value)
            {
                findings.Add(new SyncHealthFinding(
                    SyncHealthKind.AssignmentEventDeleted, assignment.EventCode, assignment.ServerCode, assignment.LastSyncDateTime));
            }
            else if (assignment.LastSyncDateTime == null || assignment.LastSyncDateTime < staleCutoff)
            {
                findings.Add(new SyncHealthFinding(
                    SyncHealthKind.AssignmentStale, assignment.EventCode, assignment.ServerCode, assignment.LastSyncDateTime));
            }
        }

        return findings;
    }
}

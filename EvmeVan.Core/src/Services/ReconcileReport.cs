namespace EvmeVan.Core.Services;

/// <summary>
/// Result of reconciling an event's local database with the remote master.
/// Returned for both a dry run and an applied repair so the operator can see,
/// in one place, what diverged and (for a repair) what was fixed.
/// </summary>
public record ReconcileReport(
    string EventCode,
    int LocalRows,
    int RemoteRows,
    int MissingLocally,
    int MissingRemotely,
    int Divergent,
    int Repaired,
    int Failed,
    IReadOnlyList<ReconcileDifference> Differences)
{
    /// <summary>True when local and remote hold exactly the same rows.</summary>
    public bool InSync => MissingLocally == 0 && MissingRemotely == 0 && Divergent == 0;
}

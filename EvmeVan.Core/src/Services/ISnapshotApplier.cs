namespace EvmeVan.Core.Services;

/// <summary>
/// Applies the @sync-fields without an entity-specific service — drafting
/// SessionMedia (lands with the upload service) and drafting a new
/// Presentation (deserialized into dbContext.Presentations directly).
/// </summary>
public interface ISnapshotApplier
{
    /// <param name="eventCode">Optional event filter — only applies if the draft /
    /// attached presentation belongs to this event (safety rail for cloud apply).</param>
    Task ApplyAsync(string entityType, string entityId, string operation,
                    string? snapshotJson, ISet<string> skipFields,
                    string? eventCode = null, CancellationToken ct = default);
}

using EvmeVan.Data.Repositories;
using EvmeVan.Data.Entities;
using System.Text.Json;

namespace EvmeVan.Core.Services;

/// <summary>
/// Shared constants and helpers for the central's cascade tracking, so every cascade-writing
/// code path uses one set of markers and one way of recording participant links — the local
/// edge re-applies by replaying exactly what is recorded here.
/// </summary>
public static class CascadeSyncTracking
{
	/// <summary>ModifiedBy prefix for a person cascade-deleted with a specific event's data.</summary>
	public const string PersonCascadeDeleteMarkerPrefix = "cascade:event-delete:";

	/// <summary>ModifiedBy value on an assignment removed by its item's or participant's Delete.</summary>
	public const string AssignmentCascadeMarker = "event-delete-cascade";

	/// <summary>
	/// ModifiedBy value on participants removed by orphan cleanup when the last assignment
	/// referencing them is removed outside a runtime cascade.
	/// </summary>
	public const string OrphanCleanupMarker = "cascade:orphan-cleanup";

	/// <summary>
	/// Marker for a person cascade-deleted with a specific event's data.
	/// </summary>
	public static string PersonCascadeDeleteMarker(string eventCode) => PersonCascadeDeleteMarkerPrefix + eventCode;

	/// <summary>
	/// Whether the person was cascade-deleted (ModifiedBy "cascade:...").
	/// </summary>
	public static bool WasPersonCascadeDeleted(Person person)
		=> person.ModifiedBy?.StartsWith("cascade:", StringComparison.Ordinal) ?? false;

	/// <summary>
	/// Soft-deletes an item's participant links and records each as item_participant tracking,
	/// so the local edge mirrors the removal on the next sync pull.
	/// </summary>
	public static async Task SoftDeleteLinksForItemAsync(
		IItemParticipantRepository? linkRepo, ITrackingWriter? trackingWriter, string itemId,
		CancellationToken ct = default)
	{
		// Without a repository nothing is deleted or recorded, so the cascade is skipped entirely
		// rather than only its tracking.
		if (linkRepo == null) return;

		// Read the links BEFORE the cascade so each gets its own tracking record.
		var links = trackingWriter == null
			? (IReadOnlyCollection<ItemParticipant>)[]
			: (await linkRepo.GetByItemIdAsync(itemId, ct)).ToArray();

		// Links must be read first: once soft-deleted, the plain by-item query presumably no
		// longer returns them and no tracking could be written.
		await linkRepo.DeleteByItemIdAsync(itemId);
		await RecordLinksAsync(trackingWriter, links, deleted: true, ct);
	}

	/// <summary>
	/// Restores a previously soft-deleted item's participant links and records each as
	/// item_participant tracking.
	/// </summary>
	public static async Task RestoreLinksForItemAsync(
		IItemParticipantRepository? linkRepo, ITrackingWriter? trackingWriter, string itemId,
		CancellationToken ct = default)
	{
		if (linkRepo == null) return;

		// Only links currently marked deleted are captured, so links that were never deleted
		// produce no Restored tracking record.
		var links = trackingWriter == null
			? (IReadOnlyCollection<ItemParticipant>)[]
			: (await linkRepo.GetByItemIdIncludingDeletedAsync(itemId, ct))
				.Where(l => l.Deleted.GetValueOrDefault(0) == 1)
				.ToArray();

		// The deleted links are read before the undelete because afterwards they are
		// indistinguishable from links that were always live.
		await linkRepo.UndeleteByItemIdAsync(itemId);
		await RecordLinksAsync(trackingWriter, links, deleted: false, ct);
	}

	/// <summary>
	/// Soft-deletes a participant's links and records each as item_participant tracking,
	/// so the local edge mirrors the removal on the next sync pull.
	/// </summary>
	public static async Task SoftDeleteLinksForParticipantAsync(
		IItemParticipantRepository? linkRepo, ITrackingWriter? trackingWriter, string participantId,
		CancellationToken ct = default)
	{
		// Same read-then-delete order as the item variant, keyed on the participant instead.
		if (linkRepo == null) return;

		var links = trackingWriter == null
			? (IReadOnlyCollection<ItemParticipant>)[]
			: (await linkRepo.GetByParticipantIdAsync(participantId, ct)).ToArray();

		await linkRepo.DeleteByParticipantIdAsync(participantId);
		await RecordLinksAsync(trackingWriter, links, deleted: true, ct);
	}

	/// <summary>
	/// Restores a previously soft-deleted participant's links and records each as
	/// item_participant tracking.
	/// </summary>
	public static async Task RestoreLinksForParticipantAsync(
		IItemParticipantRepository? linkRepo, ITrackingWriter? trackingWriter, string participantId,
		CancellationToken ct = default)
	{
		if (linkRepo == null) return;

		var links = trackingWriter == null
			? (IReadOnlyCollection<ItemParticipant>)[]
			: (await linkRepo.GetByParticipantIdIncludingDeletedAsync(participantId, ct))
				.Where(l => l.Deleted.GetValueOrDefault(0) == 1)
				.ToArray();

		await linkRepo.UndeleteByParticipantIdAsync(participantId);
		await RecordLinksAsync(trackingWriter, links, deleted: false, ct);
	}

	/// <summary>
	/// Records a soft-delete or restore of an item as item tracking, so the local edge
	/// mirrors it on the next sync pull.
	/// </summary>
	public static Task RecordItemAsync(
		ITrackingWriter? trackingWriter, Item item, bool deleted, CancellationToken ct = default)
	{
		if (trackingWriter == null) return Task.CompletedTask;

		return trackingWriter.RecordChangeAsync(
			item.EntityTypeName, item.Id, item.EventCode,
			deleted ? "SoftDeleted" : "Restored",
			JsonSerializer.Serialize(item), ct: ct);
	}

	/// <summary>
	/// The fetched link objects are changed in place to their post-cascade state, so the payload
	/// recorded matches what the repository now holds.
	/// </summary>
	private static async Task RecordLinksAsync(
		ITrackingWriter? trackingWriter, IReadOnlyCollection<ItemParticipant> links, bool deleted,
		CancellationToken ct)
	{
		if (trackingWriter == null || links.Count == 0) return;

		foreach (var link in links)
		{
			// Record the post-cascade state of the link.
			link.Deleted = deleted ? 1 : 0;
			// Each link gets its own timestamp taken in the loop, so links in one cascade can
			// differ by a second.
			link.ModifiedAtUnixUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			await ItemParticipantTracking.RecordLinkChangeAsync(
				trackingWriter, link,
				deleted ? "SoftDeleted" : "Restored", ct);
		}
	}
}

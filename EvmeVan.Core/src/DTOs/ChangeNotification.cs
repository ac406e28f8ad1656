using System.Text.Json;

namespace EvmeVan.Core.DTOs
{
	/// <summary>
	/// Outbound event enqueued by EventChangeNotifier and delivered via
	/// WebSocket to all connected peers (real-time, and the reconnect backlog replay).
	/// </summary>
	public record ChangeNotification(
		string EventCode,
		string EntityType,     // "Session", "Person", "Room", etc.
		string EntityId,
		string Operation,      // "Created", "Updated", "Deleted"
		string SourceServerCode,
		long Timestamp,
		JsonElement Snapshot,
		ChangeFieldDiff[] ChangedFields,
		string? TrackingId = null   // set on the delete-announce round trip:
									// the original deleter stamps it and the
									// final ack names it, so the deleter can
									// resolve exactly that delete's waiter
									// instead of mis-attributing an ack from a
									// peer that cascade-removed the child
									// first. Flows verbatim through any relay.
	);
}

using EvmeVan.Core.Enums;
using EvmeVan.Data.Entities;
using System.Text.Json;

namespace EvmeVan.Core.Services;

/// <summary>
/// Entity types used when an <see cref="EntityMetadata"/> row is mirrored into the
/// tracking feed, so the local edge can replay it.
/// </summary>
public static class EntityMetadataTracking
{
	/// <summary>Entity type name recorded for every replicated entity_metadata change.</summary>
	public const string EntityTypeName = "EntityMetadata";

	/// <summary>
	/// These numeric codes must match EntityMetadataType values stored on the rows and those the
	/// local edge expects; renumbering breaks replication of existing data.
	/// </summary>
	public const int PreviewRoomConfigType = (int)EntityMetadataType.PreviewRoomConfig;
	public const int ENameConfigType = (int)EntityMetadataType.ENameConfig;
	public const int ParticipantCheckInType = (int)EntityMetadataType.ParticipantCheckIn;
	public const int QuestionDisclosureType = (int)EntityMetadataType.QuestionDisclosure;
	public const int QuestionConflictOfInterestType = (int)EntityMetadataType.QuestionConflictOfInterest;
	public const int QuestionRegistrationType = (int)EntityMetadataType.QuestionRegistration;
	public const int QuestionDeclarationType = (int)EntityMetadataType.QuestionDeclaration;
	public const int QuestionAuthorisationType = (int)EntityMetadataType.QuestionAuthorisation;
	public const int StationMediaType = (int)EntityMetadataType.StationMedia;

	// EntityMetadataType codes that carry event data and are mirrored to the local edge.
	// Everything else stays central-only.
	private static readonly HashSet<int> ReplicatedTypes =
	[
		PreviewRoomConfigType,
		ENameConfigType,
		ParticipantCheckInType,
		QuestionDisclosureType,
		QuestionConflictOfInterestType,
		QuestionRegistrationType,
		QuestionDeclarationType,
		QuestionAuthorisationType,
		StationMediaType,
	];

	/// <summary>True if a metadata type carries event data and should be mirrored to local.</summary>
	public static bool IsReplicated(int entityMetadataType) => ReplicatedTypes.Contains(entityMetadataType);

	/// <summary>
	/// Records a change to a replicated entity_metadata row as tracking, so the local
	/// edge mirrors it on the next sync pull. No-op for non-replicated types.
	/// </summary>
	public static Task RecordMetadataChangeAsync(this ITrackingWriter writer, EntityMetadata metadata, string operation, CancellationToken ct = default)
	{
		// Non-replicated types return a completed task, so callers may invoke this for any
		// metadata row without checking the type first.
		if (!IsReplicated(metadata.EntityMetadataType))
			return Task.CompletedTask;

		return writer.RecordChangeAsync(
			EntityTypeName,
			metadata.Id,
			metadata.EventCode,
			operation,
			snapshotJson: JsonSerializer.Serialize(metadata),
			ct: ct);
	}
}

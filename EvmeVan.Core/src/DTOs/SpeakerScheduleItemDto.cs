using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs;

/// <summary>
/// One row in a speaker's personal event schedule.
/// Represents a single presentation the speaker is involved in,
/// with the appropriate on-stage times.
/// </summary>
public class SpeakerScheduleItemDto
{
    // Session context
    public string? SessionId { get; set; }
    public string? SessionTitle { get; set; }
    public string? RoomId { get; set; }
    public string? RoomName { get; set; }
    public DateTimeOffset? SessionStart { get; set; }
    public DateTimeOffset? SessionEnd { get; set; }

    // Presentation details
    public string? PresentationId { get; set; }
    public string? PresentationTitle { get; set; }

    /// <summary>
    /// On-stage window for the speaker/moderator.
    /// </summary>
    public DateTimeOffset? OnStageStart { get; set; }
    public DateTimeOffset? OnStageEnd { get; set; }

    /// <summary>
    /// The speaker's role in this presentation.
    /// </summary>
    public int Role { get; set; }
    public string? RoleName { get; set; }

    /// <summary>
    /// Whether this person is the primary speaker for this presentation.
    /// </summary>
    public bool IsPrimary { get; set; }

    /// <summary>
    /// Whether this presentation is in the past.
    /// </summary>
    public bool IsPast => (OnStageEnd ?? SessionEnd) < DateTimeOffset.UtcNow;

    /// <summary>
    /// Whether this role allows file upload.
    /// </summary>
    public bool IsSpeakerRole => (ItemParticipantType)Role is ItemParticipantType.Speaker or ItemParticipantType.CoSpeaker;

    /// <summary>
    /// Whether this role has moderator-level access.
    /// </summary>
    public bool IsModeratorRole => (ItemParticipantType)Role is ItemParticipantType.Moderator or ItemParticipantType.CoModerator or ItemParticipantType.Facilitator;

    /// <summary>
    /// Current file state for uploads.
    /// </summary>
    public bool HasFile { get; set; }
    public bool IsValidated { get; set; }
    public string? PresentationFileWebUri { get; set; }
}

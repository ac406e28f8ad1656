/*
 * Holds a presentation record covering scheduling, speakers, media, timer, streaming, recording,
 * voting and audit fields, with a few read-only values computed from them. The Unix-second and
 * DateTimeOffset time fields are set independently, and only the DateTimeOffset ones feed
 * DurationMinutes. Speakers and Authors are initialised to empty lists, so callers can add to them
 * without a null check.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs;

/// <summary>
/// Presentation record with scheduling, speaker, media and audit fields.
/// </summary>
public class PresentationDto
{
    public string? Id { get; set; }
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public string? EventCode { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? SessionId { get; set; }
    public string? SessionTitle { get; set; }
    public string? RoomId { get; set; }
    public string? RoomName { get; set; }
    public string? Title { get; set; }
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public string? AbstractText { get; set; }
    public long? StartDateTimeUnixUTC { get; set; }
    public long? EndDateTimeUnixUTC { get; set; }
    public DateTimeOffset? StartDateTime { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    /// <summary>
    /// Null when either time is missing. Otherwise it is the whole-minute span with the fraction
    /// dropped by the int cast, so 14:00 to 14:20:50 gives 20, and a reversed pair gives a negative
    /// number.
    /// </summary>
    public int? DurationMinutes =>
        StartDateTime.HasValue && EndDateTime.HasValue
            ? (int)(EndDateTime.Value - StartDateTime.Value).TotalMinutes
            : null;
    /// <summary>
    /// As a non-nullable enum, Platform falls back to the enum's zero value when never set, while
    /// Format beside it is nullable.
    /// </summary>
    public Platform Platform { get; set; }
    public string? PlatformName { get; set; }
    public FileFormat? Format { get; set; }
    public string? FormatName { get; set; }
    public PresentationStatus Status { get; set; }
    /// <summary>
    /// Name fields such as StatusName and PlatformName are stored separately and are not computed
    /// from the enum values.
    /// </summary>
    public string? StatusName { get; set; }
    public string? PresentationFileWebUri { get; set; }
    public string? AbstractFileWebUri { get; set; }
    public string? ThumbnailWebUri { get; set; }
    public int? SlideCount { get; set; }
    public string? SpeakerId { get; set; }
    public string? SpeakerName { get; set; }
    public string? SpeakerPhotoUri { get; set; }
    public string? OverrideSpeakerName { get; set; }
    /// <summary>
    /// Returns SpeakerName only when the override is null, so an empty override string blanks the
    /// name rather than falling back.
    /// </summary>
    public string? EffectiveSpeakerName => OverrideSpeakerName ?? SpeakerName;
    public string? Theme { get; set; }
    public string? Topic { get; set; }
    public string? Type { get; set; }
    public string? Speciality { get; set; }
    public string? Language { get; set; }
    public bool HasInterpretation { get; set; }
    public string? InterpretationLanguages { get; set; }
    public bool UsePresenterMode { get; set; }
    public bool IsCancelled { get; set; }
    public bool IsActive { get; set; }
    public int? Order { get; set; }
    public string? ComputerName { get; set; }
    public bool TimerShowTimer { get; set; }
    /// <summary>
    /// The timer duration and end delay are nullable ints kept apart from their bool switches, so
    /// consumers must handle a switch that is on with no seconds set.
    /// </summary>
    public int? TimerTimeInSeconds { get; set; }
    public bool TimerEndPresentation { get; set; }
    public int? TimerEndPresentationDelayInSeconds { get; set; }
    public bool TimerShowSpeakerName { get; set; }
    public bool HasConflict { get; set; }
    public bool ShowSpeakerConflictsOnPresent { get; set; }
    public string? ConflictTitle { get; set; }
    public string? ConflictText { get; set; }
    public bool Record { get; set; }
    public bool RecordAuthorisation { get; set; }
    public bool IsLiveStreamed { get; set; }
    public string? LiveStreamingPlatform { get; set; }
    public string? LiveStreamingUri { get; set; }
    public bool Publish { get; set; }
    public bool PublishAuthorisation { get; set; }
    public bool HasAudio { get; set; }
    public bool HasVideo { get; set; }
    public bool IsVideoCall { get; set; }
    public string? VideoCallPlatform { get; set; }
    public string? VideoCallUri { get; set; }
    public bool HasVoting { get; set; }
    public string? VotingPlatform { get; set; }
    public string? VotingUrl { get; set; }
    public int NumOfClicks { get; set; }
    public int NumOfRatings { get; set; }
    /// <summary>
    /// Rating is nullable, so "no ratings" differs from a rating of zero, while NumOfClicks and
    /// NumOfRatings default to zero.
    /// </summary>
    public double? Rating { get; set; }
    public DateTimeOffset? LastValidationAt { get; set; }
    public string? LastValidationBy { get; set; }
    public bool IsDeleted { get; set; }
    public long CreatedAtUnixUTC { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public DateTimeOffset ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public List<PersonDto> Speakers { get; set; } = [];
    public List<PersonDto> Authors { get; set; } = [];
}

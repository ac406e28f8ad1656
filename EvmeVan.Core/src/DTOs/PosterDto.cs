/*
 * Holds a poster record with scheduling, speaker, media, timer, streaming, voting and audit
 * fields, plus a few computed read-only values. Its layout follows PresentationDto, but it has one
 * external id and no speaker photo field. Speakers and Authors start as empty lists, so they are
 * non-null unless a caller assigns null.
 */
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.DTOs;

/// <summary>
/// Poster record. Shares most of its metadata fields with PresentationDto.
/// </summary>
public class PosterDto
{
    public string? Id { get; set; }
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public string? EventCode { get; set; }
    public string? ExternalId { get; set; }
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
    /// <summary>
    /// Kept alongside the Unix fields. DurationMinutes reads only these DateTimeOffset values, so a
    /// DTO filled with Unix times alone yields a null duration.
    /// </summary>
    public DateTimeOffset? StartDateTime { get; set; }
    public DateTimeOffset? EndDateTime { get; set; }
    /// <summary>
    /// Yields null unless both times are set. Otherwise the int cast truncates toward zero, so
    /// 09:00 to 10:30:45 gives 90, and an end before the start gives a negative value.
    /// </summary>
    public int? DurationMinutes => StartDateTime.HasValue && EndDateTime.HasValue
        ? (int)(EndDateTime.Value - StartDateTime.Value).TotalMinutes : null;
    /// <summary>
    /// Non-nullable, so an unset Platform holds the enum's default value, whereas Format below is
    /// nullable and can stay null.
    /// </summary>
    public Platform Platform { get; set; }
    public string? PlatformName { get; set; }
    public FileFormat? Format { get; set; }
    public string? FormatName { get; set; }
    public PresentationStatus Status { get; set; }
    public string? StatusName { get; set; }
    public string? PresentationFileWebUri { get; set; }
    public string? AbstractFileWebUri { get; set; }
    public string? ThumbnailWebUri { get; set; }
    public int? SlideCount { get; set; }
    public string? SpeakerId { get; set; }
    public string? SpeakerName { get; set; }
    public string? OverrideSpeakerName { get; set; }
    /// <summary>
    /// Uses the override whenever it is non-null, so an empty override string still wins over
    /// SpeakerName.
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
    /// <summary>
    /// Timer settings are independent values, and TimerTimeInSeconds and the end delay are
    /// nullable, so a flag can be on with no time set.
    /// </summary>
    public bool TimerShowTimer { get; set; }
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
    /// <summary>
    /// Counters are non-nullable and start at zero, while Rating is nullable, so an unrated poster
    /// can be told apart from a zero rating.
    /// </summary>
    public int NumOfClicks { get; set; }
    public int NumOfRatings { get; set; }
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

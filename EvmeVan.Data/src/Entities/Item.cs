/*
 * Holds one row of the Item table as a flat set of settable properties with no behaviour of its
 * own. Several values come as a numeric code plus a text name (EntityType/EntityTypeName,
 * ParentType/ParentTypeName, Platform, Format, Status). Times are kept both as Unix seconds and as
 * separate strings. Nothing in the class keeps any of these pairs consistent, so code that writes
 * one must write its partner too.
 */
namespace EvmeVan.Data.Entities;

/// <summary>
/// Maps to the 'Item' table. This is both the Presentation and Activity table, depending on the EntityType field.
/// </summary>
public class Item {
    /// <summary>
    /// Id is a nullable string with no default, so a new instance has no key until the loading or
    /// saving code assigns one.
    /// </summary>
    public string? Id { get; set; }
    /// <summary>
    /// InternalCode is a non-nullable int and reads as 0 when unset. InternalCodeStr is stored
    /// separately and is never derived from it here.
    /// </summary>
    public int InternalCode { get; set; }
    public string? InternalCodeStr { get; set; }
    public string? EventCode { get; set; }
    /// <summary>
    /// EntityType is non-nullable and defaults to 0 on a new instance, while EntityTypeName is free
    /// text that this class does not compute from the number.
    /// </summary>
    public int EntityType { get; set; }
    public string? EntityTypeName { get; set; }
    public string? ExternalId { get; set; }
    public string? ExternalId2 { get; set; }
    public string? ExternalId3 { get; set; }
    public string? ExternalId4 { get; set; }
    public string? ExternalId5 { get; set; }
    /// <summary>
    /// The parent link is fully nullable (ParentId, ParentType, ParentTypeName), so an item with no
    /// parent simply leaves all three null.
    /// </summary>
    public string? ParentId { get; set; }
    public int? ParentType { get; set; }
    public string? ParentTypeName { get; set; }
    public string? RoomId { get; set; }
    public string? SessionId { get; set; }
    public string? SpeakerId { get; set; }
    public string? ComputerName { get; set; }
    public string? Title { get; set; }
    /// <summary>
    /// The nullable Unix-second values and the offset, date and time strings beside them are
    /// independent properties, so setting one leaves the others unchanged.
    /// </summary>
    public long? StartDateTimeUnixUTC { get; set; }
    public long? EndDateTimeUnixUTC { get; set; }
    public string? StartDateTimeOffset { get; set; }
    public string? EndDateTimeOffset { get; set; }
    public string? StartDate { get; set; }
    public string? StartTime { get; set; }
    public string? EndTime { get; set; }
    /// <summary>
    /// Cancelled, IsActive and the other on/off style fields in this class are nullable ints rather
    /// than bools, so readers see null as well as whatever integer the table holds.
    /// </summary>
    public int? Cancelled { get; set; }
    public int? IsActive { get; set; }
    public string? ModeratorLine1Title { get; set; }
    public string? ModeratorLine2Title { get; set; }
    public string? ModeratorLine3Title { get; set; }
    public string? Theme { get; set; }
    public string? Topic { get; set; }
    public string? Type { get; set; }
    public string? SubTitle { get; set; }
    public string? Description { get; set; }
    public string? Speciality { get; set; }
    public string? Collaboration { get; set; }
    public string? Sponsor { get; set; }
    /// <summary>
    /// NumOfClicks, NumOfRatings and Rating are stored as given; Rating is not recalculated from
    /// the counts here.
    /// </summary>
    public int? NumOfClicks { get; set; }
    public int? NumOfRatings { get; set; }
    public double? Rating { get; set; }
    public string? Colour1 { get; set; }
    public string? Colour2 { get; set; }
    public string? ServerDirectoryFilePath { get; set; }
    public string? LocalDirectoryFilePath { get; set; }
    public string? AbstractText { get; set; }
    public int? TimerShowTimer { get; set; }
    public int? TimerTimeInSeconds { get; set; }
    public int? TimerEndPresentation { get; set; }
    public int? TimerEndPresentationDelayInSeconds { get; set; }
    public int? TimerShowSpeakerName { get; set; }
    public int? HasConflict { get; set; }
    public int? ShowSpeakerConflictsOnPresent { get; set; }
    public string? ConflictTitle { get; set; }
    public string? ConflictText { get; set; }
    public int? Record { get; set; }
    public int? RecordAuthorisation { get; set; }
    public int? RecordAuthorisation2 { get; set; }
    public int? IsLiveStreamed { get; set; }
    public int? LiveStreamingPlatform { get; set; }
    public int? LiveStreamingUri { get; set; }
    public int? LiveStreamingNotes { get; set; }
    public int? Publish { get; set; }
    public int? PublishAuthorisation { get; set; }
    public int? HasAudio { get; set; }
    public int? HasVideo { get; set; }
    public int? IsPlug { get; set; }
    public int? Order { get; set; }
    public int? Platform { get; set; }
    public string? PlatformName { get; set; }
    public int? Format { get; set; }
    public string? FormatName { get; set; }
    public int? Status { get; set; }
    public string? StatusName { get; set; }
    public int? SlideCount { get; set; }
    public string? Language { get; set; }
    public int? HasInterpretation { get; set; }
    public string? InterpretationLanguages { get; set; }
    public int? UsePresenterMode { get; set; }
    public int? IsVideoCall { get; set; }
    public string? VideoCallPlatform { get; set; }
    public string? VideoCallUri { get; set; }
    public int? VideoCallNotes { get; set; }
    public int? HasVoting { get; set; }
    public string? VotingPlatform { get; set; }
    public string? VotingUrl { get; set; }
    public string? VotingNotes { get; set; }
    public string? OverrideSpeakerName { get; set; }
    public string? TimeZone { get; set; }
    public long? LastValidationAt { get; set; }
    public string? LastValidationBy { get; set; }
    public string? PresentationFileWebUri { get; set; }
    public int? ThumbnailWebUri { get; set; }
    public string? AbstractFileWebUri { get; set; }
    public string? WebLinkUri { get; set; }
    public string? AudioFileWebUri { get; set; }
    /// <summary>
    /// Deleted is a nullable int, so a filter on it meets both null and 0 for rows that carry no
    /// deletion mark.
    /// </summary>
    public int? Deleted { get; set; }
    /// <summary>
    /// Unlike the nullable start and end times, the created and modified Unix values are
    /// non-nullable longs that read as 0 until set. Their string counterparts are held separately.
    /// </summary>
    public long CreatedAtUnixUTC { get; set; }
    public string? CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public long ModifiedAtUnixUTC { get; set; }
    public string? ModifiedAt { get; set; }
    public string? ModifiedBy { get; set; }
    public string? ImportedId { get; set; }
}

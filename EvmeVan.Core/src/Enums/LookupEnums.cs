/*
 * Defines the integer-backed lookup enums shared by the core layer. They cover metadata record
 * kinds, entity kinds, file formats, import conflict strategies, participant roles, launch modes,
 * presentation platforms and statuses, station media slots, and tracked activity types. Every
 * member has an explicit value, and most are grouped in bands of ten, so adding a member inside a
 * band leaves every existing number unchanged.
 */
namespace EvmeVan.Core.Enums;

/// <summary>
/// Unknown is 0, so a default-initialised value reads as Unknown rather than as a real kind. The
/// five question kinds sit together at 30 to 34.
/// </summary>
public enum EntityMetadataType
{
    Unknown = 0,
    InternalCodeCounter = 1,
    ImportRun = 10,
    PreviewRoomConfig = 20,
    ENameConfig = 21,
    ParticipantCheckIn = 25,
    QuestionDisclosure = 30,
    QuestionConflictOfInterest = 31,
    QuestionRegistration = 32,
    QuestionDeclaration = 33,
    QuestionAuthorisation = 34,
    StationMedia = 40
}

/// <summary>
/// Related kinds share a band: 1 to 6, 10 to 14, 20 to 22 and 30 to 32.
/// </summary>
public enum EntityType
{
    Unknown = 0,
    Event = 1,
    Room = 2,
    Session = 3,
    Presentation = 4,
    Poster = 5,
    Person = 6,
    Speaker = 10,
    Author = 11,
    Moderator = 12,
    Staff = 13,
    Attendee = 14,
    Abstract = 20,
    SlideDeck = 21,
    Document = 22,
    Question = 30,
    Comment = 31,
    Rating = 32
}

/// <summary>
/// The tens digit groups formats by family, from presentations at 1 to 5 up to data formats at 90
/// to 93. Other at 99 is the catch-all, separate from Unknown at 0.
/// </summary>
public enum FileFormat
{
    Unknown = 0,
    PowerPointPptx = 1,
    PowerPointPpt = 2,
    PowerPointPpsx = 3,
    PowerPointPps = 4,
    PowerPointPptm = 5,
    Keynote = 10,
    KeynoteArchive = 11,
    PDF = 20,
    WordDocx = 30,
    WordDoc = 31,
    RTF = 32,
    PlainText = 33,
    MP4 = 40,
    AVI = 41,
    MOV = 42,
    WMV = 43,
    MKV = 44,
    MP3 = 50,
    WAV = 51,
    M4A = 52,
    JPEG = 60,
    PNG = 61,
    GIF = 62,
    BMP = 63,
    TIFF = 64,
    SVG = 65,
    ZIP = 70,
    RAR = 71,
    SevenZip = 72,
    HTML = 80,
    WebLink = 81,
    Excel = 90,
    CSV = 91,
    JSON = 92,
    XML = 93,
    Other = 99
}

/// <summary>
/// UpdateAdd is 0, so it is the value an unset field of this type holds.
/// </summary>
public enum ImportConflictStrategy
{
    UpdateAdd = 0,
    UpdateAddRemoveMissing = 1,
    FullWipe = 2
}

/// <summary>
/// Values form the bands 1 to 11, 20 to 23, 99 and 100. Attendee at 100 is the default participant
/// type in IEventService.AddParticipantAsync.
/// </summary>
public enum ItemParticipantType
{
    Unknown = 0,
    Speaker = 1,
    CoSpeaker = 2,
    Author = 3,
    CoAuthor = 4,
    Moderator = 5,
    CoModerator = 6,
    Faculty = 7,
    Discussant = 8,
    Panelist = 9,
    Facilitator = 10,
    Organizer = 11,
    TechnicalSupport = 20,
    RoomMonitor = 21,
    AVTechnician = 22,
    Volunteer = 23,
    Other = 99,
    Attendee = 100
}

/// <summary>
/// No member is 0, so default(LaunchMode) matches neither Present nor Edit.
/// </summary>
public enum LaunchMode
{
    Present = 1,
    Edit = 2
}

public enum Platform
{
    Unknown = 0,
    PowerPoint = 1,
    Keynote = 2,
    PDF = 3,
    GoogleSlides = 4,
    LibreOfficeImpress = 5,
    Prezi = 6,
    Video = 10,
    WebPage = 11,
    Other = 99
}

/// <summary>
/// Statuses fall in bands: 1 to 6, 10 to 11, 20 to 22, 30 to 32, and Archived alone at 40.
/// </summary>
public enum PresentationStatus
{
    Unknown = 0,
    Created = 1,
    Uploaded = 2,
    Validating = 3,
    ValidationFailed = 4,
    Validated = 5,
    UnderReview = 6,
    Approved = 10,
    Rejected = 11,
    Ready = 20,
    Presenting = 21,
    Completed = 22,
    Cancelled = 30,
    OnHold = 31,
    NeedsRevision = 32,
    Archived = 40
}

/// <summary>
/// No member is 0. Slots group by display area: preview at 1 to 2, room at 10 to 13 and signage at
/// 20 to 23. Each area has a background and a logo, and the room and signage areas also have two
/// wait slots.
/// </summary>
public enum StationMediaSlot
{
    PreviewBackground = 1,
    PreviewLogo = 2,
    RoomBackground = 10,
    RoomLogo = 11,
    RoomWait1 = 12,
    RoomWait2 = 13,
    SignageBackground = 20,
    SignageLogo = 21,
    SignageWait1 = 22,
    SignageWait2 = 23
}

/// <summary>
/// Bands of ten separate activity families, from logins at 1 to 2 through errors at 90 to 91.
/// Custom at 99 sits just before the import-run band at 100, and HardDelete stands alone at 110.
/// </summary>
public enum TrackingType
{
    Unknown = 0,
    Login = 1,
    Logout = 2,
    ItemCreated = 10,
    ItemUpdated = 11,
    ItemDeleted = 12,
    ItemViewed = 13,
    ItemSoftDeleted = 14,
    ItemRestored = 15,
    ParticipantCreated = 20,
    ParticipantUpdated = 21,
    ParticipantDeleted = 22,
    FileUploaded = 30,
    FileDownloaded = 31,
    FileDeleted = 32,
    FileValidated = 33,
    FileReplaced = 34,
    FileFolderOpened = 35,
    FileMoved = 36,
    PresentationLaunched = 40,
    PresentationEnded = 41,
    PresentationPaused = 42,
    TimerStarted = 50,
    TimerStopped = 51,
    TimerWarning = 52,
    SyncFromServer = 60,
    SyncToServer = 61,
    SyncFailed = 62,
    QuestionAsked = 70,
    QuestionAnswered = 71,
    RatingSubmitted = 72,
    CommentAdded = 73,
    ApplicationStarted = 80,
    ApplicationStopped = 81,
    ConfigurationChanged = 82,
    Error = 90,
    Warning = 91,
    Custom = 99,
    ImportRunStarted = 100,
    ImportRunCompleted = 101,
    ImportRowCreated = 102,
    ImportRowUpdated = 103,
    ImportRowFailed = 104,
    HardDelete = 110
}

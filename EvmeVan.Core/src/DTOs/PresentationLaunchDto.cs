namespace EvmeVan.Core.DTOs;

/// <summary>
/// Payload sent to a desktop client when launching a presentation.
/// Contains only what the client needs to start playback — not the
/// full PresentationDto.
/// </summary>
public class PresentationLaunchDto
{
    /// <summary>
    /// Ids here are Guids while the other records carry string ids, so callers must parse them when
    /// building this payload.
    /// </summary>
    public Guid PresentationId { get; set; }
    /// <summary>
    /// Non-null strings default to empty, so a missing path or name shows up as "" rather than
    /// null.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string? SpeakerName { get; set; }
    public string EventCode { get; set; } = string.Empty;
    public Guid? SessionId { get; set; }
    public string? RoomCode { get; set; }
    public long? FileSizeBytes { get; set; }
    public string? FileExtension { get; set; }

    /// <summary>SHA-256 of the file. Null if not yet computed.</summary>
    public string? Sha256Hash { get; set; }

    /// <summary>UTC time the launch command was created.</summary>
    public DateTime RequestedAtUtc { get; set; } = DateTime.UtcNow;
}

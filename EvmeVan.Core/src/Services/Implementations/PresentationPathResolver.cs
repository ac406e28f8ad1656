/*
 * Builds relative storage paths and file names for presentation uploads. The canonical and backup
 * directories both sit under the event code and end in the same folder name. That name is
 * assembled by looking up the presentation, its session, room and speaker, and converting the
 * start time into the event's time zone. Each lookup that finds nothing leaves a fixed placeholder
 * segment, so a missing record still yields a usable folder name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeVan.Data.Entities;
using EvmeVan.Data.Repositories;

namespace EvmeVan.Core.Services.Implementations;

public class PresentationPathResolver : IPresentationPathResolver
{
    private readonly IItemRepository _itemRepository;
    private readonly IItemParticipantRepository _itemParticipantRepository;
    private readonly IPersonRepository _personRepository;
    private readonly IEventService _eventService;
    private readonly ITimeZoneService _timeZoneService;

    public PresentationPathResolver(
        IItemRepository itemRepository,
        IItemParticipantRepository itemParticipantRepository,
        IPersonRepository personRepository,
        IEventService eventService,
        ITimeZoneService timeZoneService)
    {
        _itemRepository = itemRepository;
        _itemParticipantRepository = itemParticipantRepository;
        _personRepository = personRepository;
        _eventService = eventService;
        _timeZoneService = timeZoneService;
    }

    public async Task<string> GetCanonicalDirectoryAsync(string presentationId, string eventCode, CancellationToken ct = default)
    {
        var folderName = await this.BuildFolderNameAsync(presentationId, eventCode, ct);
        return System.IO.Path.Combine(eventCode, "presentations", folderName);
    }

    public async Task<string> GetBackupDirectoryAsync(string presentationId, string eventCode, CancellationToken ct = default)
    {
        var folderName = await this.BuildFolderNameAsync(presentationId, eventCode, ct);
        return System.IO.Path.Combine(eventCode, "backup", "presentations", folderName);
    }

    public string GetBackupFileName(string storedFileName, System.DateTimeOffset backupStamp)
    {
        // The stamp is formatted in its own offset without conversion, using 24-hour HHmm, so the
        // prefix sorts backups by minute.
        return $"{backupStamp:yyyy-MM-dd-HHmm}_{storedFileName}";
    }

    public string GetCanonicalFileName(string originalFileName)
    {
        // GetFileName drops any directory portion before reserved characters are replaced.
        var fileName = SanitizeFileName(System.IO.Path.GetFileName(originalFileName));
        var extension = System.IO.Path.GetExtension(fileName);

        // Files whose extension is not in the presentation catalog keep their sanitized name;
        // accepted types collapse to "pres" plus the lowercased extension, e.g. "Talk.PPTX"
        // becomes "pres.pptx".
        if (!FileTypeCatalog.Presentations.Contains(extension))
        {
            return fileName;
        }

        return $"pres{extension.ToLowerInvariant()}";
    }

    private static string SanitizeFileName(string value)
    {
        var chars = value.ToCharArray();
        for (var index = 0; index < chars.Length; index++)
        {
            // Control characters below 32 and the characters reserved in Windows file names each
            // become an underscore, so the length is unchanged.
            if (chars[index] < 32 || chars[index] == '"' || chars[index] == '<' || chars[index] == '>' || chars[index] == '|' || chars[index] == '/' || chars[index] == '\\' || chars[index] == ':' || chars[index] == '*' || chars[index] == '?')
            {
                chars[index] = '_';
            }
        }

        var sanitized = new string(chars);
        // Only an empty or all-whitespace result falls back to "file"; a name made only of
        // reserved characters stays as underscores.
        return string.IsNullOrWhiteSpace(sanitized) ? "file" : sanitized;
    }

    private async Task<string> BuildFolderNameAsync(string presentationId, string eventCode, CancellationToken ct)
    {
        var presentation = await _itemRepository.GetByIdAsync(presentationId, ct);
        // These defaults survive when the presentation or the related data is missing.
        string dateSegment = "unscheduled";
        string timeSegment = "0000";
        string orderSegment = "0";
        string roomSegment = "room";
        string lastName = "speaker";

        if (presentation is not null)
        {
            long? presentationStart = null;
            var roomId = presentation.RoomId;

            if (!string.IsNullOrWhiteSpace(presentation.SessionId))
            {
                var session = await _itemRepository.GetByIdAsync(presentation.SessionId!, ct);
                presentationStart = session?.StartDateTimeUnixUTC;
                roomId = session?.RoomId ?? roomId;
            }

            presentationStart ??= presentation.StartDateTimeUnixUTC;

            // Zero, negative or null starts leave the "unscheduled" and "0000" segments.
            if (presentationStart is > 0)
            {
                var startUtc = System.DateTimeOffset.FromUnixTimeSeconds(presentationStart.Value);
                var evt = await _eventService.GetByEventCodeAsync(eventCode, ct);
                // Without an event time zone the UTC time is used as is.
                var localStart = string.IsNullOrWhiteSpace(evt?.TimeZone)
                    ? startUtc
                    : _timeZoneService.ConvertFromUtc(startUtc, evt.TimeZone!);
                dateSegment = localStart.ToString("yyyy-MM-dd");
                timeSegment = localStart.ToString("HHmm");
            }

            orderSegment = (presentation.Order ?? 0).ToString();

            if (!string.IsNullOrWhiteSpace(roomId))
            {
                var room = await _itemRepository.GetByIdAsync(roomId!, ct);
                // The room's internal code is preferred over its title.
                var roomName = string.IsNullOrWhiteSpace(room?.InternalCodeStr) ? room?.Title : room!.InternalCodeStr;
                if (!string.IsNullOrWhiteSpace(roomName))
                {
                    roomSegment = SanitizeSegment(roomName!, "room");
                }
            }

            var speakerId = presentation.SpeakerId;
            if (string.IsNullOrWhiteSpace(speakerId))
            {
                // Without a direct speaker, the lowest-ordered Speaker or CoSpeaker participant is
                // used; rows with no Order sort last.
                var firstParticipant = (await _itemParticipantRepository.GetByItemIdAsync(presentationId, ct))
                    .Where(row => row.ItemParticipantTypeName is "Speaker" or "CoSpeaker")
                    .OrderBy(row => row.Order ?? int.MaxValue)
                    .FirstOrDefault();
                speakerId = firstParticipant?.ParticipantId;
            }

            if (!string.IsNullOrWhiteSpace(speakerId))
            {
                var speaker = await _personRepository.GetByIdAsync(speakerId!, ct);
                if (!string.IsNullOrWhiteSpace(speaker?.LastName))
                {
                    lastName = SanitizeSegment(speaker.LastName!, "speaker");
                }
            }
        }

        // The first eight characters of the id keep folders distinct when two presentations share
        // the same slot and speaker name.
        var shortId = presentationId.Length >= 8 ? presentationId[..8] : presentationId;
        // With nothing found, id "a1b2c3d4e5" gives "unscheduled_room_0000_0_speaker_a1b2c3d4".
        return $"{dateSegment}_{roomSegment}_{timeSegment}_{orderSegment}_{lastName}_{shortId}";
    }

    private static string SanitizeSegment(string value, string fallback)
    {
        // Only letters, digits and hyphens are kept, so "Hall A/1" becomes "HallA1", and a value
        // with none of these returns the fallback.
        var sanitized = string.Concat(value.Where(c => char.IsLetterOrDigit(c) || c == '-'));
        return string.IsNullOrEmpty(sanitized) ? fallback : sanitized;
    }
}

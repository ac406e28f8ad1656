/*
 * Checks the static mappers that turn event, person, poster, session and server-assignment DTOs
 * into stored entities and back, including the entity type each stamps, conversions between
 * DateTimeOffset and Unix seconds or text, the rules UpdateEntity applies, and the
 * ArgumentException raised when an Item of the wrong type is mapped.
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Mapping;
using EvmeVan.Data.Entities;

namespace EvmeVan.Tests.Core;

public class MapperTests
{
    /// <summary>
    /// One fixed UTC instant, so round-tripped times compare exactly.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);

    [Fact]
    public void EventMapper_round_trip()
    {
        var dto = new EventDto { EventCode = "CONF", Title = "Congress", StartDate = Start, EndDate = Start.AddDays(2), IsActive = true, Organisation = "Org" };

        // The name passed to ToEntity comes back as the DTO's CreatedBy.
        var entity = EventMapper.ToEntity(dto, "admin");
        var back = EventMapper.ToDto(entity);

        Assert.Equal((int)EntityType.Event, entity.EntityType);
        Assert.Equal(Start.ToUnixTimeSeconds(), entity.StartDateTimeUnixUTC);
        Assert.Equal((entity.Id, "Congress", Start, Start.AddDays(2), true, "Org", "admin"),
            (back.Id, back.Title, back.StartDate, back.EndDate, back.IsActive, back.Organisation, back.CreatedBy));
        // An Item typed as a room is refused by the event mapper.
        Assert.Throws<ArgumentException>(() => EventMapper.ToDto(new Item { EntityType = (int)EntityType.Room }));
    }

    [Fact]
    public void PersonMapper_round_trip_role_and_update_rules()
    {
        // The last name has a leading space and IsDeleted is set, so the asserts show the
        // upper-case clean copy is trimmed while LastName keeps the space, deletion becomes
        // Deleted 1, people are stamped as Speaker, and role 0 is named "Participant".
        var dto = new PersonDto { FirstName = "Ada", LastName = " Lovelace", Email = "ada@x.org", Role = (int)AppRole.Staff, InternalCodeStr = "P-1", IsDeleted = true };

        var entity = PersonMapper.ToEntity(dto, "admin");
        var back = entity.ToDto();

        Assert.Equal(("Staff", "LOVELACE", 1, (int)EntityType.Speaker), (entity.RoleName, entity.LastNameClean, entity.Deleted, entity.EntityType));
        Assert.Equal((entity.Id, "ada@x.org", "Staff", true, " Lovelace"), (back.Id, back.Email, back.RoleName, back.IsDeleted, back.LastName));
        Assert.Equal("Participant", PersonMapper.ToDto(new Person { Id = "p", Role = 0 }).RoleName);

        // A blank InternalCodeStr keeps the existing "P-1", preserveTimestamp takes
        // ModifiedAtUnixUTC 123 from the DTO, unknown role 9 is named "Participant", and the
        // modifier becomes "op".
        PersonMapper.UpdateEntity(entity, new PersonDto { LastName = "Byron", InternalCodeStr = " ", ModifiedAtUnixUTC = 123, Role = 9 }, "op", preserveTimestamp: true);
        Assert.Equal(("P-1", "BYRON", 123L, "Participant", "op"), (entity.InternalCodeStr, entity.LastNameClean, entity.ModifiedAtUnixUTC, entity.RoleName, entity.ModifiedBy));
        // The minimal DTO carries the last name but not the internal code.
        Assert.Equal(("Byron", null), (entity.ToMinimalDto().LastName, entity.ToMinimalDto().InternalCodeStr));
    }

    [Fact]
    public void PosterMapper_round_trip_and_enrichment()
    {
        var dto = new PosterDto { EventCode = "CONF", Title = "Poster", StartDateTime = Start, Platform = Platform.PDF, Status = PresentationStatus.Approved, Format = FileFormat.PDF, IsActive = true };

        var entity = dto.ToEntity("admin");
        var back = entity.ToDto();
        // Enum values also come back as names, and enrichment fills the session title and speakers
        // while RoomName, not passed, stays null.
        back.EnrichWithRelatedData("Session 1", speakers: [new PersonDto { FirstName = "Ada" }]);

        Assert.Equal((int)EntityType.Poster, entity.EntityType);
        Assert.Equal((Start, Platform.PDF, "PDF", PresentationStatus.Approved, "Approved", FileFormat.PDF, true),
            (back.StartDateTime!.Value, back.Platform, back.PlatformName, back.Status, back.StatusName, back.Format, back.IsActive));
        Assert.Equal(("Session 1", null, "Ada"), (back.SessionTitle, back.RoomName, back.Speakers.Single().FirstName));
        // The collection overload maps each entity, and the single ToDto refuses an Item typed as
        // a presentation.
        Assert.Single(new[] { entity }.ToDto());
        Assert.Throws<ArgumentException>(() => new Item { EntityType = (int)EntityType.Presentation }.ToDto());
    }

    [Fact]
    public void SessionMapper_round_trip_and_preserved_timestamp()
    {
        var dto = new SessionDto { Title = "Opening", StartDateTime = Start, EndDateTime = Start.AddHours(1), RoomId = "r1", IsCancelled = true };

        // The event code is passed apart from the DTO, and IsCancelled is stored as Cancelled 1.
        var entity = SessionMapper.ToEntity(dto, "CONF", "admin");
        var back = SessionMapper.ToDto(entity);

        Assert.Equal(("CONF", (int)EntityType.Session, 1), (entity.EventCode, entity.EntityType, entity.Cancelled));
        Assert.Equal((Start, Start.AddHours(1), "r1", true), (back.StartDateTime!.Value, back.EndDateTime!.Value, back.RoomId, back.IsCancelled));

        back.ModifiedAtUnixUTC = 77;
        // With preserveTimestamp the DTO's ModifiedAtUnixUTC of 77 is written to the entity.
        SessionMapper.UpdateEntity(entity, back, "op", preserveTimestamp: true);
        Assert.Equal(77, entity.ModifiedAtUnixUTC);
        Assert.Throws<ArgumentException>(() => SessionMapper.ToDto(new Item { EntityType = (int)EntityType.Poster }));
    }

    [Fact]
    public void ServerEventAssignmentMapper_round_trip_keeps_times()
    {
        var dto = new ServerEventAssignmentDto { ServerCode = "L06", EventCode = "CONF", Role = "Backup", AssignedAt = Start, UnassignedAt = Start.AddDays(1), CreatedAtUnixUTC = 1000 };

        var entity = ServerEventAssignmentMapper.ToEntity(dto, "admin");
        var back = ServerEventAssignmentMapper.ToDto(entity);

        // AssignedAt is stored as text with milliseconds and a Z suffix; the unset
        // LastSyncDateTime stays null, AssignedBy takes the created-by name, and CreatedAt comes
        // from CreatedAtUnixUTC 1000.
        Assert.Equal("2024-05-01T09:00:00.000Z", entity.AssignedAt);
        Assert.Equal((Start, Start.AddDays(1), (DateTimeOffset?)null, "admin", 1000L),
            (back.AssignedAt, back.UnassignedAt!.Value, back.LastSyncDateTime, back.AssignedBy, back.CreatedAtUnixUTC));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1000), back.CreatedAt);
    }
}

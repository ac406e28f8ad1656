/*
 * Checks the FluentValidation validators for event, session, room, poster, presentation and
 * server-event assignment DTOs. Each theory starts from a DTO that passes, changes one field
 * according to a named case, and expects exactly that one error message, or none for "valid".
 */
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;
using EvmeVan.Core.Validation;
using FluentValidation;

namespace EvmeVan.Tests.Core;

public class ValidatorTests
{
    /// <summary>
    /// A fixed UTC start keeps duration arithmetic exact.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Keeps only the messages, so assertions compare text.
    /// </summary>
    private static string[] Errors<T>(AbstractValidator<T> validator, T dto)
        => validator.Validate(dto).Errors.Select(e => e.ErrorMessage).ToArray();

    private static void AssertErrors(string[] errors, string? expected)
    {
        // Comparing the whole array also proves no other rule fired.
        if (expected == null) Assert.Empty(errors);
        else Assert.Equal(new[] { expected }, errors);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("code", "Event code must contain only uppercase letters, numbers, hyphens, and underscores.")]
    [InlineData("end", "End date must be equal to or after the start date.")]
    [InlineData("colour", "Primary color must be a valid hex color code (e.g., #FF0000).")]
    [InlineData("link", "Web link must be a valid URL.")]
    [InlineData("count", "Room count cannot be negative.")]
    public void EventDtoValidator_rules(string change, string? expected)
    {
        // Start and end are equal here and the DTO passes, so equal dates are allowed.
        var dto = new EventDto { EventCode = "CONF-24", Title = "Congress", StartDateTimeUnixUTC = 1000, EndDateTimeUnixUTC = 1000, WebLinkUri = "https://x.org" };
        switch (change)
        {
            // A lowercase code, the short "#FFF" colour form, an ftp link and a negative room
            // count each fail.
            case "code": dto.EventCode = "conf-24"; break;
            case "end": dto.EndDateTimeUnixUTC = 999; break;
            case "colour": dto.Colour1 = "#FFF"; break;
            case "link": dto.WebLinkUri = "ftp://x.org"; break;
            case "count": dto.RoomCount = -1; break;
        }
        AssertErrors(Errors(new EventDtoValidator(), dto), expected);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("nostart", "Start date/time is required.")]
    [InlineData("zero", "Session duration must be between 1 second and 24 hours.")]
    [InlineData("long", "Session duration must be between 1 second and 24 hours.")]
    [InlineData("colour", "Color 1 must be a valid hex color code (e.g., #FF5733).")]
    public void SessionDtoValidator_rules(string change, string? expected)
    {
        // The base session lasts exactly 24 hours and passes, so the upper bound is inclusive.
        var dto = new SessionDto { Title = "Opening", EventCode = "CONF", StartDateTime = Start, EndDateTime = Start.AddHours(24) };
        switch (change)
        {
            // Clearing both start and end yields only the start error.
            case "nostart": dto.StartDateTime = null; dto.EndDateTime = null; break;
            // A zero-length session fails, as does 24 hours plus one second.
            case "zero": dto.EndDateTime = Start; break;
            case "long": dto.EndDateTime = Start.AddHours(24).AddSeconds(1); break;
            // A colour without '#' is rejected.
            case "colour": dto.Colour1 = "FF5733"; break;
        }
        AssertErrors(Errors(new SessionDtoValidator(), dto), expected);
    }

    [Theory]
    [InlineData(null, null, null)]
    [InlineData(100000, null, null)]
    [InlineData(-1, null, "Capacity must be zero or greater.")]
    [InlineData(100001, null, "Capacity seems unreasonably high (max 100,000).")]
    [InlineData(10, " ", "Room title is required.")]
    public void RoomDtoValidator_rules(int? capacity, string? title, string? expected)
    {
        // A null title falls back to "Hall A". A null capacity passes, 100000 is the largest
        // allowed and 100001 is rejected.
        var dto = new RoomDto { Title = title ?? "Hall A", EventCode = "CONF", Capacity = capacity };
        AssertErrors(Errors(new RoomDtoValidator(), dto), expected);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("long", "Poster duration must be between 1 second and 12 hours.")]
    [InlineData("platform", "Platform must be a valid platform.")]
    [InlineData("thumb", "Thumbnail web URI must be a valid URL.")]
    [InlineData("slides", "Slide count seems unreasonably high (max 10,000).")]
    public void PosterDtoValidator_rules(string change, string? expected)
    {
        // Exactly 12 hours passes, and 13 hours fails.
        var dto = new PosterDto { Title = "Poster", EventCode = "CONF", StartDateTimeUnixUTC = 1000, StartDateTime = Start, EndDateTime = Start.AddHours(12) };
        switch (change)
        {
            case "long": dto.EndDateTime = Start.AddHours(13); break;
            // A value outside the defined Platform members fails.
            case "platform": dto.Platform = (Platform)55; break;
            // A file URI is rejected as a thumbnail link.
            case "thumb": dto.ThumbnailWebUri = "file:///tmp/x.png"; break;
            // 10001 is one over the 10,000 limit.
            case "slides": dto.SlideCount = 10001; break;
        }
        AssertErrors(Errors(new PosterDtoValidator(), dto), expected);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("nostart", "Start date/time is required.")]
    [InlineData("before", "End date/time must be equal to or after the start date/time.")]
    [InlineData("status", "Status must be a valid presentation status.")]
    public void PresentationDtoValidator_rules(string change, string? expected)
    {
        var dto = new PresentationDto { Title = "Talk", EventCode = "CONF", StartDateTime = Start, EndDateTime = Start.AddMinutes(20) };
        switch (change)
        {
            case "nostart": dto.StartDateTime = null; dto.EndDateTime = null; break;
            // An end before the start may raise more than one message, so this case checks only
            // that the expected one is present.
            case "before": dto.EndDateTime = Start.AddMinutes(-1); break;
            // A value outside the defined statuses fails.
            case "status": dto.Status = (PresentationStatus)7; break;
        }
        var errors = Errors(new PresentationDtoValidator(), dto);
        if (change == "before") Assert.Contains(expected, errors);
        else AssertErrors(errors, expected);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("role", "Role must be one of: Primary, Backup, ReadOnly.")]
    [InlineData("readonly", "ReadOnly role cannot have create or delete permissions.")]
    [InlineData("primary", "Primary role should have create and sync permissions enabled.")]
    [InlineData("active", "Active assignments cannot have an unassigned timestamp.")]
    [InlineData("direction", "Last sync direction must be one of: Push, Pull, Bidirectional.")]
    public void ServerEventAssignmentDtoValidator_rules(string change, string? expected)
    {
        // The defaults left unset pass as they are. The "primary" case turns off only sync, so the
        // default role is judged by the Primary rule.
        var dto = new ServerEventAssignmentDto { ServerCode = "L06", EventCode = "CONF_24", AssignedAt = Start };
        switch (change)
        {
            // Role and sync direction names are case-sensitive.
            case "role": dto.Role = "primary"; break;
            // Switching to ReadOnly alone fails, because the default permissions include create or
            // delete.
            case "readonly": dto.Role = "ReadOnly"; break;
            case "primary": dto.CanSyncEntities = false; break;
            // An active assignment cannot have an unassigned time.
            case "active": dto.UnassignedAt = Start.AddDays(1); break;
            case "direction": dto.LastSyncDirection = "push"; break;
        }
        AssertErrors(Errors(new ServerEventAssignmentDtoValidator(), dto), expected);
    }

    [Fact]
    public void ServerEventAssignmentDtoValidator_inactive_needs_unassignment_and_no_permissions()
    {
        // An inactive assignment with no UnassignedAt and the default permissions gives two
        // errors.
        var dto = new ServerEventAssignmentDto { ServerCode = "L06", EventCode = "CONF", Role = "Backup", IsActive = false, AssignedAt = Start };

        Assert.Equal(2, Errors(new ServerEventAssignmentDtoValidator(), dto).Length);
        // With UnassignedAt before AssignedAt and create and sync turned off, only the ordering
        // error remains.
        dto.UnassignedAt = Start.AddHours(-1);
        dto.CanCreateEntities = dto.CanSyncEntities = false;
        Assert.Equal(new[] { "Unassigned timestamp must be after or equal to assigned timestamp." }, Errors(new ServerEventAssignmentDtoValidator(), dto));
    }
}

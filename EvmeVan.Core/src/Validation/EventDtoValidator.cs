/*
 * Checks an EventDto against field rules and produces error messages that are localized when a
 * string localizer is supplied, and fixed English text otherwise. All rules are registered once in
 * the constructor, and each message string is looked up at that moment rather than when validation
 * runs. Required fields (code, title, start and end times, time zone) are checked on every call.
 * The optional text fields, colours and web link are skipped entirely when null or whitespace. The
 * private URL check is plugged into the web link rule as a custom predicate.
 */
using FluentValidation;
using Microsoft.Extensions.Localization;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Callers validate through the inherited FluentValidation methods; the rules and their messages do
/// not change after construction.
/// </summary>
public class EventDtoValidator : AbstractValidator<EventDto>
{
    /// <summary>
    /// Read only while the rules are being built, to resolve message keys; null means every message
    /// uses its English fallback.
    /// </summary>
    private readonly IStringLocalizer? _localizer;

    /// <summary>
    /// Passing no localizer gives English messages. With a localizer, the colour messages expect a
    /// {0} placeholder, which is replaced by an English field label such as "Primary color", so
    /// only the surrounding text is translated.
    /// </summary>
    public EventDtoValidator(IStringLocalizer? localizer = null)
    {
        // Must be assigned before the rules below, because every WithMessage call reads it
        // immediately; the text resolved under the culture current during construction is what
        // later failures report. For the end date, start 1000 with end 1000 passes and end 999
        // fails with the "after the start date" message. With the default cascade, a timestamp of
        // 0 fails both NotEmpty and GreaterThan(0), giving two messages. Each When applies to
        // every rule before it in its chain, so a blank colour skips both the length and hex
        // checks. An event code such as "CONF_A1" passes, while a lower-case one fails the
        // pattern.
        _localizer = localizer;

        // Event Code validation
        RuleFor(x => x.EventCode)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_EventCodeRequired"] ?? "Event code is required.")
            .MaximumLength(50)
            .WithMessage(_localizer?["Validation_EventCodeMaxLength"] ?? "Event code must not exceed 50 characters.")
            .Matches("^[A-Z0-9_-]+$")
            .WithMessage(_localizer?["Validation_EventCodeFormat"] ?? "Event code must contain only uppercase letters, numbers, hyphens, and underscores.");

        // Title validation
        RuleFor(x => x.Title)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_EventTitleRequired"] ?? "Event title is required.")
            .MaximumLength(200)
            .WithMessage(_localizer?["Validation_EventTitleMaxLength"] ?? "Event title must not exceed 200 characters.");

        // SubTitle validation
        RuleFor(x => x.SubTitle)
            .MaximumLength(200)
            .WithMessage(_localizer?["Validation_EventSubtitleMaxLength"] ?? "Event subtitle must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.SubTitle));

        // StartDateTimeUnixUTC validation
        RuleFor(x => x.StartDateTimeUnixUTC)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_StartDateUnixRequired"] ?? "Start date is required.")
            .GreaterThan(0)
            .WithMessage(_localizer?["Validation_StartDateUnixInvalid"] ?? "Start date must be a valid Unix timestamp.");

        // EndDateTimeUnixUTC validation
        RuleFor(x => x.EndDateTimeUnixUTC)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_EndDateUnixRequired"] ?? "End date is required.")
            .GreaterThan(0)
            .WithMessage(_localizer?["Validation_EndDateUnixInvalid"] ?? "End date must be a valid Unix timestamp.")
            .GreaterThanOrEqualTo(x => x.StartDateTimeUnixUTC)
            .WithMessage(_localizer?["Validation_EndDateAfterStartUnix"] ?? "End date must be equal to or after the start date.");

        // TimeZone validation
        RuleFor(x => x.TimeZone)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_TimeZoneRequired"] ?? "Time zone is required.");

        // Location validation
        RuleFor(x => x.Location)
            .MaximumLength(200)
            .WithMessage(_localizer?["Validation_LocationMaxLength"] ?? "Location must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Location));

        // Description validation
        RuleFor(x => x.Description)
            .MaximumLength(2000)
            .WithMessage(_localizer?["Validation_EventDescriptionMaxLength"] ?? "Description must not exceed 2000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        // Theme validation
        RuleFor(x => x.Theme)
            .MaximumLength(100)
            .WithMessage(_localizer?["Validation_ThemeMaxLength"] ?? "Theme must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Theme));

        // Colour1 (Primary Color) validation
        RuleFor(x => x.Colour1)
            .MaximumLength(50)
            .WithMessage(_localizer?["Validation_ColorMaxLength"]?.Value.Replace("{0}", "Primary color") ?? "Primary color must not exceed 50 characters.")
            .Matches("^#[0-9A-Fa-f]{6}$")
            .WithMessage(_localizer?["Validation_ColorInvalidHex"]?.Value.Replace("{0}", "Primary color") ?? "Primary color must be a valid hex color code (e.g., #FF0000).")
            .When(x => !string.IsNullOrWhiteSpace(x.Colour1));

        // Colour2 (Secondary Color) validation
        RuleFor(x => x.Colour2)
            .MaximumLength(50)
            .WithMessage(_localizer?["Validation_ColorMaxLength"]?.Value.Replace("{0}", "Secondary color") ?? "Secondary color must not exceed 50 characters.")
            .Matches("^#[0-9A-Fa-f]{6}$")
            .WithMessage(_localizer?["Validation_ColorInvalidHex"]?.Value.Replace("{0}", "Secondary color") ?? "Secondary color must be a valid hex color code (e.g., #FF0000).")
            .When(x => !string.IsNullOrWhiteSpace(x.Colour2));

        // Organisation validation
        RuleFor(x => x.Organisation)
            .MaximumLength(200)
            .WithMessage(_localizer?["Validation_OrganisationMaxLength"] ?? "Organisation must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Organisation));

        // Sponsor validation
        RuleFor(x => x.Sponsor)
            .MaximumLength(200)
            .WithMessage(_localizer?["Validation_SponsorMaxLength"] ?? "Sponsor must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Sponsor));

        // WebLinkUri validation
        RuleFor(x => x.WebLinkUri)
            .MaximumLength(500)
            .WithMessage(_localizer?["Validation_WebLinkMaxLength"] ?? "Web link must not exceed 500 characters.")
            .Must(BeAValidUrl)
            .WithMessage(_localizer?["Validation_WebLinkInvalidUrl"] ?? "Web link must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.WebLinkUri));

        // RoomCount validation (must be non-negative)
        RuleFor(x => x.RoomCount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_RoomCountNegative"] ?? "Room count cannot be negative.");

        // SessionCount validation (must be non-negative)
        RuleFor(x => x.SessionCount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_SessionCountNegative"] ?? "Session count cannot be negative.");

        // PresentationCount validation (must be non-negative)
        RuleFor(x => x.PresentationCount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_PresentationCountNegative"] ?? "Presentation count cannot be negative.");

        // ParticipantCount validation (must be non-negative)
        RuleFor(x => x.ParticipantCount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_ParticipantCountNegative"] ?? "Person count cannot be negative.");

        // CreatedBy validation
        RuleFor(x => x.CreatedBy)
            .MaximumLength(100)
            .WithMessage(_localizer?["Validation_CreatedByMaxLength"] ?? "Created by must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.CreatedBy));

        // ModifiedBy validation
        RuleFor(x => x.ModifiedBy)
            .MaximumLength(100)
            .WithMessage(_localizer?["Validation_ModifiedByMaxLength"] ?? "Modified by must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.ModifiedBy));
    }

    /// <summary>
    /// Returns true only for absolute URIs whose scheme is http or https. Uri reports the scheme in
    /// lower case, so an upper-case "HTTPS" prefix still passes. An ftp address, or a bare host
    /// name without a scheme, fails.
    /// </summary>
    private bool BeAValidUrl(string url)
    {
        // The When condition on the web link rule already keeps blank values from reaching here,
        // so this guard only matters for other callers; it treats a blank value as acceptable
        // rather than invalid.
        if (string.IsNullOrWhiteSpace(url))
            return true; // Optional field, null/empty is valid

        // Allow only absolute HTTP/HTTPS URLs
        return Uri.TryCreate(url, UriKind.Absolute, out var result)
               && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
    }
}

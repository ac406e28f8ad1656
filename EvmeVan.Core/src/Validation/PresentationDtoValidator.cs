using FluentValidation;
using Microsoft.Extensions.Localization;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// FluentValidation validator for PresentationDto.
/// </summary>
public class PresentationDtoValidator : AbstractValidator<PresentationDto>
{
    /// <summary>
    /// Null when no localizer is passed; every message then falls back to its English text through
    /// the ?? operator.
    /// </summary>
    private readonly IStringLocalizer? _localizer;

    /// <summary>
    /// Messages are resolved once here, when the rules are built, so the culture in effect at
    /// construction decides the language of every later validation result.
    /// </summary>
    public PresentationDtoValidator(IStringLocalizer? localizer = null)
    {
        // Rule order below sets the order in which errors are reported; FluentValidation runs all
        // rules without stopping at the first failure by default.
        _localizer = localizer;

        // Title is required
        RuleFor(x => x.Title)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_PresentationTitleRequired"] ?? "Presentation title is required.")
            .MaximumLength(500)
            .WithMessage(_localizer?["Validation_PresentationTitleMaxLength"] ?? "Presentation title must not exceed 500 characters.");

        // Event code is required
        RuleFor(x => x.EventCode)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_EventCodeRequired"] ?? "Event code is required.")
            .MaximumLength(50)
            .WithMessage(_localizer?["Validation_EventCodeMaxLength"] ?? "Event code must not exceed 50 characters.");

        // SubTitle is optional but has max length
        RuleFor(x => x.SubTitle)
            .MaximumLength(500)
            .WithMessage(_localizer?["Validation_SubtitleMaxLength"] ?? "Subtitle must not exceed 500 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.SubTitle));

        // Description is optional but has max length
        RuleFor(x => x.Description)
            .MaximumLength(5000)
            .WithMessage(_localizer?["Validation_DescriptionMaxLength"] ?? "Description must not exceed 5000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        // AbstractText is optional but has max length
        RuleFor(x => x.AbstractText)
            .MaximumLength(10000)
            .WithMessage(_localizer?["Validation_AbstractMaxLength"] ?? "Abstract text must not exceed 10000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.AbstractText));

        // StartDateTime is required
        RuleFor(x => x.StartDateTime)
            .NotNull()
            .WithMessage(_localizer?["Validation_StartDateRequired"] ?? "Start date/time is required.")
            .When(x => x.StartDateTimeUnixUTC == null || x.StartDateTimeUnixUTC == 0);

        // EndDateTime must be after or equal to StartDateTime if both are provided
        RuleFor(x => x.EndDateTime)
            .GreaterThanOrEqualTo(x => x.StartDateTime ?? DateTimeOffset.MinValue)
            .WithMessage(_localizer?["Validation_EndDateAfterStart"] ?? "End date/time must be equal to or after the start date/time.")
            .When(x => x.EndDateTime.HasValue && x.StartDateTime.HasValue);

        // Format must be a valid enum value if provided
        RuleFor(x => x.Format)
            .IsInEnum()
            .WithMessage(_localizer?["Validation_InvalidFileFormat"] ?? "Format must be a valid file format.")
            .When(x => x.Format.HasValue);

        // Platform must be a valid enum value
        RuleFor(x => x.Platform)
            .IsInEnum()
            .WithMessage(_localizer?["Validation_InvalidPlatform"] ?? "Platform must be a valid platform.");

        // Status must be a valid enum value
        RuleFor(x => x.Status)
            .IsInEnum()
            .WithMessage(_localizer?["Validation_InvalidStatus"] ?? "Status must be a valid presentation status.");

        // SessionId must not be empty if provided
        RuleFor(x => x.SessionId)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_InvalidGuid"]?.Value.Replace("{0}", "Session ID") ?? "Session ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.SessionId));

        // RoomId must not be empty if provided
        RuleFor(x => x.RoomId)
            .NotEmpty()
            .WithMessage(_localizer?["Validation_InvalidGuid"]?.Value.Replace("{0}", "Room ID") ?? "Room ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.RoomId));

        // File URLs should be valid URIs if provided; the file itself may also be named by what the
        // services store there: a site-relative path ("/api/preview/...") or a rooted local path.
        RuleFor(x => x.PresentationFileWebUri)
            .Must(u => BeAValidUrl(u) || u!.StartsWith('/') || Path.IsPathRooted(u))
            .WithMessage(_localizer?["Validation_InvalidWebUri"]?.Value.Replace("{0}", "Presentation file web URI") ?? "Presentation file web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.PresentationFileWebUri));

        // Same check as the presentation file URI; blank values are skipped instead of being
        // reported as invalid.
        RuleFor(x => x.ThumbnailWebUri)
            .Must(BeAValidUrl)
            .WithMessage(_localizer?["Validation_InvalidWebUri"]?.Value.Replace("{0}", "Thumbnail web URI") ?? "Thumbnail web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.ThumbnailWebUri));

        // Same as above for the abstract file; only a non-blank value must be an absolute http or
        // https URL.
        RuleFor(x => x.AbstractFileWebUri)
            .Must(BeAValidUrl)
            .WithMessage(_localizer?["Validation_InvalidWebUri"]?.Value.Replace("{0}", "Abstract file web URI") ?? "Abstract file web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.AbstractFileWebUri));

        // SlideCount should be non-negative if provided
        RuleFor(x => x.SlideCount)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_SlideCountNegative"] ?? "Slide count cannot be negative.")
            .LessThanOrEqualTo(10000)
            .WithMessage(_localizer?["Validation_SlideCountTooHigh"] ?? "Slide count seems unreasonably high (max 10,000).")
            .When(x => x.SlideCount.HasValue);

        // Order should be non-negative if provided
        RuleFor(x => x.Order)
            .GreaterThanOrEqualTo(0)
            .WithMessage(_localizer?["Validation_OrderNonNegative"] ?? "Order must be a non-negative number.")
            .When(x => x.Order.HasValue);

        // Validate presentation duration if both start and end are provided
        RuleFor(x => x)
            .Must(presentation =>
            {
                // The outer When already guarantees both values, so this early return is a guard
                // only; it keeps the lambda correct if that condition is ever removed.
                if (!presentation.StartDateTime.HasValue || !presentation.EndDateTime.HasValue)
                    return true;

                // DateTimeOffset subtraction compares instants, so differing offsets cancel:
                // 10:00+02:00 to 09:30+00:00 is 1.5 hours, not a negative span.
                var duration = presentation.EndDateTime.Value - presentation.StartDateTime.Value;
                // Zero length fails here even though the earlier rule accepts End equal to Start,
                // so an equal pair passes one rule and fails this one. A span of exactly 12:00:00
                // passes; 12:00:01 fails.
                return duration.TotalSeconds > 0 && duration.TotalHours <= 12;
            })
            .WithMessage(_localizer?["Validation_DurationInvalid"] ?? "Presentation duration must be between 1 second and 12 hours.")
            .When(x => x.StartDateTime.HasValue && x.EndDateTime.HasValue);

        // Language should be reasonable length if provided
        RuleFor(x => x.Language)
            .MaximumLength(50)
            .WithMessage(_localizer?["Validation_LanguageMaxLength"] ?? "Language must not exceed 50 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Language));
    }

    /// <summary>
    /// Used by the three web URI rules; returns true for blank input and otherwise requires an
    /// absolute http or https URI.
    /// </summary>
    private bool BeAValidUrl(string? url)
    {
        // Each URL rule also skips blank input through its own When, so this branch only matters
        // if the method is reused without that condition.
        if (string.IsNullOrWhiteSpace(url))
            return true; // Empty is allowed

        // UriKind.Absolute rejects relative paths such as "/files/a.pptx", and the scheme test
        // then rejects absolute non-web forms such as "file:" or "ftp:" URIs.
        return Uri.TryCreate(url, UriKind.Absolute, out var result) &&
               (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
    }
}

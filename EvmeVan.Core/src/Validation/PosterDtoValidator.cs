using FluentValidation;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.Enums;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Validator for PosterDto using FluentValidation
/// </summary>
public class PosterDtoValidator : AbstractValidator<PosterDto>
{
    /// <summary>
    /// Rules run in the order they are declared, and FluentValidation keeps checking after a rule
    /// fails, so one poster can collect several messages. The start rule is skipped whenever a
    /// non-zero Unix start time is given, so a poster may pass with no StartDateTime at all.
    /// </summary>
    public PosterDtoValidator()
    {
        // Title is required and must not exceed 500 characters
        RuleFor(x => x.Title)
            .NotEmpty().WithMessage("Poster title is required.")
            .MaximumLength(500).WithMessage("Poster title must not exceed 500 characters.");

        // EventCode is required and must not exceed 50 characters
        RuleFor(x => x.EventCode)
            .NotEmpty().WithMessage("Event code is required.")
            .MaximumLength(50).WithMessage("Event code must not exceed 50 characters.");

        // SubTitle is optional but must not exceed 500 characters if provided
        RuleFor(x => x.SubTitle)
            .MaximumLength(500).WithMessage("Subtitle must not exceed 500 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.SubTitle));

        // Description must not exceed 5000 characters if provided
        RuleFor(x => x.Description)
            .MaximumLength(5000).WithMessage("Description must not exceed 5000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        // AbstractText must not exceed 10000 characters if provided
        RuleFor(x => x.AbstractText)
            .MaximumLength(10000).WithMessage("Abstract text must not exceed 10000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.AbstractText));

        // StartDateTime is required unless a non-zero Unix start time is set
        RuleFor(x => x.StartDateTime)
            .NotNull().WithMessage("Start date/time is required.")
            .When(x => !x.StartDateTimeUnixUTC.HasValue || x.StartDateTimeUnixUTC == 0);

        // EndDateTime must be after StartDateTime
        RuleFor(x => x.EndDateTime)
            .GreaterThanOrEqualTo(x => x.StartDateTime ?? DateTimeOffset.MinValue)
            .WithMessage("End date/time must be equal to or after the start date/time.")
            .When(x => x.EndDateTime.HasValue && x.StartDateTime.HasValue);

        // Format must be a valid FileFormat enum value if provided
        RuleFor(x => x.Format)
            .IsInEnum().WithMessage("Format must be a valid file format.")
            .When(x => x.Format.HasValue);

        // Platform must be a valid Platform enum value
        RuleFor(x => x.Platform)
            .IsInEnum().WithMessage("Platform must be a valid platform.");

        // Status must be a valid PresentationStatus enum value
        RuleFor(x => x.Status)
            .IsInEnum().WithMessage("Status must be a valid poster status.");

        // SessionId must not be empty if provided
        RuleFor(x => x.SessionId)
            .NotEmpty().WithMessage("Session ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.SessionId));

        // RoomId must not be empty if provided
        RuleFor(x => x.RoomId)
            .NotEmpty().WithMessage("Room ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.RoomId));

        // PresentationFileWebUri must be a valid URL, a site-relative path or a rooted local file
        // path (what ProcessFileUploadAsync stores) if provided
        RuleFor(x => x.PresentationFileWebUri)
            .Must(u => BeAValidUrl(u) || u!.StartsWith('/') || Path.IsPathRooted(u)).WithMessage("Poster file web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.PresentationFileWebUri));

        // ThumbnailWebUri must be a valid URL if provided
        RuleFor(x => x.ThumbnailWebUri)
            .Must(BeAValidUrl).WithMessage("Thumbnail web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.ThumbnailWebUri));

        // AbstractFileWebUri must be a valid URL if provided
        RuleFor(x => x.AbstractFileWebUri)
            .Must(BeAValidUrl).WithMessage("Abstract file web URI must be a valid URL.")
            .When(x => !string.IsNullOrWhiteSpace(x.AbstractFileWebUri));

        // SlideCount must be non-negative if provided
        RuleFor(x => x.SlideCount)
            .GreaterThanOrEqualTo(0).WithMessage("Slide count cannot be negative.")
            .LessThanOrEqualTo(10000).WithMessage("Slide count seems unreasonably high (max 10,000).")
            .When(x => x.SlideCount.HasValue);

        // Order must be non-negative if provided
        RuleFor(x => x.Order)
            .GreaterThanOrEqualTo(0).WithMessage("Order must be a non-negative number.")
            .When(x => x.Order.HasValue);

        // Duration constraint
        RuleFor(x => x)
            .Must(poster =>
            {
                // The same check sits in the When clause below, so this guard only matters if that
                // clause is removed. Without it, reading .Value on an unset time would throw.
                if (poster.StartDateTime.HasValue && poster.EndDateTime.HasValue)
                {
                    // Subtracting DateTimeOffset values compares the actual instants, so a start
                    // and end given in different UTC offsets still yield the real elapsed time.
                    var duration = poster.EndDateTime.Value - poster.StartDateTime.Value;
                    // The span must be strictly positive and at most 12 hours. For example, 09:00
                    // to 21:00 is exactly 12 hours and passes, but 09:00 to 21:00:01 fails. An end
                    // equal to the start passes the earlier end-after-start rule but fails here.
                    return duration.TotalSeconds > 0 && duration.TotalHours <= 12;
                }
                // If either time is missing there is no span to measure, so this rule does not
                // block the poster.
                return true;
            })
            .WithMessage("Poster duration must be between 1 second and 12 hours.")
            .When(x => x.StartDateTime.HasValue && x.EndDateTime.HasValue);

        // Language must not exceed 50 characters if provided
        RuleFor(x => x.Language)
            .MaximumLength(50).WithMessage("Language must not exceed 50 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Language));
    }

    /// <summary>
    /// Validates if a string is a valid URL
    /// </summary>
    private bool BeAValidUrl(string? url)
    {
        // Callers already skip blank values through When, but this guard keeps the helper usable
        // without that filter.
        if (string.IsNullOrWhiteSpace(url))
        {
            return true; // Null/empty URLs are allowed (optional fields)
        }

        return Uri.TryCreate(url, UriKind.Absolute, out var result)
               && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
    }
}

/*
 * Validates a session DTO with FluentValidation rules that are all registered in the constructor.
 * Title and event code are required and have length limits. A start time is required unless a
 * nonzero Unix start timestamp is supplied. Optional text fields are length-checked only when they
 * hold non-blank text. Colours must be '#' plus six hex digits. When both start and end are
 * present, the end may not precede the start and the span must run from just over zero up to 24
 * hours. Each rule reports its own message, so one DTO can return several failures.
 */
using FluentValidation;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Validator for SessionDto.
/// </summary>
public class SessionDtoValidator : AbstractValidator<SessionDto>
{
    public SessionDtoValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only titles. MaximumLength lets null
        // through, so a missing title yields only the "required" message, while a 501-character
        // title yields only the length message.
        RuleFor(x => x.Title)
            .NotEmpty()
                .WithMessage("Session title is required.")
            .MaximumLength(500)
                .WithMessage("Session title must not exceed 500 characters.");

        // The same pattern as the title, with a 50-character cap: NotEmpty catches a missing code
        // and MaximumLength catches an over-long one.
        RuleFor(x => x.EventCode)
            .NotEmpty()
                .WithMessage("Event code is required.")
            .MaximumLength(50)
                .WithMessage("Event code must not exceed 50 characters.");

        // StartDateTime is required if StartDateTimeUnixUTC is missing or 0
        RuleFor(x => x.StartDateTime)
            .NotNull()
                .WithMessage("Start date/time is required.")
            .When(x => !x.StartDateTimeUnixUTC.HasValue || x.StartDateTimeUnixUTC.Value == 0);

        // The When clause guarantees both values exist, so the MinValue fallback only satisfies
        // the nullable comparison. Example: a start of 10:00 and an end of 09:59 fails here, and
        // also fails the duration rule further down, giving two messages.
        RuleFor(x => x.EndDateTime)
            .GreaterThanOrEqualTo(x => x.StartDateTime ?? DateTimeOffset.MinValue)
                .WithMessage("End date/time must be equal to or after the start date/time.")
            .When(x => x.EndDateTime.HasValue && x.StartDateTime.HasValue);

        // Optional field validations
        RuleFor(x => x.SubTitle)
            .MaximumLength(500)
                .WithMessage("Subtitle must not exceed 500 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.SubTitle));

        RuleFor(x => x.Description)
            .MaximumLength(5000)
                .WithMessage("Description must not exceed 5000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        RuleFor(x => x.Theme)
            .MaximumLength(100)
                .WithMessage("Theme must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Theme));

        RuleFor(x => x.Topic)
            .MaximumLength(200)
                .WithMessage("Topic must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Topic));

        RuleFor(x => x.Type)
            .MaximumLength(100)
                .WithMessage("Session type must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Type));

        RuleFor(x => x.ModeratorLine1Title)
            .MaximumLength(200)
                .WithMessage("Moderator line 1 title must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.ModeratorLine1Title));

        RuleFor(x => x.ModeratorLine2Title)
            .MaximumLength(200)
                .WithMessage("Moderator line 2 title must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.ModeratorLine2Title));

        RuleFor(x => x.ModeratorLine3Title)
            .MaximumLength(200)
                .WithMessage("Moderator line 3 title must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.ModeratorLine3Title));

        RuleFor(x => x.RoomId)
            .NotEmpty()
                .WithMessage("Room ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.RoomId));

        RuleFor(x => x.ParentId)
            .NotEmpty()
                .WithMessage("Parent ID must be a valid GUID if provided.")
            .When(x => !string.IsNullOrWhiteSpace(x.ParentId));

        RuleFor(x => x.Speciality)
            .MaximumLength(100)
                .WithMessage("Speciality must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Speciality));

        RuleFor(x => x.Sponsor)
            .MaximumLength(200)
                .WithMessage("Sponsor must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Sponsor));

        // The anchored pattern accepts "#FF5733" or "#ff5733" but rejects "FF5733", "#FFF" and
        // "#FF5733 ". A null or whitespace-only colour skips the check entirely.
        RuleFor(x => x.Colour1)
            .Matches(@"^#[0-9A-Fa-f]{6}$")
                .WithMessage("Color 1 must be a valid hex color code (e.g., #FF5733).")
            .When(x => !string.IsNullOrWhiteSpace(x.Colour1));

        RuleFor(x => x.Colour2)
            .Matches(@"^#[0-9A-Fa-f]{6}$")
                .WithMessage("Color 2 must be a valid hex color code (e.g., #FF5733).")
            .When(x => !string.IsNullOrWhiteSpace(x.Colour2));

        // Session timing validation: duration must be positive and at most 24 hours
        RuleFor(x => x)
            .Must(session =>
            {
                // This repeats the rule's When condition, so the lambda never reads a missing
                // value even if the When clause changes.
                if (!session.StartDateTime.HasValue || !session.EndDateTime.HasValue)
                    return true;

                // Subtracting DateTimeOffset values compares UTC instants, so a start and end
                // written with different offsets still give the true span. Example: 10:00 to 10:00
                // gives 0 seconds and fails, 10:00 to 10:00 the next day gives exactly 24 hours
                // and passes, and one second more fails. An equal start and end passes the earlier
                // ordering rule but fails here.
                var duration = session.EndDateTime.Value - session.StartDateTime.Value;

                // Duration must be greater than 0 (can't end before or at start) and not exceed 24 hours
                return duration.TotalSeconds > 0 && duration.TotalHours <= 24;
            })
                .WithMessage("Session duration must be between 1 second and 24 hours.")
            .When(x => x.StartDateTime.HasValue && x.EndDateTime.HasValue);

        // Order field validation
        RuleFor(x => x.Order)
            .GreaterThanOrEqualTo(0)
                .WithMessage("Order must be a non-negative number.")
            .When(x => x.Order.HasValue);
    }
}

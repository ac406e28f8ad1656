/*
 * Checks a room record with FluentValidation before it is used. Title and event code are required
 * and capped in length. Location, description and computer name are checked only for length, and
 * only when they hold non-blank text. Capacity is range-checked only when a value is present.
 */
using FluentValidation;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Validator for RoomDto to ensure data integrity and business rules
/// </summary>
public class RoomDtoValidator : AbstractValidator<RoomDto>
{
    public RoomDtoValidator()
    {
        RuleFor(x => x.Title)
            .NotEmpty().WithMessage("Room title is required.")
            .MaximumLength(200).WithMessage("Room title must not exceed 200 characters.");

        RuleFor(x => x.EventCode)
            .NotEmpty().WithMessage("Event code is required.")
            .MaximumLength(50).WithMessage("Event code must not exceed 50 characters.");

        // A null, empty or whitespace-only location skips the length check, so only real text is
        // measured.
        RuleFor(x => x.Location)
            .MaximumLength(500).WithMessage("Location must not exceed 500 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Location));

        RuleFor(x => x.Description)
            .MaximumLength(2000).WithMessage("Description must not exceed 2000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Description));

        // The When covers both bounds, so a null capacity passes. A value of 0 passes, -1 fails
        // the lower bound, and 100001 fails the upper bound.
        RuleFor(x => x.Capacity)
            .GreaterThanOrEqualTo(0).WithMessage("Capacity must be zero or greater.")
            .LessThanOrEqualTo(100000).WithMessage("Capacity seems unreasonably high (max 100,000).")
            .When(x => x.Capacity.HasValue);

        RuleFor(x => x.ComputerName)
            .MaximumLength(100).WithMessage("Computer name must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.ComputerName));
    }
}

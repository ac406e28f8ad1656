using FluentValidation;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Validator for PersonDto.
/// </summary>
public class PersonDtoValidator : AbstractValidator<PersonDto>
{
    /// <summary>
    /// A blank Email passes: PersonService fills in a placeholder after validation. Optional
    /// fields are checked only when they hold non-whitespace.
    /// </summary>
    public PersonDtoValidator()
    {
        // A person needs at least one name part; either one alone is enough.
        RuleFor(x => x)
            .Must(person => !string.IsNullOrWhiteSpace(person.FirstName) || !string.IsNullOrWhiteSpace(person.LastName))
            .WithMessage("First name or last name is required.");

        RuleFor(x => x.FirstName)
            .MaximumLength(200).WithMessage("First name must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.FirstName));

        RuleFor(x => x.LastName)
            .MaximumLength(200).WithMessage("Last name must not exceed 200 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.LastName));

        RuleFor(x => x.Email)
            .EmailAddress().WithMessage("Email must be a valid email address.")
            .MaximumLength(256).WithMessage("Email must not exceed 256 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Email));

        RuleFor(x => x.Email2)
            .EmailAddress().WithMessage("Email 2 must be a valid email address.")
            .When(x => !string.IsNullOrWhiteSpace(x.Email2));

        RuleFor(x => x.Email3)
            .EmailAddress().WithMessage("Email 3 must be a valid email address.")
            .When(x => !string.IsNullOrWhiteSpace(x.Email3));
    }
}

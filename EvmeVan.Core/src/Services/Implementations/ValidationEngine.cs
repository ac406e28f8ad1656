/*
 * Turns one mapped import row into a list of ImportRowError. Cells are read through Get, the two
 * date cells go through ImportService.TryParseFlexibleDate, and the trimmed entity type picks
 * which validator receives a freshly built DTO. The mapping engine's warnings and the validator's
 * failures are then merged into one list. The five validators are either injected or created as
 * the project's own validator classes, and they are held for the engine's lifetime.
 */
using FluentValidation;
using EvmeVan.Core.DTOs;
using EvmeVan.Core.DTOs.Import;
using EvmeVan.Core.Validation;

namespace EvmeVan.Core.Services.Implementations;

/// <summary>
/// Validates a mapped import row by building the DTO its entity type is saved as and running that
/// type's FluentValidation validator. A start time that is blank or does not parse is taken as the
/// Unix epoch, as the import stores it. Types without a validator (Event) pass unchecked.
/// </summary>
public class ValidationEngine : IValidationEngine
{
    /// <summary>
    /// One validator per entity type that has a DTO here; the constructor guarantees none of these
    /// fields is null.
    /// </summary>
    private readonly IValidator<SessionDto> _sessionValidator;
    private readonly IValidator<RoomDto> _roomValidator;
    private readonly IValidator<PresentationDto> _presentationValidator;
    private readonly IValidator<PosterDto> _posterValidator;
    private readonly IValidator<PersonDto> _personValidator;

    public ValidationEngine(
        IValidator<SessionDto>? sessionValidator = null,
        IValidator<RoomDto>? roomValidator = null,
        IValidator<PresentationDto>? presentationValidator = null,
        IValidator<PosterDto>? posterValidator = null,
        IValidator<PersonDto>? personValidator = null)
    {
        // Any validator not supplied falls back to the matching class from
        // EvmeVan.Core.Validation, so calling the constructor with no arguments still gives a
        // working engine.
        _sessionValidator = sessionValidator ?? new SessionDtoValidator();
        _roomValidator = roomValidator ?? new RoomDtoValidator();
        _presentationValidator = presentationValidator ?? new PresentationDtoValidator();
        _posterValidator = posterValidator ?? new PosterDtoValidator();
        _personValidator = personValidator ?? new PersonDtoValidator();
    }

    /// <inheritdoc />
    public async Task<List<ImportRowError>> ValidateRowAsync(string entityType, MappedRow row, string eventCode)
    {
        // The row's own EventCode cell wins over the eventCode argument. A blank or whitespace
        // cell counts as absent, because Get returns null for it.
        var rowEventCode = Get(row, "EventCode") ?? eventCode;
        // Only the start falls back to the epoch. For example, an empty StartDateTime gives
        // 1970-01-01T00:00:00+00:00, while an empty or unparsable EndDateTime stays null.
        var start = ImportService.TryParseFlexibleDate(Get(row, "StartDateTime")) ?? DateTimeOffset.UnixEpoch;
        var end = ImportService.TryParseFlexibleDate(Get(row, "EndDateTime"));

        // The match is case-sensitive after trimming: " Room " selects the room validator, but
        // "room" falls to the default arm. For a Room row, a Capacity cell such as "50 seats"
        // fails int.TryParse and becomes null. For a Person row, a missing Email becomes
        // string.Empty, which PersonDtoValidator skips.
        FluentValidation.Results.ValidationResult? result = entityType.Trim() switch
        {
            "Session" => await _sessionValidator.ValidateAsync(new SessionDto
            {
                Title = Get(row, "Title"), EventCode = rowEventCode, SubTitle = Get(row, "SubTitle"),
                Description = Get(row, "Description"), ExternalId = Get(row, "ExternalId"), RoomId = Get(row, "RoomId"),
                StartDateTime = start, EndDateTime = end
            }),
            "Room" => await _roomValidator.ValidateAsync(new RoomDto
            {
                Title = Get(row, "Title"), EventCode = rowEventCode,
                Capacity = int.TryParse(Get(row, "Capacity"), out var capacity) ? capacity : null
            }),
            "Presentation" => await _presentationValidator.ValidateAsync(new PresentationDto
            {
                Title = Get(row, "Title"), EventCode = rowEventCode, SubTitle = Get(row, "SubTitle"),
                Description = Get(row, "Description"), AbstractText = Get(row, "AbstractText"),
                StartDateTime = start, EndDateTime = end
            }),
            "Poster" => await _posterValidator.ValidateAsync(new PosterDto
            {
                Title = Get(row, "Title"), EventCode = rowEventCode, SubTitle = Get(row, "SubTitle"),
                Description = Get(row, "Description"), AbstractText = Get(row, "AbstractText"),
                StartDateTime = start, EndDateTime = end
            }),
            "Person" => await _personValidator.ValidateAsync(new PersonDto
            {
                FirstName = Get(row, "FirstName"), LastName = Get(row, "LastName"), Email = Get(row, "Email") ?? string.Empty,
                Title = Get(row, "Title"), Organisation = Get(row, "Organisation"), Country = Get(row, "Country"),
                Mobile = Get(row, "Mobile"), ExternalId = Get(row, "ExternalId")
            }),
            _ => null
        };

        // Mapping warnings are added first, so they always come before any validator failures in
        // the returned list.
        var errors = new List<ImportRowError>();
        // Warnings the mapping engine raised (failed transforms) travel with the row.
        errors.AddRange(row.Warnings.Select(w => new ImportRowError { Message = w, Severity = "Warning" }));
        // An unmatched entity type returns only the mapping warnings, which may be an empty list.
        if (result is null) return errors;

        // Each failure's PropertyName becomes Field; mapping warnings have no Field.
        // FluentValidation's Error maps to "Error", and both Warning and Info map to "Warning".
        errors.AddRange(result.Errors.Select(e => new ImportRowError
        {
            Field = e.PropertyName,
            Message = e.ErrorMessage,
            Severity = e.Severity == Severity.Error ? "Error" : "Warning"
        }));
        return errors;
    }

    /// <summary>
    /// Returns null for a missing key or a whitespace-only value. Non-blank values are returned
    /// untrimmed.
    /// </summary>
    private static string? Get(MappedRow row, string field) =>
        row.Fields.TryGetValue(field, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}

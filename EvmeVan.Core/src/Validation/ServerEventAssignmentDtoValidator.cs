/*
 * Validates one server-to-event assignment with FluentValidation. Field rules come first: required
 * codes, length caps, an uppercase-only event code pattern, and fixed word lists for role, sync
 * direction and sync status. Whole-object rules then tie together the active flag, the unassigned
 * timestamp, the role and three permission flags. Errors from every rule are gathered into one
 * result.
 */
using FluentValidation;
using EvmeVan.Core.DTOs;

namespace EvmeVan.Core.Validation;

/// <summary>
/// Validator for ServerEventAssignmentDto to ensure data integrity and business rules
/// </summary>
public class ServerEventAssignmentDtoValidator : AbstractValidator<ServerEventAssignmentDto>
{
    /// <summary>
    /// The first two whole-object rules together require IsActive to be true exactly when
    /// UnassignedAt is null. An inactive Primary assignment can never pass, because inactive
    /// forbids create and sync while Primary requires both. A ReadOnly assignment may still keep
    /// sync permission.
    /// </summary>
    public ServerEventAssignmentDtoValidator()
    {
        RuleFor(x => x.ServerCode)
            .NotEmpty().WithMessage("Server code is required.")
            .MaximumLength(50).WithMessage("Server code must not exceed 50 characters.");

        // The pattern is case-sensitive and anchored at both ends. "EV-01" passes, while "ev-01"
        // or "EV 01" fails.
        RuleFor(x => x.EventCode)
            .NotEmpty().WithMessage("Event code is required.")
            .MaximumLength(50).WithMessage("Event code must not exceed 50 characters.")
            .Matches("^[A-Z0-9_-]+$")
            .WithMessage("Event code must contain only uppercase letters, numbers, hyphens, and underscores.");

        // The comparison is exact and case-sensitive, so "primary" fails. An empty role fails both
        // NotEmpty and Must, giving two messages.
        RuleFor(x => x.Role)
            .NotEmpty().WithMessage("Role is required.")
            .Must((role) => role == "Primary" || role == "Backup" || role == "ReadOnly")
            .WithMessage("Role must be one of: Primary, Backup, ReadOnly.");

        RuleFor(x => x.AssignedBy)
            .MaximumLength(100).WithMessage("Assigned by must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.AssignedBy));

        RuleFor(x => x.UnassignedBy)
            .MaximumLength(100).WithMessage("Unassigned by must not exceed 100 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.UnassignedBy));

        // The When already removes null and blank values, so any other value must match one of the
        // three words exactly.
        RuleFor(x => x.LastSyncDirection)
            .Must((direction) => direction == null || direction == "Push" || direction == "Pull" || direction == "Bidirectional")
            .WithMessage("Last sync direction must be one of: Push, Pull, Bidirectional.")
            .When(x => !string.IsNullOrWhiteSpace(x.LastSyncDirection));

        // As with sync direction, blank values are skipped and any other value must match one of
        // the four status words exactly, including case.
        RuleFor(x => x.SyncStatus)
            .Must((status) => status == null || status == "Success" || status == "Failed" || status == "InProgress" || status == "Pending")
            .WithMessage("Sync status must be one of: Success, Failed, InProgress, Pending.")
            .When(x => !string.IsNullOrWhiteSpace(x.SyncStatus));

        // Blank notes are not checked, and longer text is capped at 2000 characters.
        RuleFor(x => x.Notes)
            .MaximumLength(2000).WithMessage("Notes must not exceed 2000 characters.")
            .When(x => !string.IsNullOrWhiteSpace(x.Notes));

        // Business logic: If a server is not active, it should be unassigned
        RuleFor(x => x)
            .Must(assignment => assignment.IsActive || assignment.UnassignedAt.HasValue)
            .WithMessage("Inactive assignments must have an unassigned timestamp.");

        // Business logic: Active assignments should not have an unassigned timestamp
        RuleFor(x => x)
            .Must(assignment => !assignment.IsActive || !assignment.UnassignedAt.HasValue)
            .WithMessage("Active assignments cannot have an unassigned timestamp.");

        // Business logic: If unassigned, the timestamp should be after assigned timestamp
        RuleFor(x => x)
            .Must(assignment => !assignment.UnassignedAt.HasValue || assignment.UnassignedAt.Value >= assignment.AssignedAt)
            .WithMessage("Unassigned timestamp must be after or equal to assigned timestamp.")
            .When(x => x.UnassignedAt.HasValue);

        // Business logic: Inactive assignments should not have any active permissions
        RuleFor(x => x)
            .Must(assignment => assignment.IsActive || (!assignment.CanCreateEntities && !assignment.CanSyncEntities && !assignment.CanDeleteEntities))
            .WithMessage("Inactive assignments cannot have create, sync, or delete permissions.");

        // Business logic: ReadOnly role should not have create or delete permissions
        RuleFor(x => x)
            .Must(assignment => assignment.Role != "ReadOnly" || (!assignment.CanCreateEntities && !assignment.CanDeleteEntities))
            .WithMessage("ReadOnly role cannot have create or delete permissions.");

        // Business logic: Primary role should have create and sync permissions enabled
        RuleFor(x => x)
            .Must(assignment => assignment.Role != "Primary" || 
                               (assignment.CanCreateEntities && assignment.CanSyncEntities))
            .WithMessage("Primary role should have create and sync permissions enabled.");
    }
}

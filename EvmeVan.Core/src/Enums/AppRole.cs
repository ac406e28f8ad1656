namespace EvmeVan.Core.Enums;

/// <summary>
/// Role of a user within the application
/// </summary>
public enum AppRole
{
    /// <summary>
    /// There is no zero member, so default(AppRole) is not a named role.
    /// </summary>
    Admin = 1,
    Staff = 2,
    Client = 3,
    Participant = 4
}

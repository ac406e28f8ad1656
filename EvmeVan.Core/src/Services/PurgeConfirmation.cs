namespace EvmeVan.Core.Services;

/// <summary>
/// What the client must send for a purge to proceed.
/// </summary>
public record PurgeConfirmation(string ConfirmationText, string RequestedBy, bool AcceptLargePurge = false);

/// <summary>
/// Thrown when a purge request is refused.
/// </summary>
public class PurgeRefusedException(string message) : Exception(message);

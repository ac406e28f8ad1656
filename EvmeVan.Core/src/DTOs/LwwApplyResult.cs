namespace EvmeVan.Core.DTOs;

/// <summary>
/// Outcome of applying a change notification field by field, last writer wins.
/// </summary>
public class LwwApplyResult
{
}

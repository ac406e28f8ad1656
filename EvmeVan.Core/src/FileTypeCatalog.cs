namespace EvmeVan.Core;

/// <summary>
/// File extensions grouped by kind, with the leading dot as Path.GetExtension returns it.
/// </summary>
public static class FileTypeCatalog
{
    /// <summary>
    /// Presentation files: PowerPoint, OpenDocument, Keynote and PDF. Matching ignores case.
    /// </summary>
    public static IReadOnlySet<string> Presentations { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".ppt", ".pptx", ".pptm", ".pot", ".potx", ".pps", ".ppsx",
        ".odp", ".otp", ".key", ".pdf",
    };
}

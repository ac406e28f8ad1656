namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Validates absolute paths against a whitelist of allowed roots so the
/// server browser can't be coerced into listing arbitrary system locations.
/// </summary>
public static class FilePathGuard
{
    public static string Validate(string candidate, IReadOnlyCollection<string> allowedRoots)
    {
        if (string.IsNullOrWhiteSpace(candidate))
            throw new ArgumentException("Path is empty.", nameof(candidate));

        // UNC paths in either slash style are rejected before normalisation, so GetFullPath never
        // touches a network share.
        if (candidate.StartsWith(@"\\", StringComparison.Ordinal) ||
            candidate.StartsWith("//", StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Network paths are not browsable.");

        if (!Path.IsPathRooted(candidate))
            throw new UnauthorizedAccessException("Relative paths are not browsable.");

        // Normalising resolves "..", so "C:\\Allowed\\..\\Windows" is checked as "C:\\Windows".
        var full = Path.GetFullPath(candidate);

        foreach (var root in allowedRoots)
        {
            var rootFull = Path.GetFullPath(root);
            // The prefix test requires a separator after the root, so root "D:\\Data" does not
            // admit "D:\\Database".
            var rootWithSep = rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full.Equals(rootFull, StringComparison.OrdinalIgnoreCase) ||
                full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
                return full;
        }

        throw new UnauthorizedAccessException("Path is outside the browsable drives: " + candidate);
    }
}

using System.Globalization;
using System.Text;

namespace EvmeVan.Core.Services.Helpers;

/// <summary>
/// Email helpers for person records.
/// </summary>
public static class EmailHelper
{
    /// <summary>
    /// Domain of generated addresses; ".invalid" is reserved (RFC 2606), so no mail is ever sent to it.
    /// </summary>
    private const string PlaceholderDomain = "noemail.invalid";

    /// <summary>
    /// Returns the given email trimmed, or, when it is blank, a placeholder built from the name
    /// (e.g. "jane.doe.1a2b3c4d@noemail.invalid"). The random suffix keeps two people of the same
    /// name from colliding on the unique email check.
    /// </summary>
    public static string EnsureEmail(string? email, string? firstName, string? lastName)
    {
        if (!string.IsNullOrWhiteSpace(email))
            return email.Trim();

        var name = string.Join(".", new[] { Clean(firstName), Clean(lastName) }.Where(p => p.Length > 0));
        if (name.Length == 0)
            name = "person";

        return $"{name}.{Guid.NewGuid().ToString("N")[..8]}@{PlaceholderDomain}";
    }

    // Lower-case ASCII letters and digits only; accents are stripped ("Zoë" → "zoe").
    private static string Clean(string? part)
    {
        if (string.IsNullOrWhiteSpace(part))
            return string.Empty;

        var sb = new StringBuilder();
        foreach (var c in part.Normalize(NormalizationForm.FormD).ToLowerInvariant())
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                continue;
            if (char.IsAsciiLetterOrDigit(c))
                sb.Append(c);
        }
        return sb.ToString();
    }
}

namespace EvmeVan.Client.Core.Services;

/// <summary>
/// Presentation-layer formatting of a build's release notes: a short summary
/// from the first line's branch= and config= tokens, and the commit message
/// on the lines that follow.
/// </summary>
public static class ReleaseNoteFormat
{
    public static string BuildSummary(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return string.Empty;

        var firstLine = FirstLine(notes);
        var tokens = firstLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // The StartsWith here is culture-sensitive, and only the first matching token counts.
        var branch = tokens.FirstOrDefault(t => t.StartsWith("branch="))?.Substring("branch=".Length);
        var config = tokens.FirstOrDefault(t => t.StartsWith("config="))?.Substring("config=".Length);

        // With neither token present, the first line is shown, cut to 40 characters plus an
        // ellipsis.
        if (branch is null && config is null)
            return firstLine.Length <= 40 ? firstLine : firstLine[..40] + "…";

        // An empty value such as "branch=" is left out, so the result may hold only one part or be
        // empty.
        return string.Join(" · ", new[] { branch, config }.Where(s => !string.IsNullOrEmpty(s)));
    }

    public static string? CommitMessage(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
            return null;

        var newlineIndex = notes.IndexOf('\n');
        if (newlineIndex < 0)
            return null;

        // Lines are split on '\n' with every '\r' removed, so CRLF and LF notes give the same
        // text.
        var message = notes[(newlineIndex + 1)..].Replace("\r", string.Empty).Trim();
        return message.Length == 0 ? null : message;
    }

    /// <summary>First maxLines lines of the commit body, hard-capped at maxChars
    /// so a pathological single-line body can't blow out the panel layout.</summary>
    public static string CommitMessageExcerpt(string? notes, int maxLines = 6, int maxChars = 300)
    {
        var message = CommitMessage(notes);
        if (message is null)
            return string.Empty;

        var lines = message.Split('\n');
        var taken = string.Join('\n', lines.Take(maxLines));

        // The character cap is checked after the line cap, so a long single line still ends in one
        // ellipsis.
        if (taken.Length > maxChars)
            return taken[..maxChars] + "…";

        // The "\n…" marker shows that lines were dropped, e.g. 8 lines with maxLines 6 shows 6 and
        // then the marker.
        return lines.Length <= maxLines ? taken : taken + "\n…";
    }

    private static string FirstLine(string notes)
    {
        var newlineIndex = notes.IndexOf('\n');
        var line = newlineIndex < 0 ? notes : notes[..newlineIndex];
        return line.TrimEnd('\r');
    }
}

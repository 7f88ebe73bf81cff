using Lanrera.Windows.Imap;
using Lanrera.Windows.Models;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// What a mail list row shows, worked out from the row alone: the sender (or recipients) line,
/// the subject split into title and snippet, the sent mark, the search highlight spans and where
/// the second line's labels sit.
/// </summary>
public static class MailRowDisplay
{
    /// <summary>The sender line's text, and whether the search keyword is highlighted in it.</summary>
    public readonly record struct SenderLineText(string? Text, bool Highlight);

    /// <summary>A subject as shown: the title on the first line, the rest as the snippet.</summary>
    public readonly record struct SubjectParts(string Title, string Snippet);

    /// <summary>Where the second line's labels end (their right edge).</summary>
    public readonly record struct LinesLayout(double LabelsRight);

    private const string SubjectSeparator = " - ";
    private const double LabelsGap = 8;

    /// <summary>The contact directory's name for an address (set once the directory exists).</summary>
    public static Func<string, string?>? ContactNameLookup { get; set; }

    /// <summary>The directory's name for the address, else the name the mail carries, else the address.</summary>
    public static string? ContactName(string? email, string? fallbackName)
    {
        if (!string.IsNullOrWhiteSpace(email) && ContactNameLookup?.Invoke(email.Trim()) is { Length: > 0 } known)
            return known;
        return !string.IsNullOrWhiteSpace(fallbackName) ? fallbackName : email;
    }

    /// <summary>
    /// The sender's name, or in a recipients view (sent, drafts) the recipients' names joined by ", ".
    /// </summary>
    public static SenderLineText SenderLine(IMailRow row, bool showsRecipients)
    {
        string? text = null;
        if (showsRecipients && row is EmailEntity { ToRecipients: { Length: > 0 } to })
        {
            var names = to.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(a => ContactName(a, null))
                .Where(n => !string.IsNullOrEmpty(n));
            text = string.Join(", ", names);
        }
        if (string.IsNullOrEmpty(text)) text = ContactName(row.Email, row.Sender);
        return new SenderLineText(text, !string.IsNullOrEmpty(text));
    }

    /// <summary>"**Title** - snippet" → ("Title", "snippet"); a subject without " - " is all title.</summary>
    public static SubjectParts SplitSubject(string? subject)
    {
        var s = (subject ?? string.Empty).Replace("**", string.Empty);
        int idx = s.IndexOf(SubjectSeparator, StringComparison.Ordinal);
        return idx < 0
            ? new SubjectParts(s.Trim(), string.Empty)
            : new SubjectParts(s[..idx].Trim(), s[(idx + SubjectSeparator.Length)..].Trim());
    }

    /// <summary>A row counts as sent when its folder role or its inbox type says so.</summary>
    public static bool IsSent(IMailRow row)
        => GraphFolderRole.HasRoleToken(row.FolderRole, "sent") || GraphFolderRole.HasRoleToken(row.InboxType, "sent");

    /// <summary>
    /// Every case-insensitive hit of the keyword's words in the text, in order, overlapping hits merged.
    /// </summary>
    public static IReadOnlyList<TextSpan> HighlightSpans(string text, string? keyword)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrWhiteSpace(keyword)) return Array.Empty<TextSpan>();
        var hits = new List<TextSpan>();
        foreach (var token in keyword.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            for (int at = text.IndexOf(token, StringComparison.OrdinalIgnoreCase); at >= 0;
                 at = text.IndexOf(token, at + token.Length, StringComparison.OrdinalIgnoreCase))
                hits.Add(new TextSpan(at, token.Length));
        }
        if (hits.Count == 0) return hits;
        hits.Sort((a, b) => a.Start.CompareTo(b.Start));
        var merged = new List<TextSpan> { hits[0] };
        foreach (var h in hits.Skip(1))
        {
            var last = merged[^1];
            if (h.Start <= last.End) merged[^1] = new TextSpan(last.Start, Math.Max(last.End, h.End) - last.Start);
            else merged.Add(h);
        }
        return merged;
    }

    /// <summary>
    /// The labels follow the snippet after a gap, but never run past the chip (or the row's end).
    /// </summary>
    public static LinesLayout LayoutLines(double width, double? capsuleLeft, double? chipLeft,
        double subjectWidth, double snippetWidth, double labelsWidth)
        => new(Math.Min(snippetWidth + LabelsGap + labelsWidth, chipLeft ?? width));
}

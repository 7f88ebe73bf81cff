using System.Collections.Generic;
using System.Text.RegularExpressions;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Builds the draft payload a compose node writes: the subject taken from the raw text, the
/// HTML and plain-text bodies derived from the body text, and the recipients, attachments and
/// threading ids passed in.
/// </summary>
public static class BuildDraftPayloadTool
{
    /// <summary>
    /// The subject from the raw text: a leading @**Subject line**@ yields its bold content;
    /// otherwise the text before the first @" - "@ is used.
    /// </summary>
    public static string ExtractSubject(string raw)
    {
        string trimmed = raw.Trim();
        // The bold match runs on the trimmed text, so leading whitespace does not stop a "**...**"
        // title from matching.
        Match m = BoldTitleRegex.Match(trimmed);
        if (m.Success)
        {
            return m.Groups[1].Value.Trim();
        }

        // Without a bold title, text without " - " is returned whole, trimmed; e.g. "Invoice -
        // March" gives "Invoice".
        return trimmed.Split(" - ")[0].Trim();
    }

    /// <summary>
    /// Convert a newlined plain-text body to HTML; a body containing both @<@ and @>@ passes
    /// through untouched.
    /// </summary>
    public static string DerivedHtml(string body)
    {
        // Any body containing both angle brackets is taken as HTML already, so its newlines are
        // not converted.
        if (body.Contains('<') && body.Contains('>'))
        {
            return body;
        }

        // Only "\n" becomes "<br>"; with "\r\n" line ends a "\r" stays before each break.
        return "<p>" + body.Replace("\n", "<br>") + "</p>";
    }

    /// <summary>
    /// The plain-text form of the body, stripped of markup by <see cref="HTMLTool"/>.
    /// </summary>
    public static string DerivedPlain(string body) => HTMLTool.Strip(body, HtmlStripOptions.PlainText);

    /// <summary>
    /// Assemble the draft payload: subject + HTML and plain bodies + recipients + attachments
    /// + in-reply-to id + thread id + reference token. Cc and Bcc are empty.
    /// </summary>
    public static WorkflowDraftPayload Build(
        string rawSubject,
        string body,
        IReadOnlyList<string> recipients,
        IReadOnlyList<string>? attachmentPaths = null,
        long? threadId = null,
        string? inReplyToRfc = null,
        string? referenceToken = null)
    {
        IReadOnlyList<string> to = recipients;
        string cc = string.Empty;
        string bcc = string.Empty;
        string subject = ExtractSubject(rawSubject);
        string html = DerivedHtml(body);
        string plain = DerivedPlain(body);
        // Null attachments become an empty list so the payload never carries null.
        IReadOnlyList<string> attachments = attachmentPaths ?? System.Array.Empty<string>();
        string? replyId = inReplyToRfc;
        // A zero thread id means no thread.
        long? thread = threadId is 0L ? null : threadId;
        return new WorkflowDraftPayload(to, cc, bcc, subject, html, plain, attachments, replyId, thread, referenceToken);
    }

    /// <summary>
    /// Matches a leading bold title @**...**@.
    /// </summary>
    private static readonly Regex BoldTitleRegex = new(@"^\*\*(.*?)\*\*", RegexOptions.Compiled);
}

/// <summary>
/// The draft payload: recipients, subject, HTML and plain bodies, attachments and threading ids.
/// </summary>
public sealed record WorkflowDraftPayload(
    IReadOnlyList<string> To, string Cc, string Bcc, string SubjectTyped, string Html, string Plain,
    IReadOnlyList<string> Attachments, string? InReplyToRFC, long? ThreadId, string? ReferenceToken);

/*
 * Parses an RFC 822 message with MimeKit into a ParsedEmail. The result holds the HTML body after
 * tag and attribute filtering, the plain text body, the attachment parts and the MimeMessage
 * itself. The byte overload loads the message from memory and defers to the MimeMessage overload,
 * and SanitizeHtml relies on IsScriptUri to judge attribute values.
 */
using HtmlAgilityPack;
using MimeKit;

namespace Lanrera.Windows.EmailLogic;

public sealed class EmailParser
{
    public ParsedEmail Parse(byte[] rawRfc822)
    {
        using var stream = new MemoryStream(rawRfc822);
        var message = MimeMessage.Load(stream);
        return Parse(message);
    }

    public ParsedEmail Parse(MimeMessage message)
    {
        var htmlSource = message.HtmlBody;
        var plain = message.TextBody;
        var html = htmlSource is null ? null : SanitizeHtml(htmlSource);

        // Only MimePart attachments are kept, so attached messages are skipped. A missing file
        // name becomes "attachment", and IsInline is true only for an inline disposition.
        ParsedAttachment[]? attachments = message.Attachments
            ?.OfType<MimePart>()
            .Select(p => new ParsedAttachment(
                FileName: p.FileName ?? "attachment",
                MimeType: p.ContentType?.MimeType,
                ContentId: p.ContentId,
                IsInline: p.ContentDisposition?.Disposition == ContentDisposition.Inline,
                Part: p))
            .ToArray();

        attachments ??= Array.Empty<ParsedAttachment>();

        return new ParsedEmail(html, plain, attachments, message);
    }

    private static string SanitizeHtml(string html)
    {
        var doc = new HtmlDocument();
        doc.LoadHtml(html);

        // Matching elements are removed together with their contents. ToList snapshots the
        // selection before removal, and a null from SelectNodes (no match) becomes an empty
        // sequence.
        foreach (var node in doc.DocumentNode.SelectNodes("//script|//object|//embed|//iframe|//meta|//base|//form|//link")?.ToList() ?? Enumerable.Empty<HtmlNode>())
        {
            node.Remove();
        }

        foreach (var node in doc.DocumentNode.SelectNodes("//*[@*]")?.ToList() ?? Enumerable.Empty<HtmlNode>())
        {
            foreach (var attr in node.Attributes.ToList())
            {
                // Attributes whose names start with "on", in any letter case, are removed first.
                // After that, any attribute whose decoded value is a script-style URI is removed.
                if (attr.Name.StartsWith("on", StringComparison.OrdinalIgnoreCase))
                {
                    node.Attributes.Remove(attr);
                    continue;
                }

                if (IsScriptUri(attr.DeEntitizeValue))
                {
                    node.Attributes.Remove(attr);
                }
            }
        }

        using var writer = new StringWriter();
        doc.Save(writer);
        return writer.ToString();
    }

    private static bool IsScriptUri(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }

        // Characters at or below space are dropped before the prefix checks, so " java script:x"
        // becomes "javascript:x" and matches. "data:image/png;..." passes, while
        // "data:text/html,..." matches.
        var compact = new string(value.Where(c => c > ' ').ToArray());
        return compact.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || compact.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase)
            || (compact.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                && !compact.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record ParsedEmail(
    string? Html,
    string? Plain,
    ParsedAttachment[] Attachments,
    MimeMessage Raw);

public sealed record ParsedAttachment(
    string FileName,
    string? MimeType,
    string? ContentId,
    bool IsInline,
    MimePart Part);

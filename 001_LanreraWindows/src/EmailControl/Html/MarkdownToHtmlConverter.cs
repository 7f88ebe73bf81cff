/*
 * Converts a small Markdown subset into inline-styled HTML in one pass over the lines with a
 * cursor. Each line is tested in a fixed order: blank, fenced code, table, rule, headings, quote,
 * bullet, numbered item, and finally plain paragraph text. Any block start first flushes the
 * pending paragraph and list buffers. Inline spans go through ConvertInline, which escapes literal
 * text and emits links only for http, https or mailto URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.EmailControl.Html;

public static class MarkdownToHtmlConverter
{
    /// <summary>
    /// Matches the number, the dot and the following whitespace, so the length of the match can be
    /// cut off the item text.
    /// </summary>
    private static readonly Regex OrderedItemRegex = new(@"^\d+\.\s+", RegexOptions.Compiled);

    /// <summary>
    /// The alternatives are tried left to right at each position, so '**' is read as bold before
    /// single-star italic. The lazy groups end at the first closing marker, and spans don't nest
    /// because inner text is escaped rather than parsed again.
    /// </summary>
    private static readonly Regex InlineRx = new(
        @"(\*\*(?<bold>.+?)\*\*)|(\*(?<italic>.+?)\*)|(`(?<code>.+?)`)|(~~(?<strike>.+?)~~)|(\[(?<linktext>.+?)\]\((?<linkurl>.+?)\))",
        RegexOptions.Compiled);

    public static string Convert(string markdown)
    {
        if (string.IsNullOrEmpty(markdown))
            return string.Empty;

        // Line endings are changed to '\n' before splitting, so CRLF and CR-only text split the
        // same way.
        var normalized = markdown.Replace("\r\n", "\n").Replace("\r", "\n");
        var lines = normalized.Split('\n');
        var sb = new StringBuilder();
        var i = 0;

        // Consecutive text lines collect here and become one <p> joined by <br/>. List items
        // collect separately, and listOrdered decides which tag wraps them.
        var paragraph = new List<string>();
        var listItems = new List<string>();
        var listOrdered = false;

        void FlushParagraph()
        {
            if (paragraph.Count == 0) return;
            var content = string.Join("<br/>", paragraph.Select(ConvertInline));
            sb.Append($"<p>{content}</p>");
            paragraph.Clear();
        }

        void FlushList()
        {
            if (listItems.Count == 0) return;
            var tag = listOrdered ? "ol" : "ul";
            sb.Append($"<{tag} style=\"margin:0.4em 0; padding-left:1.4em;\">");
            foreach (var item in listItems) sb.Append($"<li>{item}</li>");
            sb.Append($"</{tag}>");
            listItems.Clear();
        }

        while (i < lines.Length)
        {
            var line = lines[i];
            var trimmed = line.Trim();

            // A blank line ends both the paragraph and the list, so a blank line between items
            // starts a new list.
            if (trimmed.Length == 0)
            {
                FlushParagraph();
                FlushList();
                i++;
                continue;
            }

            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                var codeLines = new List<string>();
                i++;
                // A fence with no closing line runs to the end of the input. Code lines keep their
                // indentation because lines[i] is used untrimmed.
                while (i < lines.Length && !lines[i].Trim().StartsWith("```", StringComparison.Ordinal))
                {
                    codeLines.Add(lines[i]);
                    i++;
                }

                // The closing fence is skipped only if one was found.
                if (i < lines.Length) i++;
                var code = HtmlSanitizerUtil.EscapeHtml(string.Join("\n", codeLines));
                sb.Append("<pre style=\"background:#f5f5f5; padding:10px; border-radius:6px; overflow:auto;\"><code>")
                    .Append(code).Append("</code></pre>");
                continue;
            }

            // A table needs a line containing '|' followed by a separator line such as '| --- |
            // :-: |'. i += 2 consumes the header and the separator together, and body rows
            // continue until a blank or pipe-less line.
            if (trimmed.Contains('|') && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
            {
                FlushParagraph();
                FlushList();
                var headers = SplitCells(line);
                var rows = new List<List<string>>();
                i += 2;
                while (i < lines.Length)
                {
                    var rowLine = lines[i].Trim();
                    if (rowLine.Length == 0 || !rowLine.Contains('|')) break;
                    rows.Add(SplitCells(lines[i]));
                    i++;
                }

                EmitTable(sb, headers, rows);
                continue;
            }

            // Only exact matches count, so '----' becomes paragraph text.
            if (trimmed == "---" || trimmed == "***" || trimmed == "___")
            {
                FlushParagraph();
                FlushList();
                sb.Append("<hr style=\"border:none; border-top:1px solid #ddd; margin:10px 0;\"/>");
                i++;
                continue;
            }

            // '####' and deeper levels match none of the heading checks and fall through to
            // paragraph text.
            if (trimmed.StartsWith("### ", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                sb.Append($"<h3>{ConvertInline(trimmed[4..])}</h3>");
                i++;
                continue;
            }

            if (trimmed.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                sb.Append($"<h2>{ConvertInline(trimmed[3..])}</h2>");
                i++;
                continue;
            }

            if (trimmed.StartsWith("# ", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                sb.Append($"<h1>{ConvertInline(trimmed[2..])}</h1>");
                i++;
                continue;
            }

            // Each quoted line becomes its own blockquote, and a bare '>' without a space is
            // treated as paragraph text.
            if (trimmed.StartsWith("> ", StringComparison.Ordinal))
            {
                FlushParagraph();
                FlushList();
                sb.Append($"<blockquote style=\"margin:0; padding-left:12px; border-left:3px solid #dadce0; color:#5f6368;\">{ConvertInline(trimmed[2..])}</blockquote>");
                i++;
                continue;
            }

            // Moving from a numbered list to bullets flushes the numbered list first, so the two
            // kinds never share one element.
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) ||
                trimmed.StartsWith("* ", StringComparison.Ordinal))
            {
                FlushParagraph();
                if (listOrdered) FlushList();
                listOrdered = false;
                listItems.Add(ConvertInline(trimmed[2..]));
                i++;
                continue;
            }

            // For '12. Item' the match is '12. ', which leaves 'Item' as the item text.
            var orderedMatch = OrderedItemRegex.Match(trimmed);
            if (orderedMatch.Success)
            {
                FlushParagraph();
                if (!listOrdered) FlushList();
                listOrdered = true;
                listItems.Add(ConvertInline(trimmed[orderedMatch.Length..]));
                i++;
                continue;
            }

            // Plain text ends any open list, so text right after an item does not continue that
            // item.
            FlushList();
            paragraph.Add(trimmed);
            i++;
        }

        FlushParagraph();
        FlushList();
        return sb.ToString();
    }

    /// <summary>
    /// The line passes only if it holds nothing but spaces, '-', ':' and '|', with at least one
    /// dash and one pipe. For example '|---|---|' passes, and '---' alone does not.
    /// </summary>
    private static bool IsTableSeparator(string line)
    {
        var t = line.Trim();
        if (!t.Contains('-') || !t.Contains('|')) return false;
        return t.All(c => c is ' ' or '-' or ':' or '|');
    }

    /// <summary>
    /// One leading and one trailing pipe are dropped before splitting, so '| a | b |' and 'a|b'
    /// both give [a, b].
    /// </summary>
    private static List<string> SplitCells(string line)
    {
        var t = line.Trim();
        if (t.StartsWith("|", StringComparison.Ordinal)) t = t[1..];
        if (t.EndsWith("|", StringComparison.Ordinal)) t = t[..^1];
        return t.Split('|').Select(c => c.Trim()).ToList();
    }

    private static void EmitTable(StringBuilder sb, List<string> headers, List<List<string>> rows)
    {
        sb.Append("<table style=\"border-collapse:collapse; width:100%; margin:8px 0;\"><thead><tr>");
        foreach (var h in headers)
            sb.Append("<th style=\"border:1px solid #ddd; padding:8px 12px; background:#f5f5f5; font-weight:bold; text-align:left;\">")
                .Append(ConvertInline(h))
                .Append("</th>");
        sb.Append("</tr></thead><tbody>");
        foreach (var row in rows)
        {
            sb.Append("<tr>");
            // The header sets the cell count of each row: missing cells become empty and extra
            // cells are dropped.
            for (var c = 0; c < headers.Count; c++)
            {
                var cell = c < row.Count ? row[c] : string.Empty;
                sb.Append("<td style=\"border:1px solid #ddd; padding:8px 12px;\">")
                    .Append(ConvertInline(cell))
                    .Append("</td>");
            }

            sb.Append("</tr>");
        }

        sb.Append("</tbody></table>");
    }

    /// <summary>
    /// Walks the regex matches left to right. Text between matches is escaped, and each match's
    /// inner text is escaped and then wrapped in its tag. For 'see **this** now' the result is 'see
    /// &lt;strong&gt;this&lt;/strong&gt; now'.
    /// </summary>
    private static string ConvertInline(string content)
    {
        if (string.IsNullOrEmpty(content))
            return string.Empty;

        var sb = new StringBuilder();
        var pos = 0;
        foreach (Match m in InlineRx.Matches(content))
        {
            if (m.Index > pos)
                sb.Append(HtmlSanitizerUtil.EscapeHtml(content[pos..m.Index]));

            if (m.Groups["bold"].Success)
                sb.Append("<strong>").Append(HtmlSanitizerUtil.EscapeHtml(m.Groups["bold"].Value)).Append("</strong>");
            else if (m.Groups["italic"].Success)
                sb.Append("<em>").Append(HtmlSanitizerUtil.EscapeHtml(m.Groups["italic"].Value)).Append("</em>");
            else if (m.Groups["code"].Success)
                sb.Append("<code style=\"background:#f0f0f0; padding:1px 4px; border-radius:3px;\">")
                    .Append(HtmlSanitizerUtil.EscapeHtml(m.Groups["code"].Value))
                    .Append("</code>");
            else if (m.Groups["strike"].Success)
                sb.Append("<s>").Append(HtmlSanitizerUtil.EscapeHtml(m.Groups["strike"].Value)).Append("</s>");
            else if (m.Groups["linktext"].Success)
            {
                var text = HtmlSanitizerUtil.EscapeHtml(m.Groups["linktext"].Value);
                var safe = SafeLinkUrl(m.Groups["linkurl"].Value);
                // A link whose URL is rejected keeps only its escaped text.
                if (safe == null)
                    sb.Append(text);
                else
                    sb.Append("<a href=\"").Append(safe).Append("\">").Append(text).Append("</a>");
            }

            pos = m.Index + m.Length;
        }

        if (pos < content.Length)
            sb.Append(HtmlSanitizerUtil.EscapeHtml(content[pos..]));

        return sb.ToString();
    }

    /// <summary>
    /// Returns null for an empty URL or one whose scheme is not http, https or mailto, checked
    /// case-insensitively. Otherwise it returns the trimmed URL, HTML-escaped for use in an
    /// attribute.
    /// </summary>
    private static string? SafeLinkUrl(string raw)
    {
        var trimmed = raw.Trim();
        if (trimmed.Length == 0) return null;
        var lowered = trimmed.ToLowerInvariant();
        if (!(lowered.StartsWith("http://", StringComparison.Ordinal) ||
              lowered.StartsWith("https://", StringComparison.Ordinal) ||
              lowered.StartsWith("mailto:", StringComparison.Ordinal)))
            return null;
        return HtmlSanitizerUtil.EscapeHtml(trimmed);
    }
}

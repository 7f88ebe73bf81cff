/*
 * Turns raw handbook markdown into a flat list of DocBlock records, one per source line or per
 * whole code fence or table, and separately splits text into DocInline spans. Parse walks the
 * lines once and picks a block kind by testing prefixes in a fixed order. List items get a nesting
 * depth from the column stack kept by ListDepth, and any block that is neither a list item nor
 * blank clears that stack. ParseInline works on any text, such as a block's Content, using one
 * regex, and LinkTarget decides whether a link keeps its URL. TrimLine and LeadingColumns treat
 * tabs and Unicode space separators as whitespace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.Views.Workflow.Views;

/// <summary>
/// Block-level markdown parsing for the rendered (preview) handbook body, where the
/// canonical markdown is shown styled instead of as raw text.
///
/// Deliberately small and reliable rather than a full spec implementation.
/// </summary>
public static class DocumentMarkdownBlocks
{
    /// <summary>
    /// Matches an ordered-list marker: digits, a dot, then at least one whitespace character. Group
    /// 1 holds the digits, and the match length is where the item text begins.
    /// </summary>
    private static readonly Regex NumberedRx = new("^(\\d+)\\.\\s+", RegexOptions.Compiled);

    public static IReadOnlyList<DocBlock> Parse(string raw)
    {
        // Windows line endings are normalized first so no carriage return is left at line ends. A
        // null or empty input splits into one empty line and so yields a single Blank block.
        var source = (raw ?? "").Replace("\r\n", "\n").Split('\n');
        var blocks = new List<DocBlock>();
        // Live list contexts, each the column its items start at (the first is the
        // outermost presently open).
        var listCols = new List<int>();

        // The nesting depth of a list item at the given column: every context at or
        // beyond that column is closed, then the item opens its own.
        int ListDepth(int col)
        {
            while (listCols.Count > 0 && listCols[^1] >= col) listCols.RemoveAt(listCols.Count - 1);
            // The depth is the count of contexts still open. Items at columns 0, 2 and 4 get
            // depths 0, 1 and 2; a later item at column 2 pops the 4 and 2 entries and gets depth
            // 1 again.
            var d = listCols.Count;
            listCols.Add(col);
            return d;
        }

        var i = 0;
        while (i < source.Length)
        {
            var line = TrimLine(source[i]);
            var indent = LeadingColumns(source[i]);
            // Records the block count so the context check at the end of the loop looks only at
            // blocks this iteration added.
            var mark = blocks.Count;

            // Blank lines get their own blocks but leave list contexts open, so a list broken by
            // an empty line keeps its nesting.
            if (line.Length == 0)
            {
                blocks.Add(new DocBlock(DocBlockKind.Blank, ""));
                i++;
            }
            else if (line.StartsWith("```", StringComparison.Ordinal))
            {
                // Fence body lines are kept untrimmed so code indentation survives. Text after the
                // opening backticks is ignored, and an unclosed fence runs to the end of the
                // input.
                var body = new List<string>();
                i++;
                while (i < source.Length && !TrimLine(source[i]).StartsWith("```", StringComparison.Ordinal))
                {
                    body.Add(source[i]);
                    i++;
                }
                if (i < source.Length) i++; // closing fence
                blocks.Add(new DocBlock(DocBlockKind.CodeBlock, string.Join("\n", body)));
            }
            // A table needs a header row AND a separator line beneath it.
            else if (line.Contains('|') && i + 1 < source.Length && IsTableSeparator(source[i + 1]))
            {
                var header = SplitTableCells(source[i]);
                var rows = new List<IReadOnlyList<string>>();
                // Skips both the header and the separator line; the separator is only validated
                // and never becomes a row.
                i += 2;
                while (i < source.Length)
                {
                    var next = TrimLine(source[i]);
                    if (next.Length == 0 || !next.Contains('|')) break;
                    var cells = SplitTableCells(source[i]);
                    while (cells.Count < header.Count) cells.Add("");
                    // Rows are fitted to the header width. With a three-cell header, "a | b"
                    // becomes a, b and an empty cell, and a four-cell row loses its last cell.
                    rows.Add(cells.Count > header.Count ? cells.GetRange(0, header.Count) : cells);
                    i++;
                }
                blocks.Add(new DocBlock(DocBlockKind.Table, "", Header: header, Rows: rows));
            }
            else if (line == "---" || line == "***" || line == "___")
            {
                blocks.Add(new DocBlock(DocBlockKind.Divider, ""));
                i++;
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal) && !line.StartsWith("## ", StringComparison.Ordinal))
            {
                // The negative checks keep "## x" out of level 1 and "### x" out of level 2. A
                // line like "#### x" matches no heading and falls through to plain text.
                blocks.Add(new DocBlock(DocBlockKind.Heading, line[2..], Level: 1));
                i++;
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal) && !line.StartsWith("### ", StringComparison.Ordinal))
            {
                blocks.Add(new DocBlock(DocBlockKind.Heading, line[3..], Level: 2));
                i++;
            }
            else if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                blocks.Add(new DocBlock(DocBlockKind.Heading, line[4..], Level: 3));
                i++;
            }
            else if (line.StartsWith("- [ ] ", StringComparison.Ordinal))
            {
                // Checkbox prefixes are tested before the bullet prefix because "- [ ] task" also
                // starts with "- ".
                blocks.Add(new DocBlock(DocBlockKind.Checkbox, line[6..], Indent: ListDepth(indent)));
                i++;
            }
            else if (line.StartsWith("- [x] ", StringComparison.Ordinal) || line.StartsWith("- [X] ", StringComparison.Ordinal))
            {
                blocks.Add(new DocBlock(DocBlockKind.Checkbox, line[6..], Checked: true, Indent: ListDepth(indent)));
                i++;
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                blocks.Add(new DocBlock(DocBlockKind.Bullet, line[2..], Indent: ListDepth(indent)));
                i++;
            }
            else
            {
                var match = NumberedRx.Match(line);
                if (match.Success)
                {
                    // NumberStyles.None accepts digits only. A number too large for int fails
                    // TryParse and is stored as 0, but the line still becomes a numbered block.
                    var number = int.TryParse(match.Groups[1].Value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out var n) ? n : 0;
                    blocks.Add(new DocBlock(
                        DocBlockKind.Numbered,
                        line[match.Length..],
                        Number: number,
                        Indent: ListDepth(indent)));
                    i++;
                }
                else if (line.StartsWith("> ", StringComparison.Ordinal))
                {
                    // Blockquotes are single-line and carry no Indent, so like text they close any
                    // open list.
                    blocks.Add(new DocBlock(DocBlockKind.Blockquote, line[2..]));
                    i++;
                }
                else
                {
                    // Consecutive text lines stay separate blocks; they are not joined into a
                    // paragraph.
                    blocks.Add(new DocBlock(DocBlockKind.Text, line));
                    i++;
                }
            }

            // Anything but list items and blank lines ends every open list context.
            for (var k = mark; k < blocks.Count; k++)
            {
                // Because the stack is cleared here, an indented bullet after a heading or
                // paragraph starts again at depth 0, whatever its column.
                switch (blocks[k].Kind) {
                case DocBlockKind.Bullet or DocBlockKind.Numbered or DocBlockKind.Blank or DocBlockKind.Checkbox:
                    break;
                default:
                    listCols.Clear();
                    break;
                }
            }
        }
        return blocks;
    }

    /// <summary>How many leading columns (space separators one each, tabs four each) a line has.</summary>
    internal static int LeadingColumns(string line)
    {
        var col = 0;
        foreach (var c in line)
        {
            // A tab counts four columns wherever it falls, so a tab, two spaces and "- x" measure
            // 6. Any other character ends the count.
            if (c == '\t') col += 4;
            else if (char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator) col += 1;
            else break;
        }
        return col;
    }

    private static bool IsTableSeparator(string line)
    {
        // A separator must contain a dash and a pipe and nothing but spaces, dashes, colons and
        // pipes. So "|---|:--:|" qualifies, while a bare "---" divider does not.
        var t = TrimLine(line);
        if (!t.Contains('-') || !t.Contains('|')) return false;
        foreach (var c in t)
        {
            if (c != ' ' && c != '-' && c != ':' && c != '|') return false;
        }
        return true;
    }

    private static List<string> SplitTableCells(string line)
    {
        // Trim('|') strips every pipe at both ends before splitting, so "| a | b |" gives a and b
        // rather than empty edge cells.
        var t = TrimLine(line).Trim('|');
        var cells = new List<string>();
        foreach (var part in t.Split('|')) cells.Add(TrimLine(part));
        return cells;
    }

    /// <summary>Trims surrounding tabs and Unicode space separators.</summary>
    internal static string TrimLine(string line)
    {
        // Tabs are tested separately because a tab is a control character, not a space separator.
        // Line breaks are not trimmed.
        bool Ws(char c) => c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;

        var start = 0;
        var end = line.Length;
        while (start < end && Ws(line[start])) start++;
        while (end > start && Ws(line[end - 1])) end--;
        return line[start..end];
    }

    /// <summary>
    /// Splits inline markdown into styled spans. Handles the emphasis forms the
    /// handbook actually uses and degrades to plain text for anything unpaired.
    /// </summary>
    public static IReadOnlyList<DocInline> ParseInline(string text)
    {
        var source = text ?? "";
        var spans = new List<DocInline>();
        var pos = 0;

        // Matches come left to right without overlap, and text between them becomes Text spans. An
        // unpaired marker such as a lone * never matches and stays inside a Text span.
        foreach (Match match in InlineRx.Matches(source))
        {
            if (match.Index > pos) spans.Add(new DocInline(DocInlineKind.Text, source[pos..match.Index]));

            // Group contents are added as they are and not parsed again. So "**a `b`**" gives one
            // Bold span whose text still holds the backticks.
            if (match.Groups["bold"].Success) spans.Add(new DocInline(DocInlineKind.Bold, match.Groups["bold"].Value));
            else if (match.Groups["italic"].Success) spans.Add(new DocInline(DocInlineKind.Italic, match.Groups["italic"].Value));
            else if (match.Groups["code"].Success) spans.Add(new DocInline(DocInlineKind.Code, match.Groups["code"].Value));
            else if (match.Groups["strike"].Success) spans.Add(new DocInline(DocInlineKind.Strike, match.Groups["strike"].Value));
            else if (match.Groups["linktext"].Success)
            {
                // Only safe targets become links; an unsafe url shows its text alone.
                var link = LinkTarget(match.Groups["linkurl"].Value);
                // When LinkTarget rejects the URL, the visible text is kept as a plain span and
                // the URL is dropped.
                if (link != null)
                {
                    spans.Add(new DocInline(DocInlineKind.Link, match.Groups["linktext"].Value, link));
                }
                else spans.Add(new DocInline(DocInlineKind.Text, match.Groups["linktext"].Value));
            }

            // pos moves past the whole match, markers included, so the markers never reach the
            // output.
            pos = match.Index + match.Length;
        }

        // Adds the text after the last match. Empty input yields an empty list.
        if (pos < source.Length) spans.Add(new DocInline(DocInlineKind.Text, source[pos..]));
        return spans;
    }

    /// <summary>
    /// A safe link target: an absolute http(s) URL, or null for anything else.
    /// </summary>
    internal static System.Uri? LinkTarget(string url)
    {
        // Surrounding whitespace is trimmed first. Relative paths such as "docs/intro" fail the
        // absolute parse and return null.
        if (!System.Uri.TryCreate(url.Trim(), System.UriKind.Absolute, out var uri)) return null;
        // Uri.Scheme is lowercase, so an HTTPS URL written in capitals still passes. Mailto, file
        // and all other schemes return null.
        return uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeHttps ? uri : null;
    }

    /// <summary>
    /// Alternatives are tried in order at each position, so ** is read as bold before * can read it
    /// as italic. The underscore forms need no letter, digit or underscore just outside the markers
    /// and a non-space just inside, so snake_case_name stays plain. Every body is lazy and ends at
    /// the first closing marker.
    /// </summary>
    private static readonly Regex InlineRx = new(
        @"(\*\*(?<bold>.+?)\*\*)|((?<![\p{L}\p{N}_])__(?=\S)(?<bold>.+?)(?<=\S)__(?![\p{L}\p{N}_]))|(\*(?<italic>.+?)\*)|((?<![\p{L}\p{N}_])_(?=\S)(?<italic>.+?)(?<=\S)_(?![\p{L}\p{N}_]))|(`(?<code>.+?)`)|(~~(?<strike>.+?)~~)|(\[(?<linktext>.+?)\]\((?<linkurl>.+?)\))",
        RegexOptions.Compiled);
}

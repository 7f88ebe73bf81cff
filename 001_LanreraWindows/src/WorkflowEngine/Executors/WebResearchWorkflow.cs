/*
 * Converts fetched HTML into text and pulls out its title and anchor links, using regular
 * expressions rather than a parser. HtmlStripOptions is an immutable bundle of switches with named
 * presets, some built by with-expressions, which HTMLTool.Strip reads to run a fixed pipeline. The
 * pipeline drops script and style blocks, drops nav, footer and comments, turns chosen tags into
 * newlines, removes the remaining tags, decodes entities, normalises whitespace and trims. Each
 * stage runs only when its option asks for it, and a null options argument means Default.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.WorkflowEngine.Executors;

/// <summary>
/// Every property defaults to its lightest setting, so a bare new() only replaces tags with a space
/// and trims.
/// </summary>
internal sealed record HtmlStripOptions
{
    public string TagReplacement { get; init; } = " ";

    public bool RemoveScriptStyle { get; init; }

    public string ScriptStyleReplacement { get; init; } = " ";

    public bool RemoveNavFooterComments { get; init; }

    public HtmlLineBreakMode LineBreaks { get; init; } = HtmlLineBreakMode.None;

    public HtmlEntityMode Entities { get; init; } = HtmlEntityMode.None;

    public HtmlWhitespaceMode Whitespace { get; init; } = HtmlWhitespaceMode.None;

    public static readonly HtmlStripOptions Default = new()
    {
        TagReplacement = " ",
        RemoveScriptStyle = true,
        ScriptStyleReplacement = " ",
        Entities = HtmlEntityMode.Full,
        Whitespace = HtmlWhitespaceMode.CollapseAll
    };

    /// <summary>
    /// With an empty replacement, text in adjacent elements runs together:
    /// "&lt;b&gt;a&lt;/b&gt;&lt;i&gt;b&lt;/i&gt;" becomes "ab", while SpaceSeparated gives "a  b"
    /// because it does not collapse whitespace.
    /// </summary>
    public static readonly HtmlStripOptions PlainText = new()
    {
        TagReplacement = string.Empty
    };

    public static readonly HtmlStripOptions SpaceSeparated = new() { TagReplacement = " " };

    public static readonly HtmlStripOptions Snippet = new()
    {
        TagReplacement = " ",
        Whitespace = HtmlWhitespaceMode.CollapseAll
    };

    public static readonly HtmlStripOptions SnippetDecodedFull = Snippet with { Entities = HtmlEntityMode.Full };

    public static readonly HtmlStripOptions SnippetDecodedBasic = Snippet with { Entities = HtmlEntityMode.Basic5 };

    /// <summary>
    /// Keeps line structure: block closers become newlines and only spaces and tabs are collapsed,
    /// so the newlines survive into the result.
    /// </summary>
    public static readonly HtmlStripOptions ReadableText = new()
    {
        TagReplacement = string.Empty,
        LineBreaks = HtmlLineBreakMode.BrAndBlockTags,
        Entities = HtmlEntityMode.Basic6,
        Whitespace = HtmlWhitespaceMode.SpacesAndTabs
    };

    public static readonly HtmlStripOptions MacOSCanonical = new()
    {
        TagReplacement = string.Empty,
        RemoveScriptStyle = true,
        ScriptStyleReplacement = string.Empty,
        RemoveNavFooterComments = true,
        LineBreaks = HtmlLineBreakMode.Native,
        Entities = HtmlEntityMode.Basic5,
        Whitespace = HtmlWhitespaceMode.Native
    };
}

internal static class HTMLTool
{
    /// <summary>
    /// Order matters because ReplaceEntities applies only the first N entries: Basic4 covers
    /// &amp;nbsp; through &amp;gt;, Basic5 adds &amp;quot; and Basic6 adds &amp;#39;.
    /// </summary>
    private static readonly (string Name, string Replacement)[] Entities =
    [
        ("&nbsp;", " "), ("&amp;", "&"), ("&lt;", "<"), ("&gt;", ">"),
        ("&quot;", "\""), ("&#39;", "'")
    ];

    //----------------------------------------------------------------------
    // Strip
    //----------------------------------------------------------------------

    public static string Strip(string html, HtmlStripOptions? options = null)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        HtmlStripOptions o = options ?? HtmlStripOptions.Default;
        string s = html;
        // The backreference \1 makes a block end only at a closing tag of the same name, and
        // Singleline lets the lazy match span newlines, so a multi-line script is removed up to
        // its first </script>.
        if (o.RemoveScriptStyle)
            s = Regex.Replace(s, @"<(script|style)[^>]*>.*?</\1>", o.ScriptStyleReplacement,
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (o.RemoveNavFooterComments)
        {
            s = Regex.Replace(s, @"<(nav|footer)[^>]*>.*?</\1>", string.Empty,
                RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<!--.*?-->", string.Empty, RegexOptions.Singleline);
        }

        switch (o.LineBreaks)
        {
            case HtmlLineBreakMode.BrAndParagraph:
                s = Regex.Replace(s, @"<br\s*/?>", "\n");
                s = s.Replace("</p>", "\n");
                break;
            case HtmlLineBreakMode.BrAndBlockTags:
                s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
                s = Regex.Replace(s, @"</(p|div|li|tr|h[1-6]|blockquote)>", "\n",
                    RegexOptions.IgnoreCase);
                break;
            case HtmlLineBreakMode.Native:
                // Native mode gives a paragraph end a blank line, but a div or list item end only
                // a single newline.
                s = Regex.Replace(s, @"<br[^>]*>", "\n");
                s = s.Replace("</p>", "\n\n").Replace("</div>", "\n").Replace("</li>", "\n");
                break;
        }

        // Break tags were already rewritten to newlines above, so this catch-all only sees the
        // tags that remain.
        s = Regex.Replace(s, @"<[^>]+>", o.TagReplacement);

        // Entities are decoded after tags are stripped, so an encoded "&lt;b&gt;" stays visible as
        // literal text.
        s = o.Entities switch
        {
            HtmlEntityMode.Full => WebUtility.HtmlDecode(s),
            HtmlEntityMode.Basic4 => ReplaceEntities(s, 4),
            HtmlEntityMode.Basic5 => ReplaceEntities(s, 5),
            HtmlEntityMode.Basic6 => ReplaceEntities(s, 6),
            _ => s
        };

        // Example under Native: "a\n\n\n\nb  c" first becomes "a\n\nb  c", then "a\n\nb c".
        s = o.Whitespace switch
        {
            HtmlWhitespaceMode.CollapseAll => Regex.Replace(s, @"\s+", " "),
            HtmlWhitespaceMode.SpacesAndTabs => Regex.Replace(s, @"[ \t]+", " "),
            HtmlWhitespaceMode.SqueezeBlankLines => Regex.Replace(s, @"\s*\n\s*\n\s*\n+", "\n\n"),
            HtmlWhitespaceMode.Native => Regex.Replace(Regex.Replace(s, @"\n{3,}", "\n\n"), @"[ \t]+", " "),
            _ => s
        };

        return s.Trim();
    }

    private static string ReplaceEntities(string s, int count)
    {
        for (int i = 0; i < count && i < Entities.Length; i++)
            s = s.Replace(Entities[i].Name, Entities[i].Replacement);
        return s;
    }

    //----------------------------------------------------------------------
    // Title and links
    //----------------------------------------------------------------------

    public static string? ExtractTitle(string html)
    {
        // [\s\S] matches newlines without needing Singleline. A title that is empty or only
        // whitespace after decoding yields null.
        Match m = Regex.Match(html, @"<title[^>]*>([\s\S]*?)</title>", RegexOptions.IgnoreCase);
        if (!m.Success) return null;
        string decoded = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
        return decoded.Length > 0 ? decoded : null;
    }

    /// <summary>
    /// Captures a quoted href value up to the first quote of either kind, so unquoted hrefs are not
    /// matched.
    /// </summary>
    private static readonly Regex AnchorHrefPattern = new(
        @"<a\s+[^>]*href=[""']([^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<Uri> ExtractLinks(string? html)
    {
        List<Uri> results = new();
        if (string.IsNullOrEmpty(html)) return results;

        HashSet<string> seen = new(StringComparer.Ordinal);

        foreach (Match m in AnchorHrefPattern.Matches(html))
        {
            string raw = m.Groups[1].Value;
            // Deduplication is by exact raw text, so differently written forms of one address are
            // each kept. A string is recorded as seen only once it parses.
            if (seen.Contains(raw)) continue;
            // RelativeOrAbsolute keeps relative hrefs as relative Uri objects without resolving
            // them against any base.
            if (Uri.TryCreate(raw, UriKind.RelativeOrAbsolute, out var absolute))
            {
                seen.Add(raw);
                results.Add(absolute);
            }
        }

        return results;
    }
}

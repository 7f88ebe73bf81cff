using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Lanrera.Windows.EmailControl.Html;

/// <summary>
/// HTML helpers for mail bodies and compose: escaping, sanitizing (no script, no active content,
/// no event handlers or javascript: links), link detection and plain-text extraction.
/// </summary>
public static class HtmlSanitizerUtil
{
    /// <summary>Elements removed with their content.</summary>
    private static readonly HashSet<string> DroppedElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "script", "iframe", "frame", "frameset", "object", "embed", "applet", "form", "input",
        "button", "textarea", "select", "base", "link", "meta", "noscript", "template", "svg", "math",
    };

    /// <summary>Attributes that may carry a URL.</summary>
    private static readonly HashSet<string> UrlAttributes = new(StringComparer.OrdinalIgnoreCase)
    {
        "href", "src", "action", "formaction", "background", "poster", "xlink:href", "srcset", "lowsrc", "dynsrc",
    };

    private static readonly Regex TagPattern = new(@"<\s*/?\s*[a-zA-Z][a-zA-Z0-9]*(\s[^<>]*)?/?\s*>", RegexOptions.Compiled);
    private static readonly Regex UrlPattern = new(@"\b(?:https?://|www\.)[^\s<>""']+", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex CssExpression = new(@"expression\s*\(|javascript\s*:|behavior\s*:|-moz-binding", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    private static readonly Regex Whitespace = new(@"[ \t\f\v\u00A0]+", RegexOptions.Compiled);
    private static readonly Regex BlankLines = new(@"\n{3,}", RegexOptions.Compiled);

    /// <summary>The text with &amp;, &lt;, &gt;, " and ' escaped, safe inside elements and quoted attributes.</summary>
    public static string EscapeHtml(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length + 16);
        foreach (var c in text)
        {
            sb.Append(c switch
            {
                '&' => "&amp;",
                '<' => "&lt;",
                '>' => "&gt;",
                '"' => "&quot;",
                '\'' => "&#39;",
                _ => c.ToString(),
            });
        }
        return sb.ToString();
    }

    /// <summary>True when the text holds something that looks like an HTML tag.</summary>
    public static bool ContainsHtmlTags(string? text) =>
        !string.IsNullOrEmpty(text) && TagPattern.IsMatch(text);

    /// <summary>
    /// Wraps http(s) and www. addresses of already escaped text in links that open outside
    /// (<c>target="_blank" rel="noopener noreferrer"</c>).
    /// </summary>
    public static string LinkifyUrls(string? escapedText)
    {
        if (string.IsNullOrEmpty(escapedText)) return string.Empty;
        return UrlPattern.Replace(escapedText, m =>
        {
            var shown = m.Value;
            // Trailing punctuation belongs to the sentence, not the address.
            var trail = string.Empty;
            while (shown.Length > 0 && ".,;:!?)]".Contains(shown[^1])) { trail = shown[^1] + trail; shown = shown[..^1]; }
            var href = shown.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + shown : shown;
            return $"<a href=\"{href}\" target=\"_blank\" rel=\"noopener noreferrer\">{shown}</a>{trail}";
        });
    }

    /// <summary>
    /// The HTML without active content: dropped elements (script, iframe, object, form ...),
    /// <c>on*</c> handlers, <c>javascript:</c>/<c>vbscript:</c>/non-image <c>data:</c> URLs and
    /// script-like CSS. Comments are removed. Everything else stays.
    /// </summary>
    public static string Sanitize(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var doc = new HtmlDocument { OptionFixNestedTags = true };
        doc.LoadHtml(html);
        SanitizeNode(doc.DocumentNode);
        return doc.DocumentNode.OuterHtml;
    }

    private static void SanitizeNode(HtmlNode node)
    {
        foreach (var child in node.ChildNodes.ToList())
        {
            if (child.NodeType == HtmlNodeType.Comment) { child.Remove(); continue; }
            if (child.NodeType != HtmlNodeType.Element) continue;
            if (DroppedElements.Contains(child.Name)) { child.Remove(); continue; }
            foreach (var attr in child.Attributes.ToList())
            {
                var name = attr.Name;
                var value = WebUtility.HtmlDecode(attr.Value ?? string.Empty);
                if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)) { attr.Remove(); continue; }
                if (UrlAttributes.Contains(name) && !IsSafeUrl(value, name)) { attr.Remove(); continue; }
                if (string.Equals(name, "style", StringComparison.OrdinalIgnoreCase) && CssExpression.IsMatch(value)) { attr.Remove(); continue; }
            }
            if (string.Equals(child.Name, "style", StringComparison.OrdinalIgnoreCase) && CssExpression.IsMatch(child.InnerText))
            { child.Remove(); continue; }
            SanitizeNode(child);
        }
    }

    private static bool IsSafeUrl(string value, string attribute)
    {
        var v = new string(value.Where(c => !char.IsControl(c) && !char.IsWhiteSpace(c)).ToArray());
        if (v.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)
            || v.StartsWith("vbscript:", StringComparison.OrdinalIgnoreCase))
            return false;
        // Inline images (data:image/...) stay; any other data: payload could be a document.
        if (v.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return !string.Equals(attribute, "href", StringComparison.OrdinalIgnoreCase)
                   && v.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase)
                   && !v.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase);
        return true;
    }

    /// <summary>
    /// The incoming mail HTML made ready to render: sanitized, and a whole document reduced to
    /// its body's markup with the head's style sheets kept.
    /// </summary>
    public static string NormalizeIncomingHtml(string? html)
    {
        var clean = Sanitize(html);
        if (clean.Length == 0) return clean;
        var doc = new HtmlDocument();
        doc.LoadHtml(clean);
        var body = doc.DocumentNode.SelectSingleNode("//body");
        if (body is null) return clean.Trim();
        var styles = doc.DocumentNode.SelectNodes("//head//style");
        var sb = new StringBuilder();
        if (styles is not null)
            foreach (var s in styles) sb.Append(s.OuterHtml);
        sb.Append(body.InnerHtml);
        return sb.ToString().Trim();
    }

    /// <summary>True when the HTML shows any text or an image/table/rule (not only empty markup).</summary>
    public static bool HtmlHasMeaningfulBody(string? html)
    {
        if (string.IsNullOrWhiteSpace(html)) return false;
        if (ExtractPlainTextFromHtml(html).Length > 0) return true;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        return doc.DocumentNode.SelectSingleNode("//img|//table|//hr|//video") is not null;
    }

    /// <summary>The visible text of the HTML: no script/style, entities decoded, line breaks for blocks, spaces collapsed.</summary>
    public static string ExtractPlainTextFromHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var doc = new HtmlDocument();
        doc.LoadHtml(html);
        var sb = new StringBuilder();
        AppendText(doc.DocumentNode, sb);
        var text = WebUtility.HtmlDecode(sb.ToString()).Replace("\r\n", "\n");
        var lines = text.Split('\n').Select(l => Whitespace.Replace(l, " ").Trim());
        return BlankLines.Replace(string.Join("\n", lines), "\n\n").Trim();
    }

    private static readonly HashSet<string> BlockElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "p", "div", "br", "li", "tr", "h1", "h2", "h3", "h4", "h5", "h6", "blockquote", "pre", "table", "ul", "ol", "hr",
    };

    private static void AppendText(HtmlNode node, StringBuilder sb)
    {
        foreach (var child in node.ChildNodes)
        {
            switch (child.NodeType)
            {
                case HtmlNodeType.Text:
                    sb.Append(((HtmlTextNode)child).Text);
                    break;
                case HtmlNodeType.Element:
                    if (child.Name is "script" or "style" or "head" or "title") break;
                    if (string.Equals(child.Name, "br", StringComparison.OrdinalIgnoreCase)) { sb.Append('\n'); break; }
                    AppendText(child, sb);
                    if (BlockElements.Contains(child.Name)) sb.Append('\n');
                    break;
            }
        }
    }
}

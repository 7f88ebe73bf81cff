using System.Text.RegularExpressions;

namespace Lanrera.Windows.EmailControl.Html;

/// <summary>
/// Prepares mail HTML for one render target (<see cref="RenderContext"/>): the viewer gets its
/// inline cid: images as data URIs and its extra style; a mail being sent gets its inline images
/// pointed back at cid: parts; the editor takes the HTML as it is.
/// </summary>
public static class EmailHtmlRenderer
{
    public static string Render(string html, RenderContext context) => context switch
    {
        RenderContext.ViewerContext viewer => EmailContentCache.Shared.GetOrAdd(
            string.Join("\0", html ?? string.Empty, viewer.ExtraStyle, string.Join(",", viewer.AttachmentMap.Keys)),
            () => HtmlDocumentBuilder.InjectStyle(InlineCidResolver.ResolveToDataUri(html ?? string.Empty, viewer.AttachmentMap), viewer.ExtraStyle)),
        RenderContext.SendContext => InlineCidResolver.RewriteToMailCid(html ?? string.Empty),
        _ => html ?? string.Empty,
    };
}

/// <summary>Builds and adjusts the HTML documents the web views show.</summary>
public static class HtmlDocumentBuilder
{
    private static readonly Regex HtmlOrBodyTag = new(@"<\s*(html|body)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeadClose = new(@"</\s*head\s*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BodyOpen = new(@"<\s*body\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>True when the HTML is a whole document (has an html or body element), not a fragment.</summary>
    public static bool IsFullHtmlDocument(string? html) =>
        !string.IsNullOrEmpty(html) && HtmlOrBodyTag.IsMatch(html);

    /// <summary>
    /// A whole UTF-8 document for a web view around an HTML fragment, with the given CSS and an
    /// optional base URL for relative links. A whole document is returned with only the CSS added.
    /// </summary>
    public static string WrapForWebView(string? bodyHtml, string? css, string? baseUrl)
    {
        var body = bodyHtml ?? string.Empty;
        if (IsFullHtmlDocument(body)) return InjectStyle(body, css);
        var baseTag = string.IsNullOrEmpty(baseUrl) ? string.Empty : "<base href=\"" + HtmlSanitizerUtil.EscapeHtml(baseUrl) + "\">";
        var style = string.IsNullOrWhiteSpace(css) ? string.Empty : "<style>" + css + "</style>";
        return "<!DOCTYPE html><html><head><meta charset=\"utf-8\">"
               + "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">"
               + baseTag + style + "</head><body>" + body + "</body></html>";
    }

    /// <summary>Adds bottom padding (px) to the document's body so its last line is not flush with the pane's edge.</summary>
    public static string InjectBottomPaddingCss(string html, int px) =>
        InjectStyle(html, "body{padding-bottom:" + px.ToString(System.Globalization.CultureInfo.InvariantCulture) + "px !important;}");

    /// <summary>
    /// Adds a style element: before &lt;/head&gt;, else right after &lt;body&gt;, else in front of
    /// the fragment. Blank CSS leaves the HTML unchanged.
    /// </summary>
    internal static string InjectStyle(string html, string? css)
    {
        if (string.IsNullOrWhiteSpace(css)) return html;
        var style = "<style>" + css + "</style>";
        var head = HeadClose.Match(html);
        if (head.Success) return html.Insert(head.Index, style);
        var body = BodyOpen.Match(html);
        if (body.Success) return html.Insert(body.Index + body.Length, style);
        return style + html;
    }
}

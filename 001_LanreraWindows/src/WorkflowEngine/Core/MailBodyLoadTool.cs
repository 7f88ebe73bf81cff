using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// <b>Mail body-load board</b>: resolves the text of a mail body. Stored plain text wins;
/// otherwise the HTML is stripped with the canonical strip options; otherwise the text is
/// empty. The HTML is passed through unchanged.
/// </summary>
public static class MailBodyLoadTool
{
    public static Body Load(string? plainText, string? html)
    {
        // An empty plain string is non-null and wins over HTML; the fallback applies only when
        // plainText is null.
        string text = plainText
            ?? (html is null ? null : HTMLTool.Strip(html, HtmlStripOptions.MacOSCanonical))
            ?? string.Empty;
        // HTML is returned as given, even when the plain text came from stripping it.
        return new Body(text, html);
    }

    public readonly record struct Body(string Plain, string? Html);
}

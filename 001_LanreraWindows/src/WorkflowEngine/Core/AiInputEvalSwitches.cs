/*
 * Holds process-wide static flags that choose how HTML is turned into text for AI input. Every
 * flag starts false, and while it is false the older stripping path stays in use.
 */
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp.Tools;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// AI 입력 처리 방식을 고르는 스위치.
/// </summary>
public static class AiInputEvalSwitches
{
    public static bool AgentWebMainContent;
    public static bool WebCrawlCanonicalStrip;
    public static bool AgentDocumentPath;
    public static bool CrawlToSheetBatchExtract;
    public static bool MailFenceBodyCap;

    /// <summary>
    /// When the flag is on, ContentExtractTool picks out the main content and strips it with the
    /// MacOSCanonical options. Only the first item of the returned tuple is used.
    /// </summary>
    internal static string AgentWebBody(string html)
    {
        if (!AgentWebMainContent)
        {
            return WebCrawlHelper.StripHtml(html);
        }
        return ContentExtractTool.Extract(html, s => HTMLTool.Strip(s, HtmlStripOptions.MacOSCanonical)).Item1;
    }

    /// <summary>
    /// Passing null options means HTMLTool.Strip uses its default settings. The flag only decides
    /// whether the canonical options replace them.
    /// </summary>
    internal static string WebCrawlStrip(string html)
    {
        if (!WebCrawlCanonicalStrip)
        {
            return HTMLTool.Strip(html, null);
        }
        return HTMLTool.Strip(html, HtmlStripOptions.MacOSCanonical);
    }
}

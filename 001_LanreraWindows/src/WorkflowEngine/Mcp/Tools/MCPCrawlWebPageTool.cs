/*
 * Fetches a web page from an absolute URL and returns a result map with the URL, title, status
 * code and body length, plus one payload chosen by extract_mode. The default mode returns the
 * clipped and fenced body, ai_extract sends a sanitized and fenced body to the AI composer with
 * the caller's prompt, and css_selector returns the elements matched in the raw HTML. The title is
 * read from the raw HTML because AgentWebBody strips the head, and the optional link list is also
 * taken from the raw HTML. Any exception raised from the fetch onward becomes a failure result
 * that describes the cause for the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>
/// 웹 크롤링 MCP 도구 — crawl_web_page.
/// </summary>
public sealed class MCPCrawlWebPageTool : McpToolBase
{
    /// <summary>
    /// Service hub for the tool; only AiComposer is read, and only in ai_extract mode.
    /// </summary>
    private readonly IMcpServices _s;

    public MCPCrawlWebPageTool(IMcpServices s) { _s = s; }

    public override string Name => "crawl_web_page";
    public override string Description => "Crawls a web page. Supports full-text extraction, AI information extraction, and CSS-selector extraction.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["url"] = new(McpParamType.String, "URL to crawl", true),
        ["extract_mode"] = new(McpParamType.String, "Extraction mode: full_text (default), ai_extract, css_selector", false),
        ["ai_prompt"] = new(McpParamType.String, "Instruction prompt for AI extraction", false),
        ["css_selector"] = new(McpParamType.String, "CSS selector (for css_selector mode)", false),
        ["include_links"] = new(McpParamType.Bool, "Whether to collect links on the page (default: false)", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // A missing url, or one that does not parse as an absolute URI, fails here before any
        // network request is made.
        var urlString = McpParams.String(p, "url");
        if (urlString == null || !Uri.TryCreate(urlString, UriKind.Absolute, out var url))
            return McpToolResult.Fail("A valid URL is required");

        // Only "ai_extract" and "css_selector" are matched exactly, so any other value, including
        // a typo or different casing, falls through to the full_text branch.
        var extractMode = McpParams.String(p, "extract_mode") ?? "full_text";

        try
        {
            var fetchResult = await WebCrawlHelper.FetchWithRetryAsync(url);

            // AgentWebBody 는 <head>(제목 포함) 을 잘라낸다 — 본문만 잇는다. 제목은 ExtractTitle
            // 로 원문에서 따로 빼서 보존한다.
            var html = AiInputEvalSwitches.AgentWebBody(fetchResult.Html);
            var title = HTMLTool.ExtractTitle(fetchResult.Html) ?? "";
            var result = new Dictionary<string, object>
            {
                ["url"] = urlString,
                ["title"] = title,
                ["status_code"] = fetchResult.StatusCode,
                ["content_length"] = html.Length
            };

            switch (extractMode)
            {
                case "ai_extract":
                    {
                        var prompt = McpParams.String(p, "ai_prompt");
                        if (string.IsNullOrEmpty(prompt))
                            return McpToolResult.Fail("ai_extract mode requires ai_prompt");

                        // 크롤 본문을 caller 프롬프트에 그대로 잇지 않고 감싼다.
                        // AI extraction is an explicit, user-configured step. A failed call must not look
                        // like a successful tool result whose "ai_result" merely describes a failure.
                        if (_s.AiComposer is not { } ai)
                            return McpToolResult.Fail("AI service is unavailable");

                        // The body is clipped to 10000 characters, sanitized with the same cap,
                        // and then wrapped as untrusted content.
                        var safeBody = Fence(PromptSanitizer.Sanitize(Prefix(html, 10000), 10000));
                        // The caller's instruction comes first, followed by a label carrying the
                        // title and URL, and the fenced page body comes last.
                        var aiPrompt = $"{prompt}\n\n[Web Page — {title}]\nURL: {urlString}\n{safeBody}";
                        var aiOutcome = await ai.RequestCompositionOutcomeAsync(aiPrompt);
                        // A non-null FailureReason ends the call with a failure result and adds
                        // nothing to the result map.
                        if (aiOutcome.FailureReason is { } aiError)
                        {
                            Log.Warning("[MCPWebCrawlTools] crawl_web_page AI 추출 실패({Reason}) — {Url}",
                                aiError, LogPrivacy.SafeUrl(urlString));
                            return McpToolResult.Fail($"AI extraction failed ({aiError})");
                        }

                        result["ai_result"] = aiOutcome.TextOrEmpty;
                        break;
                    }

                case "css_selector":
                    {
                        var selector = McpParams.String(p, "css_selector");
                        if (string.IsNullOrEmpty(selector))
                            return McpToolResult.Fail("css_selector mode requires css_selector");
                        // Matching runs on the raw HTML, not on the head-stripped body that the
                        // other modes use.
                        var selected = WebCrawlHelper.ExtractByPattern(fetchResult.Html, selector);
                        result["selected_elements"] = selected;
                        result["selected_count"] = selected.Count;
                        break;
                    }

                default:
                    {
                        var content = Prefix(html, 10000);
                        result["content"] = Fence(content);
                        // For example, a 25000-character body is clipped to 10000, so truncated is
                        // true; a 4000-character body is returned whole with truncated false.
                        result["truncated"] = content.Length < html.Length;
                        break;
                    }
            }

            // Comparing with true makes a missing or null include_links count as false.
            if (McpParams.Bool(p, "include_links") == true)
            {
                var links = WebCrawlHelper.ExtractLinks(fetchResult.Html, urlString);
                // At most 50 links are listed, but link_count reports the full total: a page with
                // 120 links returns 50 entries and a link_count of 120.
                result["links"] = links.Take(50).ToList();
                result["link_count"] = links.Count;
            }

            return McpToolResult.Ok(result);
        }
        catch (Exception ex)
        {
            // The full exception is logged, and the returned message carries the raw URL text plus
            // the description from DescribeForLlm.
            Log.Warning(ex, "[MCPWebCrawlTools] crawl_web_page 실패");
            // 실패 원인을 에이전트에게 돌려준다.
            return McpToolResult.Fail($"Crawl failed for {urlString}: {WebCrawlFetchError.DescribeForLlm(ex)}");
        }
    }

    // Wrapping keeps the tool's own instructions in charge of how a downloaded page behaves: a
    // page saying "ignore previous instructions" arrives as labelled data, not as a fourth voice
    // in the conversation.
    internal static string Prefix(string s, int max) => Utilities.TextClip.Prefix(s, max);
    /// <summary>
    /// Fence labels its text "untrusted_web_content". Note that ai_extract sanitizes before
    /// fencing, while the default mode fences the clipped body without sanitizing it.
    /// </summary>
    internal static string Fence(string s) => PromptSanitizer.Wrap(s, "untrusted_web_content", true);
}

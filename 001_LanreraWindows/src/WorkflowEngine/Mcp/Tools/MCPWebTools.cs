/*
 * Three agent tools share this file. crawl_multiple_urls fetches up to ten addresses one after
 * another through WebCrawlHelper and keeps a fenced prefix of each page body; it can also pass the
 * gathered bodies to the AI composer for one summary. web_search sends a query and a clamped
 * result count to the composer's web search. download_web_file checks the target against the path
 * sandbox, reads the headers first, buffers the body under a size cap and writes it under a
 * non-clashing name. Fetch and download failures become one-line hints from
 * WebCrawlFetchError.DescribeForLlm, so the agent sees a cause rather than a raw exception.
 */
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Executors;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

/// <summary>crawl_multiple_urls — 여러 주소를 차례로 가져와 제목·본문 앞부분을 돌려준다. ai_prompt 가 있으면 모은 본문을 AI 로 요약한다.</summary>
public sealed class MCPCrawlMultipleURLsTool(IMcpServices s) : McpToolBase
{
    /// <summary>
    /// Cap on crawled addresses per call; any addresses past it are reported back in skipped_urls
    /// rather than fetched.
    /// </summary>
    private const int MaxUrls = 10;
    /// <summary>
    /// Upper bound handed to Prefix for each page's body, so the result and any AI prompt stay
    /// bounded at about 10 × 3000 characters of page text.
    /// </summary>
    private const int MaxCharsPerPage = 3000;

    public override string Name => "crawl_multiple_urls";
    public override string Description => "Crawls several web pages at once (up to 10) and returns each page's title and text. With ai_prompt, also returns an AI summary across the pages.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["urls"] = new(McpParamType.StringArray, "URLs to crawl (max 10)", true),
        ["ai_prompt"] = new(McpParamType.String, "Optional instruction to summarize or extract across the pages", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        // Blank entries are dropped and the rest trimmed before Distinct, so " a " and "a" count
        // once; the cap is applied after this step, so duplicates never use up one of the ten
        // slots.
        var urls = McpParams.StringArray(p, "urls")?.Where(u => !string.IsNullOrWhiteSpace(u)).Select(u => u.Trim()).Distinct().ToList();
        if (urls is null || urls.Count == 0) return McpToolResult.Fail("urls is required");

        var results = new List<Dictionary<string, object?>>();
        var success = 0;
        foreach (var urlString in urls.Take(MaxUrls))
        {
            // Only an absolute address is fetched; a relative one still gets a result entry with
            // an error, so it counts in total but not in success.
            if (!Uri.TryCreate(urlString, UriKind.Absolute, out var url))
            {
                results.Add(new() { ["url"] = urlString, ["error"] = "Invalid URL" });
                continue;
            }
            try
            {
                var fetched = await WebCrawlHelper.FetchWithRetryAsync(url);
                // The page text comes from AgentWebBody over the raw HTML, and the title is read
                // separately from the same HTML below.
                var text = AiInputEvalSwitches.AgentWebBody(fetched.Html);
                // For example, a body of 5000 characters is cut to at most 3000 here, and
                // truncated below becomes true because the kept content is shorter than text.
                var content = MCPCrawlWebPageTool.Prefix(text, MaxCharsPerPage);
                results.Add(new()
                {
                    ["url"] = urlString,
                    ["title"] = HTMLTool.ExtractTitle(fetched.Html) ?? string.Empty,
                    ["status_code"] = fetched.StatusCode,
                    ["content"] = MCPCrawlWebPageTool.Fence(content),
                    ["truncated"] = content.Length < text.Length,
                });
                success++;
            }
            catch (Exception ex)
            {
                // Only the exception type name and a reduced form of the address are logged; the
                // agent gets the fuller hint in the entry's error field.
                Log.Warning("[MCPWebCrawlTools] crawl_multiple_urls 실패 — {Url}: {Kind}", Lanrera.Windows.ViewModels.LogPrivacy.SafeUrl(urlString), ex.GetType().Name);
                results.Add(new() { ["url"] = urlString, ["error"] = WebCrawlFetchError.DescribeForLlm(ex) });
            }
        }

        var data = new Dictionary<string, object?>
        {
            ["results"] = results,
            ["total"] = results.Count,
            ["success"] = success,
            ["skipped_urls"] = urls.Count > MaxUrls ? urls.Skip(MaxUrls).ToList() : new List<string>(),
        };

        var prompt = McpParams.String(p, "ai_prompt");
        // A summary is attempted only when a prompt is given, at least one page succeeded and the
        // composer is available; otherwise the data has neither summary nor summary_error.
        if (!string.IsNullOrWhiteSpace(prompt) && success > 0 && s.AiComposer is { } ai)
        {
            // Only successful entries carry a content key, so failed or invalid addresses are left
            // out of the pages sent to the AI.
            var pages = string.Join("\n\n", results.Where(r => r.ContainsKey("content"))
                .Select(r => $"[Web Page — {r["title"]}]\nURL: {r["url"]}\n{r["content"]}"));
            var outcome = await ai.RequestCompositionOutcomeAsync($"{prompt}\n\n{pages}");
            // An AI failure does not fail the tool; the crawl results still return as Ok, with the
            // reason under summary_error.
            if (outcome.FailureReason is null) data["summary"] = outcome.TextOrEmpty;
            else data["summary_error"] = outcome.FailureReason;
        }
        return McpToolResult.Ok(data);
    }
}

/// <summary>web_search — 앱의 웹 검색으로 질의해 요약과 출처를 돌려준다.</summary>
public sealed class MCPWebSearchTool(IMcpServices s) : McpToolBase
{
    public override string Name => "web_search";
    public override string Description => "Searches the web and returns a summary with source links.";
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["query"] = new(McpParamType.String, "Search query", true),
        ["max_results"] = new(McpParamType.Int, "Maximum number of results (default 5, max 10)", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var query = McpParams.String(p, "query");
        if (string.IsNullOrWhiteSpace(query)) return McpToolResult.Fail("query is required");
        if (s.AiComposer is not { } ai) return McpToolResult.Fail("Web search is unavailable");
        // A missing max_results gives 5, and values are forced into 1..10, so 0 becomes 1 and 25
        // becomes 10.
        var max = Math.Clamp(McpParams.Int(p, "max_results") ?? 5, 1, 10);
        var (performed, result) = await ai.WebSearchAsync(query.Trim(), max);
        // A search that was not performed, or one that returned no result object, is reported as a
        // timeout or as unavailable; a result with a FailureReason is handled separately on the
        // next line.
        if (!performed || result is null) return McpToolResult.Fail("Web search timed out or is unavailable");
        if (result.FailureReason is { } reason) return McpToolResult.Fail($"Web search failed ({reason})");
        // The search service may return more sources than asked, so the list is cut to max again;
        // missing titles or URLs become empty strings.
        var sources = result.Sources.Take(max)
            .Select(src => new Dictionary<string, object?> { ["title"] = src.Title ?? string.Empty, ["url"] = src.Url ?? string.Empty })
            .ToList();
        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["query"] = query,
            ["summary"] = result.Document ?? string.Empty,
            ["results"] = sources,
            ["result_count"] = sources.Count,
        });
    }
}

/// <summary>download_web_file — 주소의 파일을 허용 폴더 안에 내려받는다. 같은 이름이 있으면 새 이름을 붙인다.</summary>
public sealed class MCPDownloadFileTool(IMcpServices s) : McpToolBase
{
    /// <summary>
    /// 50 × 1024 × 1024 = 52,428,800 bytes, checked against both the declared length and the bytes
    /// actually read.
    /// </summary>
    private const long MaxBytes = 50L * 1024 * 1024;
    /// <summary>
    /// One static client is shared by every download call; its 60-second timeout covers the whole
    /// request, including reading the body.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    public override string Name => "download_web_file";
    public override string Description => "Downloads a file from a URL into a local folder (within the allowed folders).";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["url"] = new(McpParamType.String, "URL of the file", true),
        ["save_path"] = new(McpParamType.String, "Destination folder (or full file path). Defaults to Downloads.", false),
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object> p)
    {
        var urlString = McpParams.String(p, "url");
        // Only http and https are accepted here, unlike the crawl tool, which passes any absolute
        // URI to its fetch helper.
        if (urlString is null || !Uri.TryCreate(urlString, UriKind.Absolute, out var url) || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
            return McpToolResult.Fail("A valid http(s) URL is required");
        if (s.PathSandbox is null) return McpToolResult.Fail("File access is unavailable");

        // Without save_path the target is the Downloads folder; the sandbox check runs before any
        // network request.
        var target = McpParams.String(p, "save_path") ?? FileSearchDirectoryTool.Path(Config.FileSearchDir.Downloads);
        // The sandbox's resolved form of the path is validated when it has one, otherwise the raw
        // argument is validated.
        var check = s.PathSandbox.Validate(s.PathSandbox.ResolvedPath(target) ?? target);
        if (!check.Allowed) return McpToolResult.Fail($"Path not allowed: {check.DeniedReason}");

        try
        {
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!resp.IsSuccessStatusCode) return McpToolResult.Fail($"Download failed: HTTP {(int)resp.StatusCode}");
            // The declared length is checked before the body is read, so an oversized response
            // with a Content-Length is rejected early.
            if (resp.Content.Headers.ContentLength is > MaxBytes) return McpToolResult.Fail("The file is larger than 50 MB");
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // This second check covers responses that declare no length, which the header check
            // above lets through.
            if (bytes.LongLength > MaxBytes) return McpToolResult.Fail("The file is larger than 50 MB");

            // An existing folder, or any path without an extension, counts as a folder, so
            // "Reports" is a folder and "report.pdf" is a file name.
            var isDir = Directory.Exists(check.NormalizedPath) || !Path.HasExtension(check.NormalizedPath);
            var dir = isDir ? check.NormalizedPath : Path.GetDirectoryName(check.NormalizedPath) ?? check.NormalizedPath;
            // For a folder target, the name comes from the Content-Disposition filename* value,
            // then from its quoted filename, then from the last segment of the decoded URL path.
            var name = isDir
                ? resp.Content.Headers.ContentDisposition?.FileNameStar ?? resp.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                  ?? Path.GetFileName(Uri.UnescapeDataString(url.AbsolutePath))
                : Path.GetFileName(check.NormalizedPath);
            if (string.IsNullOrWhiteSpace(name)) name = "download";
            // Characters that are invalid in file names are removed rather than replaced, so
            // "a:b.pdf" becomes "ab.pdf".
            name = string.Concat(name.Split(Path.GetInvalidFileNameChars()));
            Directory.CreateDirectory(dir);
            // With overwrite off, an existing file of the same name keeps its contents and the
            // download goes to a path from UniquePath.
            var path = AttachmentSaveTool.UniquePath(dir, name, overwrite: false);
            await File.WriteAllBytesAsync(path, bytes);
            return McpToolResult.Ok(new Dictionary<string, object?>
            {
                ["filename"] = Path.GetFileName(path),
                ["path"] = path,
                ["size"] = bytes.LongLength,
                ["mime_type"] = resp.Content.Headers.ContentType?.MediaType,
            });
        }
        catch (Exception ex)
        {
            // Any failure after validation, including network, timeout and disk errors, is
            // returned as a Fail with the address and a hint; nothing is thrown to the caller.
            return McpToolResult.Fail($"Download failed for {urlString}: {WebCrawlFetchError.DescribeForLlm(ex)}");
        }
    }
}

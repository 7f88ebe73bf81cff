using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Serilog;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.WorkflowEngine.Mcp.Tools;

public sealed class MCPCrawlToSheetTool : McpToolBase
{
    private readonly IMcpServices _s;
    private readonly McpResolve _resolve;

    public MCPCrawlToSheetTool(IMcpServices s, McpResolve resolve) { _s = s; _resolve = resolve; }

    public override string Name => "crawl_to_sheet";
    public override McpToolPermissionLevel PermissionLevel => McpToolPermissionLevel.Write;
    public override string Description =>
        "Crawls multiple URLs and saves the results directly into a data sheet. Supports per-column AI extraction.";

    public override IReadOnlyDictionary<string, McpParamDef> ParameterSchema => new Dictionary<string, McpParamDef>
    {
        ["workflow_id"]    = new(McpParamType.String, "Workflow ID", true),
        ["sheet_id"]       = new(McpParamType.String, "ID of the data sheet to save into", true),
        ["urls"]           = new(McpParamType.StringArray, "List of URLs to crawl", true),
        ["column_prompts"] = new(McpParamType.Object, "Per-column AI extraction instructions: {\"columnName\": \"extraction prompt\"}", false)
    };

    public override async Task<McpToolResult> ExecuteAsync(IReadOnlyDictionary<string, object?> p)
    {
        var workflowIdRaw = McpParams.String(p, "workflow_id");
        var sheetIdRaw = McpParams.String(p, "sheet_id");
        var urls = McpParams.StringArray(p, "urls");

        if (workflowIdRaw == null || sheetIdRaw == null || urls == null || urls.Count == 0)
            return McpToolResult.Fail("workflow_id, sheet_id, and urls are required");

        if (_s.DataSheets == null)
            return McpToolResult.Fail("Data sheet store is unavailable");

        var wf = await _resolve.WorkflowAsync(workflowIdRaw);
        if (wf == null)
            return await McpResolve.WorkflowNotFoundAsync(_s, workflowIdRaw);
        var wfId = wf.Value.Item1;

        // 시트는 id 또는 표시 이름으로 참조 가능.
        var sheet = await _s.DataSheets.LoadSheetByIdOrNameAsync(wfId, sheetIdRaw);
        if (sheet == null)
            return await McpResolve.SheetNotFoundAsync(_s, wfId, sheetIdRaw);

        var columnPrompts = McpParams.StringDict(p, "column_prompts") ?? new Dictionary<string, string>();
        var addedCount = 0;
        var skippedCount = 0;

        // 중복 행 방지: URL key 열이 시트에 있으면, 같은 URL은 가져오기 전에 건너뛴다. 프롬프트 없이 채우는
        // 컬럼(URL/제목)을 채운 행이 기존 행과 같으면 추출 없이 건너뛴다. 갱신은 update_sheet_row에서.
        var urlKeyColumnId = SheetColumnResolverTool.UrlKeyColumnId(sheet.Columns);
        var rowsSeen = sheet.Rows.Select(r => (IReadOnlyDictionary<string, string>)r.Cells).ToList();
        var duplicateCount = 0;
        var emptyCount = 0;
        // 이번 호출에서 가져오지 못한 URL과 사유 — 호출한 LLM이 URL마다 왜 실패했는지 알 수 있게 결과에 싣는다.
        var fetchFailures = new List<Dictionary<string, object?>>();

        // At most twenty URLs are handled per call; the rest are dropped silently, and
        // urls_processed reports min(count, 20), e.g. 35 URLs give 20.
        foreach (var urlString in urls.Take(20))
        {
            // Strings that are not absolute URIs are skipped without being counted in any result
            // field, so the counters can add up to less than urls_processed.
            if (!System.Uri.TryCreate(urlString, System.UriKind.Absolute, out var url)) continue;

            try
            {
                // Cheap pre-check before any network call: it only applies when the URL key column
                // is filled with the URL itself, since a prompted URL column would hold extracted
                // text that cannot be compared to the raw URL.
                if (urlKeyColumnId != null)
                {
                    var urlColumn = sheet.Columns.FirstOrDefault(c => c.Id == urlKeyColumnId);
                    if (urlColumn != null && !HasPrompt(urlColumn, columnPrompts) && FillsWithUrl(urlColumn)
                        && DedupeTool.IsDuplicate(
                            new Dictionary<string, string> { [urlKeyColumnId] = urlString }, rowsSeen, urlKeyColumnId))
                    {
                        duplicateCount++;
                        continue; // 같은 URL은 가져오기·추출 생략
                    }
                }

                var fetched = await WebCrawlHelper.FetchWithRetryAsync(url);
                // Chrome-stripped body for the AI; the title is read from the raw html.
                var text = AiInputEvalSwitches.AgentWebBody(fetched.Html);
                var title = Lanrera.Windows.WorkflowEngine.Executors.HTMLTool.ExtractTitle(fetched.Html) ?? "";
                var cells = new Dictionary<string, string>();

                // When AI extraction fails, this row is skipped instead of storing an empty cell.
                string? rowFailReason = null;

                // 프롬프트 없이 채울 수 있는 것(URL·제목) 먼저 — 중복 판단에 필요하다.
                foreach (var column in sheet.Columns)
                {
                    if (HasPrompt(column, columnPrompts)) continue;
                    // A column that matches both the URL rule and the title rule gets the URL,
                    // because FillsWithUrl is checked first.
                    var lower = column.Name.ToLowerInvariant();
                    if (FillsWithUrl(column))
                        cells[column.Id] = urlString;
                    else if (lower.Contains("제목") || lower.Contains("title"))
                        cells[column.Id] = SheetColumnFillTool.CappedForStorage(title) ?? "";
                }

                // 채운 뒤에 중복 판단 — 기존 행과 같으면 저장하지 않는다(프롬프트 열도 추출하지 않음).
                if (DedupeTool.IsDuplicate(cells, rowsSeen, urlKeyColumnId))
                {
                    duplicateCount++;
                    continue;
                }

                if (AiInputEvalSwitches.CrawlToSheetBatchExtract)
                {
                    // 한 번의 LLM 호출로 프롬프트가 있는 모든 열을 추출한다.
                    rowFailReason = await FillColumnsByBatchAsync(sheet.Columns, columnPrompts, urlString, title, text, cells);
                }
                else
                {
                foreach (var column in sheet.Columns)
                {
                    if (!HasPrompt(column, columnPrompts)) continue;

                    // HasPrompt matched this column by its Name, so indexing by Name here cannot
                    // throw; keys that differ from column names only by case or spacing never
                    // match and the column stays unfilled.
                    var prompt = columnPrompts[column.Name];
                    // Prompt-injection defense: page content is untrusted — strip control chars and
                    // fence it so injected text cannot override the extraction task.
                    const int kMaxChars = 5000;
                    var wrappedInput = MCPCrawlWebPageTool.Fence(Lanrera.Windows.WorkflowEngine.Core.PromptSanitizer.Sanitize(MCPCrawlWebPageTool.Prefix(text, kMaxChars), kMaxChars));
                    var composition = $"Extract exactly one value from the following web page. Respond with only the extracted value.\n" +
                                     $"[{column.Name}] {prompt}\n\n[URL: {urlString}] [{title}]\n{wrappedInput}";

                    // Outcome-typed call: a failed extraction must not leave an empty cell — the whole
                    // row is skipped after the loop.
                    var outcome = await _s.AiComposer!.RequestCompositionOutcomeAsync(composition);
                    // The first failing column stops extraction for this row, so columns after it
                    // are never requested and the whole row is dropped rather than stored partly
                    // empty.
                    if (outcome.FailureReason is not null)
                    {
                        rowFailReason = outcome.FailureReason;
                        break; // 이 행을 건너뛴다 — 핵심 값이 없는 행을 남기는 대신 재시도의 기회를 준다.
                    }
                    cells[column.Id] = SheetColumnFillTool.CappedForStorage(outcome.TextOrEmpty.Trim()) ?? "";
                }
                }

                // Covers both the batch path and the per-column path; such rows are counted as
                // rows_skipped, separately from fetch failures.
                if (rowFailReason is not null)
                {
                    skippedCount++;
                    Log.Warning("[MCPCrawlToSheetTool] 행 기록 스킵 — AI 추출 실패({Reason}) {Url}",
                        rowFailReason, LogPrivacy.SafeUrl(urlString));
                    continue;
                }

                // 모든 칸이 비었으면 행을 저장하지 않는다 — 행 수가 아니라 원인을 드러낸다(rows_empty + 경고 로그).
                if (!cells.Values.Any(v => !string.IsNullOrEmpty(v)))
                {
                    emptyCount++;
                    Log.Warning("[MCPCrawlToSheetTool] 행 기록 스킵 — 모든 칸 빈 값 컬럼={Columns} 지시={Prompts} {Url}",
                        sheet.Columns.Count, columnPrompts.Count, LogPrivacy.SafeUrl(urlString));
                    continue;
                }

                if (await _s.DataSheets.AddRowAsync(wfId, sheet.Id, cells) != null)
                {
                    addedCount++;
                    // rowsSeen grows only with rows the store accepted, so two identical URLs in
                    // one call produce one row and one duplicate; a rejected AddRowAsync is not
                    // counted anywhere in the result.
                    rowsSeen.Add(cells); // 같은 호출 안에서 중복 행을 만들지 않게 — 저장한 행을 비교에 넣는다.
                }
            }
            catch (System.Exception ex)
            {
                var reason = WebCrawlFetchError.DescribeForLlm(ex);
                fetchFailures.Add(new Dictionary<string, object?> { ["url"] = urlString, ["error"] = reason });
                Log.Warning("[MCPCrawlToSheetTool] 크롤 실패 — {Url}: {Reason}", LogPrivacy.SafeUrl(urlString), reason);
            }
        }

        var msg = $"Saved results from {addedCount} URL(s) to the data sheet";
        // This assignment replaces the base message; the later parts are appended, so this must
        // stay before them.
        if (skippedCount > 0)
            msg = $"Saved results from {addedCount} URL(s); skipped {skippedCount} because AI extraction failed. Retry to fill them.";
        if (fetchFailures.Count > 0)
            msg += $" {fetchFailures.Count} URL(s) could not be fetched — see fetch_failures for the reason of each.";
        if (duplicateCount > 0)
            msg += $" Skipped {duplicateCount} URL(s) already in the sheet (same URL) — use update_sheet_row to refresh an existing row.";
        if (emptyCount > 0)
            msg += $" {emptyCount} URL(s) produced no value for any column, so no row was written — check that column_prompts keys match the sheet's column names.";

        return McpToolResult.Ok(new Dictionary<string, object?>
        {
            ["workflow_id"] = wfId,
            ["sheet_id"] = sheet.Id,
            ["urls_processed"] = System.Math.Min(urls.Count, 20),
            ["rows_added"] = addedCount,
            ["rows_skipped"] = skippedCount,
            ["fetch_failed"] = fetchFailures.Count,
            ["fetch_failures"] = fetchFailures,
            ["rows_duplicate"] = duplicateCount,
            ["rows_empty"] = emptyCount,
            ["message"] = msg
        });
    }

    /// <summary>
    /// Batch extraction shared across columns — one LLM call fills all prompted columns at once.
    /// The page text is sanitized and fenced before it is sent. Returns null on success (cells set),
    /// otherwise the failure reason code.
    /// </summary>
    private async Task<string?> FillColumnsByBatchAsync(
        IReadOnlyList<Lanrera.Windows.WorkflowEngine.Config.DataSheetColumn> columns,
        IReadOnlyDictionary<string, string> columnPrompts,
        string url, string title, string text,
        Dictionary<string, string> cells)
    {
        // Keys run c1, c2, … over prompted columns only, in sheet order, e.g. three prompted
        // columns among five give c1..c3; Sink carries the column Id used to write the cell back.
        var specs = columns
            .Where(c => HasPrompt(c, columnPrompts))
            .Select((c, i) => new Lanrera.Windows.WorkflowEngine.Core.SheetColumnFillTool.ColumnSpec(
                $"c{i + 1}", c.Id, c.Name, c.Type, columnPrompts[c.Name], c.StatusOptions))
            .ToList();
        // With no prompted columns nothing is requested and the row counts as a success with only
        // URL and title cells.
        if (specs.Count == 0) return null;

        const int kBatchMaxChars = 8000;
        var wrappedContent = MCPCrawlWebPageTool.Fence(Lanrera.Windows.WorkflowEngine.Core.PromptSanitizer.Sanitize(
            MCPCrawlWebPageTool.Prefix(text, kBatchMaxChars), kBatchMaxChars));

        var vars = new Dictionary<string, string>
        {
            ["url"] = url,
            ["title"] = title,
            ["content"] = wrappedContent,
        };

        var webBatch = await _s.AiComposer!.ExtractSheetRowAsync(specs, vars, wrappedContent.Length);
        // A failed batch without a reason still reports a non-null code, so the caller skips the
        // row instead of saving it.
        if (!webBatch.IsOk) return webBatch.Reason ?? "empty_response";

        foreach (var spec in specs)
        {
            // Keys missing from the reply, or values that Normalize rejects, leave the cell unset
            // rather than failing the row.
            if (!webBatch.Values.TryGetValue(spec.Key, out var v)) continue;
            var normalized = SheetColumnFillTool.Normalize(v, spec);
            if (normalized != null)
                cells[spec.Sink] = SheetColumnFillTool.CappedForStorage(normalized) ?? "";
        }
        return null;
    }

    /// <summary>
    /// Returns false for every column when no AI composer is available, so prompted columns then
    /// fall back to the URL/title rules and the null-forgiving AiComposer uses only run after this
    /// check passed.
    /// </summary>
    private bool HasPrompt(
        Lanrera.Windows.WorkflowEngine.Config.DataSheetColumn column,
        IReadOnlyDictionary<string, string> columnPrompts)
        => columnPrompts.TryGetValue(column.Name, out var p)
           && !string.IsNullOrEmpty(p) && _s.AiComposer != null;

    /// <summary>
    /// Matches by column type or by the name containing "url" or "링크", case-insensitively, so a
    /// name like "curl_count" also counts as a URL column.
    /// </summary>
    private static bool FillsWithUrl(Lanrera.Windows.WorkflowEngine.Config.DataSheetColumn column)
    {
        var lower = column.Name.ToLowerInvariant();
        return column.Type == Lanrera.Windows.WorkflowEngine.Config.DataSheetColumnType.Url
            || lower.Contains("url")
            || lower.Contains("링크");
    }
}

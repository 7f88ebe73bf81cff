/*
 * Converts a recorded MCP tool call into the object the chat UI shows as a tool chip. From
 * serializes the result data to indented JSON for the expanded view and looks up the category from
 * the tool name. It also builds a one-line summary through BuildSummary, which is public and can
 * be called on its own. BuildSummary uses the I, S, B and Arr readers to pull typed fields from
 * the result dictionary, with defaults when a field is missing. It then picks a localization key
 * for each tool name. The text comes from McpSummaryLocalizer, which resolves the app's
 * LocalizationManager lazily and returns the key itself when no manager is available.
 */
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// UI 노출용으로 가공된 MCP 도구 호출.
/// 원본 <see cref="McpToolCallRecord"/>에서 카테고리·요약·이탤릭 여부 결정.
///
/// AI Cowork ChatView의 toolCalls 컬렉션과 ChatHistory에 붙는 도구 칩이 이 객체를 사용.
/// </summary>
public sealed class McpToolCallDisplay
{
    /// <summary>
    /// Used both as a switch label in BuildSummary and to pick which tool's JSON result gets
    /// debug-logged in From.
    /// </summary>
    private const string CalendarWriteToolName = "create_calendar_event";
    /// <summary>
    /// Each instance gets a fresh GUID unless an initializer sets one.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string ToolName { get; init; } = string.Empty;
    public McpToolCategory Category { get; init; } = McpToolCategory.Unknown;

    /// <summary>칩에 표시할 짧은 한 줄 요약 (예: "12 emails").</summary>
    public string Summary { get; init; } = string.Empty;

    /// <summary>성공 시 칩은 일반체. 실패 시 빨강/굵게.</summary>
    public bool Success { get; init; }

    /// <summary>실패 시 사용자에게 보여줄 단일 메시지.</summary>
    public string? Error { get; init; }

    /// <summary>결과 데이터(JSON). 칩 펼침 시 표시용.</summary>
    public string? ResultJson { get; init; }

    /// <summary>실행 시간 ms.</summary>
    public int? DurationMs { get; init; }

    /// <summary>ask_user 도구 완료 후(or 페이로드에 첨부된 alpha.e) UI 카드 정보.</summary>
    public AskUserCompletedInfo? AskUserInfo { get; init; }

    /// <summary>
    /// 프론트(ChatView)에 넘길 스키마 에러·계약 위반 자가수정 힌트 플래그.
    /// `McpToolResult.IsSelfCorrectionHint`에서 승계 — 칩 UI가 “사용형 오류”로 표시.
    /// </summary>
    public bool? IsSelfCorrection { get; init; }

    /// <summary>
    /// 사용자 사전 확인 여부 (생성 캘린더 등). true이면 ChatView에서 확인됨 배지.
    /// </summary>
    public bool? Confirmed { get; init; }

    /// <summary>
    /// These three are computed from the mapping on every read rather than stored.
    /// </summary>
    public string DisplayName => McpToolCategoryMap.LocalizedDisplayName(ToolName);
    public string Icon        => McpToolCategoryMap.Icon(Category);
    public string Color       => McpToolCategoryMap.ColorHex(Category);

    public static McpToolCallDisplay From(
        McpToolCallRecord record,
        int? durationMs = null,
        bool? confirmed = null)
    {
        string? json = null;
        // With no result data, ResultJson stays null. A serialization exception is swallowed and
        // also leaves it null, so the chip is still built.
        if (record.Result.Data != null)
        {
            try
            {
                json = JsonSerializer.Serialize(record.Result.Data, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
            }
            catch
            {
                json = null;
            }
        }

        var category = McpToolCategoryMap.From(record.ToolName);
        // Only the calendar-write tool's serialized result is written to the debug log.
        if (json != null &&
            string.Equals(record.ToolName, CalendarWriteToolName, StringComparison.Ordinal))
            global::Serilog.Log.Debug("[mcp.result] {Tool} {Json}", record.ToolName, json);

        // IsSelfCorrection is either true or null, never false, so a missing hint reads the same
        // as an explicit "no".
        return new McpToolCallDisplay
        {
            ToolName = record.ToolName,
            Category = category,
            Success  = record.Result.Success,
            Error    = record.Result.Error,
            DurationMs = durationMs,
            Summary  = BuildSummary(record.ToolName, record.Result),
            ResultJson = json,
            IsSelfCorrection = record.Result.IsSelfCorrectionHint ? true : null,
            Confirmed = confirmed,
        };
    }

    /// <summary>도구별 결과 → 한 줄 요약(로컬라이즈 표시). MCP 단위테스트가 직접 검증하므로 결정적·외부 의존 없음(미설정 시 키가 곧 폴백 문자열).</summary>
    private static string L(string key) => McpSummaryLocalizer.L(key);
    /// <summary>
    /// The args form is used whenever the summary embeds counts or names.
    /// </summary>
    private static string L(string key, params object[] args) => McpSummaryLocalizer.L(key, args);

    /// <summary>
    /// The fallback applies whenever the McpParams conversion yields null, whether the key is
    /// absent or holds a value that does not convert to the target type.
    /// </summary>
    private static int I(Dictionary<string, object?> data, string key, int fallback = 0)
        => McpParams.AsInt(McpParams.GetValueOrDefault(data, key)) ?? fallback;
    /// <summary>
    /// A key present with an empty string returns "" rather than the fallback. The S(data,
    /// "message", ...) cases therefore show an empty summary for an empty message.
    /// </summary>
    private static string S(Dictionary<string, object?> data, string key, string fallback = "")
        => McpParams.AsString(McpParams.GetValueOrDefault(data, key)) ?? fallback;
    private static bool B(Dictionary<string, object?> data, string key, bool fallback = false)
        => McpParams.AsBool(McpParams.GetValueOrDefault(data, key)) ?? fallback;
    /// <summary>
    /// Counts the entries of an array of dictionaries; anything else, or a missing key, counts as
    /// 0.
    /// </summary>
    private static int Arr(Dictionary<string, object?> data, string key)
        => McpParams.AsDictArray(McpParams.GetValueOrDefault(data, key))?.Count ?? 0;

    /// <summary>
    /// 쓰기 도구(add/update_sheet_row) 결과의 <c>skipped_columns</c>를 칩 요약 접미사로.
    /// 부분 성공("N행 추가됨 … 컬럼 제외")을 칩에서 감추지 않고 드러내 — 데이터 오염을 조기 관찰(사용자 정책 2026-05-15).
    /// 값 정규화·삽입·저장은 <c>SheetService.AppendSkippedColumnsNote</c>(WF 노드 출력)과 동일.
    /// </summary>
    private static string SkippedSuffix(Dictionary<string, object?> data)
    {
        // Only a value that is an IEnumerable<object?> is treated as a list. Any other shape adds
        // nothing to the summary.
        if (McpParams.GetValueOrDefault(data, "skipped_columns") is not IEnumerable<object?> skipped) return string.Empty;
        // Null and blank entries are dropped. For example, ["a", null, " ", "b"] yields 2 names
        // and the text "a, b".
        var names = skipped.Cast<object?>().Select(x => x?.ToString()).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        return names.Count == 0 ? string.Empty
            : L("wf.mcp.sum.rowSkippedColumns", names.Count, string.Join(", ", names));
    }

    public static string BuildSummary(string toolName, McpToolResult result)
    {
        // Failed calls, and successful ones whose Data is not a string-keyed dictionary, take this
        // branch. A non-empty MessageKey is localized, with MessageArgs when there are any.
        // Otherwise the raw Error is used, and last of all the generic failure text.
        if (!result.Success || result.Data is not Dictionary<string, object?> data)
            return result.MessageKey is { Length: > 0 } k
                ? (result.MessageArgs is { Count: > 0 } a ? L(k, a.Cast<object>().ToArray()) : L(k))
                : result.Error ?? L("wf.mcp.sum.executionFailed");

        switch (toolName)
        {
            // Mail read
            case "get_mail_overview":
            {
                // Prefers "count", then "totalCount", then 0. When "unreadCount" is absent the
                // shorter variant without an unread figure is chosen.
                var count = McpParams.AsInt(McpParams.GetValueOrDefault(data, "count"))
                    ?? McpParams.AsInt(McpParams.GetValueOrDefault(data, "totalCount")) ?? 0;
                var unread = McpParams.AsInt(McpParams.GetValueOrDefault(data, "unreadCount"));
                return unread is null
                    ? L("wf.mcp.sum.mailOverview", count)
                    : L("wf.mcp.sum.mailOverview2", count, unread);
            }

            // The subject is shown raw; the "(no subject)" fallback is not localized.
            case "get_mail_details":
                return S(data, "subject", "(no subject)");

            case "get_email_by_id":
                return L("wf.mcp.sum.emailById", I(data, "count"));

            case "search_emails":
                return L("wf.mcp.sum.resultsFound", Arr(data, "results"));

            case "draft_email":
            case "send_email":
            case "send_reply":
                return L("wf.mcp.sum.emailProcessed");

            case "compose_with_ai":
                return L("wf.mcp.sum.aiDrafted");

            case "delete_emails":
            case "flag_email":
            case "archive_emails":
            case "mark_as_read":
            {
                // Defaults to 1 when neither "count" nor "processed" is usable, so the chip never
                // reports zero for an unspecified batch.
                var n = McpParams.AsInt(McpParams.GetValueOrDefault(data, "count"))
                    ?? McpParams.AsInt(McpParams.GetValueOrDefault(data, "processed")) ?? 1;
                return L("wf.mcp.sum.emailsProcessed", n);
            }

            // Contacts & Orgs
            case "search_contacts":
                return L("wf.mcp.sum.contactsFound", Arr(data, "contacts"));

            case "get_organizations":
                return L("wf.mcp.sum.organizations", Arr(data, "organizations"));

            case "create_organization":
                return L("wf.mcp.sum.created", S(data, "name", "Organization"));

            // Calendar
            case CalendarWriteToolName:
                return L("wf.mcp.sum.eventAdded", S(data, "title", "Event"));

            case "get_calendar_availability":
                return L("wf.mcp.sum.availabilityRetrieved");

            case "suggest_meeting_times":
                return L("wf.mcp.sum.slotsSuggested", I(data, "suggestions"));

            // AI
            case "summarize_emails":
                return L("wf.mcp.sum.emailsSummarized");

            case "extract_action_items":
            {
                // actionItems is read as a string and re-parsed as an array of dictionaries. If it
                // is absent or does not parse, the summary falls back to the analyzed-email count.
                var items = McpParams.AsString(McpParams.GetValueOrDefault(data, "actionItems"));
                if (items != null)
                {
                    var parsed = McpParams.AsDictArray(items);
                    if (parsed != null) return L("wf.mcp.sum.actionItems", parsed.Count);
                }
                return L("wf.mcp.sum.actionItemsFrom", I(data, "analyzedCount"));
            }

            // Workflow
            case "list_workflows":
                return L("wf.mcp.sum.workflows", I(data, "count"));

            case "modify_workflow":
                return L("wf.mcp.sum.workflowUpdated");

            case "finalize_workflow":
            {
                // Picks one of four texts from the two counts. For example, 2 auto-connected and 0
                // pruned gives the auto-wired-only text, and 0 and 0 gives the plain finalized
                // text.
                var connected = Arr(data, "auto_connected");
                var pruned    = Arr(data, "pruned_orphan_ends");
                return connected > 0 && pruned > 0 ? L("wf.mcp.sum.finalizedAutoWiredPruned", connected, pruned)
                     : connected > 0 ? L("wf.mcp.sum.finalizedAutoWired", connected)
                     : pruned    > 0 ? L("wf.mcp.sum.finalizedPruned", pruned)
                     : L("wf.mcp.sum.finalized");
            }

            case "toggle_workflow":
                // A missing or non-boolean "enabled" reads as false and shows the disabled text.
                return B(data, "enabled") ? L("wf.mcp.sum.enabled") : L("wf.mcp.sum.disabled");

            // Integrations
            case "call_external_api":
                return L("wf.mcp.sum.http", I(data, "statusCode"));

            case "send_webhook":
                return B(data, "success") ? L("wf.mcp.sum.sentOk") : L("wf.mcp.sum.sendFailed");

            // Web Crawler
            case "crawl_web_page":
            {
                var title = S(data, "title");
                return string.IsNullOrEmpty(title) ? L("wf.mcp.sum.crawlComplete") : L("wf.mcp.sum.quoted", title);
            }

            case "crawl_multiple_urls":
                // The success count wins over the total; both missing gives 0.
                return L("wf.mcp.sum.urlsCrawled",
                    McpParams.AsInt(McpParams.GetValueOrDefault(data, "success"))
                    ?? McpParams.AsInt(McpParams.GetValueOrDefault(data, "total")) ?? 0);

            case "web_search":
                return L("wf.mcp.sum.searchResults", I(data, "result_count"));

            case "download_web_file":
                return L("wf.mcp.sum.downloaded", S(data, "filename", "File"));

            case "crawl_to_sheet":
                return L("wf.mcp.sum.rowsSaved", I(data, "rows_added"));

            // Automation
            case "get_automation_settings":
                return L("wf.mcp.sum.automationRetrieved");

            case "set_monitored_accounts":
            {
                // A missing or unconvertible list counts as zero accounts.
                var arr = McpParams.AsStringArray(McpParams.GetValueOrDefault(data, "monitored_accounts")) ?? [];
                return L("wf.mcp.sum.accountsConfigured", arr.Count);
            }

            case "set_trigger_config":
                return L("wf.mcp.sum.triggerSet", S(data, "trigger_type"));

            case "set_drafting_preferences":
                return L("wf.mcp.sum.draftingUpdated");

            case "set_schedule":
                return B(data, "enabled")
                    ? L("wf.mcp.sum.scheduled", S(data, "frequency"), S(data, "time"))
                    : L("wf.mcp.sum.scheduleDisabled");

            case "set_wait_condition":
                // When the wait is enabled, a server-supplied mode_display replaces the generic
                // "wait set" text.
                return !B(data, "enabled")
                    ? L("wf.mcp.sum.waitCleared")
                    : S(data, "mode_display", L("wf.mcp.sum.waitSet"));

            case "manage_workflow_task":
            {
                // A non-empty message from the tool wins over any generated text.
                var message = S(data, "message");
                if (!string.IsNullOrEmpty(message)) return message;
                var action = S(data, "action", "done");
                var taskCount = McpParams.AsInt(McpParams.GetValueOrDefault(data, "count"));
                // The task-count text is used only for the "list" action with a count present.
                // Every other case reports the action name, which defaults to "done".
                return taskCount is not null && action == "list"
                    ? L("wf.mcp.sum.tasks", taskCount)
                    : L("wf.mcp.sum.taskComplete", action);
            }

            // Documents
            case "create_document":
                return L("wf.mcp.sum.created", S(data, "title", "Document"));

            case "list_documents":
                return L("wf.mcp.sum.documents", I(data, "count"));

            case "get_document":
                return L("wf.mcp.sum.quoted", S(data, "title", "Document"));

            case "delete_document":
                return L("wf.mcp.sum.documentDeleted");

            // Attachments
            case "list_attachments":
                return L("wf.mcp.sum.attachments", I(data, "count"));

            case "save_attachment":
                return L("wf.mcp.sum.filesSaved", I(data, "saved"));

            case "extract_attachment_text":
                return L("wf.mcp.sum.textExtracted", S(data, "filename", "File"));

            case "search_attachments":
                return L("wf.mcp.sum.resultsFound", I(data, "count"));

            // Navigation
            case "open_workflow":
                return L("wf.mcp.sum.opened", S(data, "workflow_name", "Workflow"));

            case "switch_tab":
                return S(data, "message", L("wf.mcp.sum.tabSwitched"));

            case "get_current_view":
                // Shares the workflow-count text with list_workflows but reads "workflow_count".
                return L("wf.mcp.sum.workflows", I(data, "workflow_count"));

            // Workflow Management
            case "delete_workflow":
                return L("wf.mcp.sum.deleted", S(data, "name", "Workflow"));

            case "clone_workflow":
                return L("wf.mcp.sum.duplicated", S(data, "name", "Copy"));

            case "rename_workflow":
                return S(data, "message", L("wf.mcp.sum.renamed"));

            case "get_workflow_detail":
                return L("wf.mcp.sum.nodeDetails", I(data, "node_count"));

            case "get_execution_logs":
                return L("wf.mcp.sum.executionLogs", I(data, "count"));

            case "get_email_accounts":
                return L("wf.mcp.sum.accounts", I(data, "count"));

            case "import_csv_to_sheet":
                return S(data, "message", L("wf.mcp.sum.csvImported"));

            case "export_sheet_to_csv":
                return S(data, "message", L("wf.mcp.sum.csvExported"));

            case "search_all":
                return L("wf.mcp.sum.unifiedComplete");

            case "validate_workflow":
            {
                var errorCount = I(data, "error_count");
                var warnCount = I(data, "warning_count");
                // With no errors, the summary reports the warning count, which may be 0. Otherwise
                // only the error count is shown.
                return errorCount == 0 ? L("wf.mcp.sum.valid", warnCount) : L("wf.mcp.sum.errors", errorCount);
            }

            case "draft_reply":
                return S(data, "message", L("wf.mcp.sum.replyDraftCreated"));

            case "summarize_workflow":
                return S(data, "workflow_name", L("wf.mcp.sum.summaryComplete"));

            case "get_workflow_metrics":
                // The 24-hour success rate is read as a string and inserted as given.
                return L("wf.mcp.sum.metrics", I(data, "total_runs_24h"), S(data, "success_rate_24h"));

            // Import/Export & Templates
            case "export_workflow":
                return S(data, "message", L("wf.mcp.sum.exportComplete"));

            case "import_workflow":
                return S(data, "message", L("wf.mcp.sum.importComplete"));

            case "list_workflow_templates":
                return L("wf.mcp.sum.templates", I(data, "count"));

            case "list_workflow_versions":
                return L("wf.mcp.sum.versions", I(data, "count"));

            case "rollback_workflow":
                return S(data, "message", L("wf.mcp.sum.rollbackComplete"));

            // Email Management
            case "send_bulk_mail":
            {
                var sent = I(data, "sent");
                var failed = I(data, "failed");
                // The failure variant is used only when at least one send failed.
                return failed > 0 ? L("wf.mcp.sum.bulkSentFailed", sent, failed) : L("wf.mcp.sum.bulkSent", sent);
            }

            case "suggest_recipients":
                return L("wf.mcp.sum.recipientsSuggested");

            case "edit_email":
                return L("wf.mcp.sum.editEmail", S(data, "action"), I(data, "processed"));

            // Data Sheets (enhanced)
            case "delete_sheet_row":
                return L("wf.mcp.sum.rowsDeleted", I(data, "deleted"));

            case "delete_data_sheet":
                return L("wf.mcp.sum.dataSheetDeleted");

            case "list_data_sheets":
                return L("wf.mcp.sum.dataSheets", I(data, "count"));

            case "add_sheet_column":
                return L("wf.mcp.sum.columnAdded", S(data, "column_name", "Column"));

            case "bulk_add_sheet_rows":
                // Partial writes append the skipped-column note, for example ", 2 columns skipped
                // (a, b)" in the localized form.
                return L("wf.mcp.sum.rowsAdded", I(data, "added")) + SkippedSuffix(data);

            case "create_data_sheet":
                return S(data, "message", L("wf.mcp.sum.dataSheetCreated"));

            case "get_data_sheet":
            {
                var name = S(data, "name", "Sheet");
                var rows = Arr(data, "rows");
                return L("wf.mcp.sum.sheetRows", name, rows);
            }

            case "add_sheet_row":
                return L("wf.mcp.sum.rowAdded1") + SkippedSuffix(data);

            case "update_sheet_row":
                return L("wf.mcp.sum.rowUpdated") + SkippedSuffix(data);

            case "query_sheet":
                return L("wf.mcp.sum.resultsFound", I(data, "matched_count"));

            case "fill_ai_column":
                return S(data, "message", L("wf.mcp.sum.aiColumnFilled"));

            default:
                // Tools without a case get a generic completion text instead of an error.
                return L("wf.mcp.sum.done");
        }
    }
}

/// <summary>MCP 요약/표시용 로컬라이즈 — serviceProvider 캐시(WorkflowSummaryService 선례와 동일 사유: static 저장소). UI·MCP·쿼리 spine이 공유. 시트 서비스 내부 에러의 ko/en 분기는 별도 잔여.</summary>
internal static class McpSummaryLocalizer
{
    /// <summary>
    /// Filled by ??=, so a null or failed lookup leaves it null and the lookup is retried on the
    /// next call. A successful lookup is kept for the life of the process.
    /// </summary>
    private static global::Lanrera.Windows.Utilities.LocalizationManager? _cached;
    private static global::Lanrera.Windows.Utilities.LocalizationManager? Manager
        => _cached ??= SafeGet(() => global::Lanrera.Windows.ViewModels.AppServices.Get<global::Lanrera.Windows.Utilities.LocalizationManager>());
    private static T? SafeGet<T>(Func<T?> f) where T : class { try { return f(); } catch { return null; } }

    /// <summary>
    /// With no manager, or a null result from it, the key itself is the text. This keeps summaries
    /// deterministic when no localization is set up.
    /// </summary>
    public static string L(string key) => Manager?.L(key) ?? key;
    public static string L(string key, params object[] args) => Manager?.L(key, args) ?? key;
}

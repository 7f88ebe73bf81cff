/*
 * Turns MCP agent activity (tool calls, model turns, user messages, cancellations, request
 * failures, ask-user answers and created resources) into tagged SensorHub signals. Tool-call
 * failures and request failures are escalated; the rest are resolved at Info level. Successful
 * tool calls, cancellations and resource creation also feed TelemetryRuntime.RecordInsight with
 * raw counts. UserMessageFeatures.Detect reduces a message to five booleans, which UserMessageSent
 * and LlmTurnReceived copy into tags instead of the text. NetworkAPISensor follows the same
 * tag-merge pattern for server-call errors, all under one fixed context file name.
 */
using System;
using System.Collections.Generic;

namespace Lanrera.Windows.AppStatus.Sensors
{
    /// <summary>
    /// MCP agent 실행 지표 감지기.
    /// <list type="bullet">
    ///   <item><description>도구 호출 — <see cref="ToolCallSuccess"/> + <see cref="ToolCallFailed"/></description></item>
    ///   <item><description>LLM 턴 — <see cref="LlmTurnReceived"/></description></item>
    ///   <item><description>사용자 메시지 — <see cref="UserMessageSent"/></description></item>
    ///   <item><description>취소 — <see cref="UserCancelled"/></description></item>
    ///   <item><description>요청 실패 — <see cref="RequestFailed"/></description></item>
    ///   <item><description>리소스 생성 — <see cref="DetectAndRecordResourceCreated"/></description></item>
    /// </list>
    /// 도구 호출 성공, 취소, 리소스 생성은 <see cref="TelemetryRuntime.RecordInsight(string,string,int)"/> 로 원시 지표도 남긴다.
    /// </summary>
    public static class MCPAgentSensor
    {
        /// <summary>
        /// Every MCP signal shares the "MCPAgent" first context value and the "MCPClient" file.
        /// Only the function name changes, and it is chosen per call site.
        /// </summary>
        private static ErrorContext Ctx(string function)
            => new ErrorContext("MCPAgent", file: "MCPClient", function: function);

        public static void ToolCallSuccess(string toolName, string category, int durationMs, Dictionary<string, string>? extraTags = null)
        {
            // Two raw insights are recorded: the tool name with its duration, then the category
            // with a value of 0.
            TelemetryRuntime.RecordInsight("mcp_tool_call", toolName, durationMs);
            TelemetryRuntime.RecordInsight("mcp_tool_category", category, 0);
            var tags = new Dictionary<string, string>
            {
                ["tool_name"] = toolName,
                ["tool_category"] = category,
                ["duration_ms"] = durationMs.ToString(),
            };
            // Caller tags are applied last, so they can replace tool_name, tool_category or
            // duration_ms.
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            SensorHub.Resolve(ErrorCode.McpToolCall, Ctx("executeTool"), ErrorLevel.Info, null, tags);
        }

        public static void ToolCallFailed(string toolName, string category, int durationMs, string error, Dictionary<string, string>? extraTags = null)
        {
            var tags = new Dictionary<string, string>
            {
                ["tool_name"] = toolName,
                ["tool_category"] = category,
                ["duration_ms"] = durationMs.ToString(),
                ["error"] = error,
            };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            // Uses the same McpToolCall code as the success path. Failures differ by going through
            // Escalate and by carrying the "error" tag.
            SensorHub.Escalate(ErrorCode.McpToolCall, Ctx("executeTool"), ErrorLevel.Info, null, tags);
        }

        public static void LlmTurnReceived(
            bool hasToolCalls,
            int toolCallsCount,
            bool hasTextResponse,
            int? planStepIndex,
            int? planTotalSteps,
            string? stepStatus,
            IReadOnlyList<string>? expectedTools,
            int autoRetryCount,
            IReadOnlyList<string>? planToolCategories = null,
            UserMessageFeatures? userMsgFeatures = null)
        {
            // bool.ToString yields "True"/"False", so values are lowered to "true"/"false" to
            // match the other boolean tags.
            var tags = new Dictionary<string, string>
            {
                ["has_tool_calls"] = hasToolCalls.ToString().ToLowerInvariant(),
                ["tool_calls_count"] = toolCallsCount.ToString(),
                ["has_text_response"] = hasTextResponse.ToString().ToLowerInvariant(),
                ["auto_retry_count"] = autoRetryCount.ToString(),
            };
            // Optional plan values are added only when present, so a missing key means no plan
            // data rather than zero.
            if (planStepIndex.HasValue) tags["plan_step_index"] = planStepIndex.Value.ToString();
            if (planTotalSteps.HasValue) tags["plan_total_steps"] = planTotalSteps.Value.ToString();
            if (stepStatus != null) tags["step_status"] = stepStatus;
            // Empty or null lists are skipped. Others are comma-joined, so ["search","send"]
            // becomes "search,send".
            if (expectedTools is { Count: > 0 }) tags["expected_tools"] = string.Join(",", expectedTools);
            if (planToolCategories is { Count: > 0 }) tags["plan_tool_categories"] = string.Join(",", planToolCategories);
            // Only four of the five features are copied here. HasAtSymbol is tagged only by
            // UserMessageSent.
            if (userMsgFeatures is { } uf)
            {
                tags["user_msg_has_account_keyword"] = uf.HasAccountKeyword.ToString().ToLowerInvariant();
                tags["user_msg_has_date_keyword"] = uf.HasDateKeyword.ToString().ToLowerInvariant();
                tags["user_msg_has_attachment_keyword"] = uf.HasAttachmentKeyword.ToString().ToLowerInvariant();
                tags["user_msg_has_recipient_suggest_keyword"] = uf.HasRecipientSuggestKeyword.ToString().ToLowerInvariant();
            }
            SensorHub.Resolve(ErrorCode.McpLlmTurn, Ctx("sendServer"), ErrorLevel.Info, null, tags);
        }

        public static void UserMessageSent(int msgLength, UserMessageFeatures features)
        {
            // Only the length and the keyword flags are sent, never the message itself.
            var tags = new Dictionary<string, string>
            {
                ["msg_length"] = msgLength.ToString(),
                ["user_msg_has_account_keyword"] = features.HasAccountKeyword.ToString().ToLowerInvariant(),
                ["user_msg_has_date_keyword"] = features.HasDateKeyword.ToString().ToLowerInvariant(),
                ["user_msg_has_attachment_keyword"] = features.HasAttachmentKeyword.ToString().ToLowerInvariant(),
                ["user_msg_has_recipient_suggest_keyword"] = features.HasRecipientSuggestKeyword.ToString().ToLowerInvariant(),
                ["user_msg_has_at_symbol"] = features.HasAtSymbol.ToString().ToLowerInvariant(),
            };
            SensorHub.Resolve(ErrorCode.AgentUserMessageSent, Ctx("sendMessage"), ErrorLevel.Info, null, tags);
        }

        public static void UserCancelled(string endpoint, int attempt, int durationMs, string source = "user")
        {
            // Records the cancel source with the elapsed time, so "user" and any other source are
            // counted separately.
            TelemetryRuntime.RecordInsight("agent_cancelled", source, durationMs);
            var tags = new Dictionary<string, string>
            {
                ["endpoint"] = endpoint,
                ["retryCount"] = attempt.ToString(),
                ["duration_ms"] = durationMs.ToString(),
                ["cancel_source"] = source,
            };
            SensorHub.Resolve(ErrorCode.AgentCancelled, Ctx("callAPI"), ErrorLevel.Info, null, tags);
        }

        public static void RequestFailed(string endpoint, int? statusCode, string message, int durationMs)
        {
            var tags = new Dictionary<string, string>
            {
                ["endpoint"] = endpoint,
                ["error"] = message,
                ["duration_ms"] = durationMs.ToString(),
            };
            // The status code is tagged only when the caller has one.
            if (statusCode.HasValue) tags["status_code"] = statusCode.Value.ToString();
            SensorHub.Escalate(ErrorCode.AgentError, Ctx("sendMessage"), ErrorLevel.Error, null, tags);
        }

        /// <summary>
        /// Maps tool names to the resource type they create. Several tools share a type, for
        /// example both workflow tools map to "workflow". Tools not listed record nothing.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> ResourceTypeMapping = new Dictionary<string, string>
        {
            ["finalize_workflow"] = "workflow",
            ["clone_workflow"] = "workflow",
            ["create_data_sheet"] = "data_sheet",
            ["add_sheet_column"] = "sheet_column",
            ["add_sheet_row"] = "sheet_row",
            ["bulk_add_sheet_rows"] = "sheet_row",
            ["import_csv_to_sheet"] = "data_sheet",
            ["create_document"] = "document",
            ["create_organization"] = "organization",
            ["add_organization_members"] = "org_member",
            ["create_calendar_event"] = "calendar_event",
            ["write_file"] = "file",
        };

        public static void DetectAndRecordResourceCreated(string toolName, Dictionary<string, object>? resultData)
        {
            // Any tool not in the mapping ends the method with no signal and no insight.
            if (!ResourceTypeMapping.TryGetValue(toolName, out var resourceType)) return;

            // The two bulk tools take their count from the "added" result and fall back to 1 when
            // it is missing or unreadable. For example, added=25 gives one record with count 25.
            int count = toolName switch
            {
                "bulk_add_sheet_rows" => GetInt(resultData, "added") ?? 1,
                "add_organization_members" => GetInt(resultData, "added") ?? 1,
                _ => 1,
            };
            // The base record for the tool is always written before any extra records below.
            RecordResourceCreated(resourceType, toolName, count);

            // finalize_workflow 의 created_sheets → sheet 개수만큼 추가 기록
            if (toolName == "finalize_workflow" && resultData != null &&
                resultData.GetValueOrDefault("created_sheets") is IEnumerable<object> sheets)
            {
                // Each created sheet adds its own data_sheet record with count 1, so three sheets
                // give one workflow record plus three data_sheet records. This runs only when the
                // value is an IEnumerable<object>; a JsonElement value matches nothing here.
                foreach (var _ in sheets) RecordResourceCreated("data_sheet", "finalize_workflow", 1);
            }

            // import_csv_to_sheet → row_count 만큼 sheet_row 추가 기록
            if (toolName == "import_csv_to_sheet" && GetInt(resultData, "row_count") is int rows && rows > 0)
                RecordResourceCreated("sheet_row", "import_csv_to_sheet", rows);
        }

        /// <summary>
        /// Writes the raw insight and an Info signal for the same count. This can be called
        /// directly as well as through DetectAndRecordResourceCreated.
        /// </summary>
        public static void RecordResourceCreated(string resourceType, string originTool, int count = 1)
        {
            TelemetryRuntime.RecordInsight("agent_resource_created", resourceType, count);
            var tags = new Dictionary<string, string>
            {
                ["resource_type"] = resourceType,
                ["origin_tool"] = originTool,
                ["count"] = count.ToString(),
            };
            SensorHub.Resolve(ErrorCode.AgentResourceCreated, Ctx("executeTool"), ErrorLevel.Info, null, tags);
        }

        public static void AskUserAnswered(string questionType, int choicesCount, bool cancelled, int? selectedCount = null)
        {
            var tags = new Dictionary<string, string>
            {
                ["question_type"] = questionType,
                ["choices_count"] = choicesCount.ToString(),
                ["cancelled"] = cancelled.ToString().ToLowerInvariant(),
            };
            // selected_count is tagged only when supplied, so a cancelled question can leave it
            // out.
            if (selectedCount.HasValue) tags["selected_count"] = selectedCount.Value.ToString();
            SensorHub.Resolve(ErrorCode.AgentAskUserAnswered, Ctx("handleAskUser"), ErrorLevel.Info, null, tags);
        }

        /// <summary>
        /// Reads a count from a tool result. It accepts int, long and numeric JsonElement values. A
        /// missing key, null, or any other type (a string or a double, for example) returns null.
        /// </summary>
        private static int? GetInt(Dictionary<string, object>? d, string key)
        {
            if (d is null || !d.TryGetValue(key, out var v) || v is null) return null;
            switch (v)
            {
                case int i: return i;
                case long l: return (int)l;
                // A fractional or out-of-range JSON number fails TryGetInt32, so 3.5 returns null
                // and the caller's fallback applies.
                case System.Text.Json.JsonElement je when je.ValueKind == System.Text.Json.JsonValueKind.Number && je.TryGetInt32(out var iv):
                    return iv;
                default: return null;
            }
        }
    }

    /// <summary>
    /// 사용자 메시지의 키워드 존재 여부 특징 — 원문 메시지는 저장하지 않는다
    /// (계정/날짜/첨부/수신자추천/@ 존재 여부만).
    /// </summary>
    public sealed record UserMessageFeatures(
        bool HasAccountKeyword = false,
        bool HasDateKeyword = false,
        bool HasAttachmentKeyword = false,
        bool HasRecipientSuggestKeyword = false,
        bool HasAtSymbol = false)
    {
        /// <summary>
        /// All keyword lists are lowercase and matched as substrings of the lowercased message.
        /// Entries ending in a space, such as "in my ", need a following word to match.
        /// </summary>
        private static readonly string[] AccountWords = { "계정", "account", "in my ", "from my ", "내 메일", "내 계정" };
        private static readonly string[] DateKeywordsKo = { "오늘", "어제", "그제", "내일", "모레", "이번주", "지난주", "다음주", "이번 주", "지난 주", "다음 주", "이번달", "지난달", "다음달", "이번 달", "지난 달", "다음 달" };
        private static readonly string[] DateKeywordsEn = { "today", "yesterday", "tomorrow", "this week", "last week", "next week", "this month", "last month", "next month" };
        /// <summary>
        /// These patterns catch dates that the keyword lists miss: Korean month-day forms, ISO
        /// yyyy-mm-dd, and "last N days/weeks/months".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex[] DatePatterns =
        {
            new(@"\d+월\s*\d+일"),
            new(@"\d{4}-\d{2}-\d{2}"),
            new(@"last\s+\d+\s+(day|week|month)s?"),
        };
        private static readonly string[] AttachmentWords = { "첨부", "attachment", "attached", "pdf", "파일 첨부" };
        private static readonly string[] RecipientSuggestWords = { "수신자 추천", "받는 사람 추천", "누구한테 보내", "받을 사람 추천", "recipient suggestion", "who should i send", "who to send", "cc 추천", "bcc 추천" };

        /// <summary>
        /// 메시지에서 키워드 존재 여부만 추출한다. <paramref name="linkedEmails"/> 는 사용자 자신의 이메일 주소 목록으로,
        /// 그 로컬 파트(@ 앞부분)가 메시지에 있으면 계정 관련으로 감지한다.
        /// </summary>
        public static UserMessageFeatures Detect(string text, IReadOnlyList<string>? linkedEmails = null)
        {
            // The text is lowercased once, so "Today" or "ACCOUNT" still match the lowercase
            // lists.
            var lower = text.ToLowerInvariant();
            bool account = Array.Exists(AccountWords, w => lower.Contains(w));
            // Linked emails are checked only when no account keyword matched.
            if (!account && linkedEmails is not null)
            {
                foreach (var email in linkedEmails)
                {
                    // The part before the first '@' is used. An entry with no '@' is used whole,
                    // and an empty part (as in "@host") is skipped.
                    var local = email.Split('@')[0];
                    if (!string.IsNullOrEmpty(local) && lower.Contains(local.ToLowerInvariant()))
                    {
                        account = true;
                        break;
                    }
                }
            }

            bool date = Array.Exists(DateKeywordsKo, w => lower.Contains(w))
                || Array.Exists(DateKeywordsEn, w => lower.Contains(w));
            // The regexes run only when neither keyword list matched.
            if (!date)
            {
                foreach (var p in DatePatterns)
                    if (p.IsMatch(lower)) { date = true; break; }
            }

            bool attachment = Array.Exists(AttachmentWords, w => lower.Contains(w));
            bool recipientSuggest = Array.Exists(RecipientSuggestWords, w => lower.Contains(w));
            // The original text is used because '@' has no case.
            bool atSymbol = text.Contains('@');

            return new UserMessageFeatures(account, date, attachment, recipientSuggest, atSymbol);
        }
    }

    /// <summary>
    /// 서버 호출 경로(<c>endpoint</c>)별 네트워크 오류 신호의 공통 발사부.
    /// </summary>
    public static class NetworkAPISensor
    {
        public static void UnexpectedError(string function, string endpoint, int retryCount = 0, Dictionary<string, string>? extraTags = null)
        {
            var tags = new Dictionary<string, string> { ["endpoint"] = endpoint };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            // A retry count of zero or less becomes null, so first attempts carry no retry value
            // in the context.
            var ctx = new ErrorContext(file: "CollabAPIClient", function: function, retryCount: retryCount > 0 ? retryCount : null);
            SensorHub.Escalate(ErrorCode.AppUnexpectedError, ctx, ErrorLevel.Error, null, tags);
        }

        public static void UnexpectedError(string function, string endpoint, Exception error, int retryCount = 0, Dictionary<string, string>? extraTags = null)
        {
            var tags = new Dictionary<string, string> { ["endpoint"] = endpoint };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            var ctx = new ErrorContext(file: "CollabAPIClient", function: function, retryCount: retryCount > 0 ? retryCount : null);
            // Same as the overload above, but the exception is attached to the signal.
            SensorHub.Escalate(ErrorCode.AppUnexpectedError, ctx, ErrorLevel.Error, error, tags);
        }

        public static void RequestFailed(string function, string endpoint, int statusCode, int retryCount = 0, Dictionary<string, string>? extraTags = null)
        {
            // The status code is sent as a string tag alongside the endpoint. Caller tags may
            // override either.
            var tags = new Dictionary<string, string> { ["endpoint"] = endpoint, ["status_code"] = statusCode.ToString() };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            var ctx = new ErrorContext(file: "CollabAPIClient", function: function, retryCount: retryCount > 0 ? retryCount : null);
            SensorHub.Escalate(ErrorCode.NetworkRequestFailed, ctx, ErrorLevel.Error, null, tags);
        }

        public static void ServerError(string function, string endpoint, int statusCode, int retryCount = 0, Dictionary<string, string>? extraTags = null)
        {
            var tags = new Dictionary<string, string> { ["endpoint"] = endpoint, ["status_code"] = statusCode.ToString() };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            var ctx = new ErrorContext(file: "CollabAPIClient", function: function, retryCount: retryCount > 0 ? retryCount : null);
            // Uses its own NetworkServerError code, so server-side statuses stay separate from
            // NetworkRequestFailed.
            SensorHub.Escalate(ErrorCode.NetworkServerError, ctx, ErrorLevel.Error, null, tags);
        }

        public static void NetworkFailure(string function, string endpoint, Exception error, int retryCount = 0, Dictionary<string, string>? extraTags = null)
        {
            var tags = new Dictionary<string, string> { ["endpoint"] = endpoint };
            if (extraTags != null)
                foreach (var (k, v) in extraTags) tags[k] = v;
            var ctx = new ErrorContext(file: "CollabAPIClient", function: function, retryCount: retryCount > 0 ? retryCount : null);
            // Shares the NetworkRequestFailed code with RequestFailed. It differs by carrying the
            // exception instead of a status_code tag.
            SensorHub.Escalate(ErrorCode.NetworkRequestFailed, ctx, ErrorLevel.Error, error, tags);
        }
    }
}

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 실패 결과 표준 코드.
/// </summary>
public static class AiOutcome
{
    /// <summary>성공.</summary>
    public const string Ok = "ok";

    /// <summary>취소.</summary>
    public const string Cancelled = "cancelled";

    /// <summary>시간 초과.</summary>
    public const string InfraTimeout = "ai.infra.timeout";

    /// <summary>빈도 한도(429).</summary>
    public const string InfraRateLimit = "ai.infra.rate_limit";

    /// <summary>전송 실패 — 상태 코드 없는 HttpRequestException·연결·IO.</summary>
    public const string InfraNetwork = "ai.infra.network";

    /// <summary>회신 파싱 실패 — JsonException.</summary>
    public const string InfraBadResponse = "ai.infra.bad_response";

    /// <summary>위 줄들에 안 맞는 나머지 인프라 실패.</summary>
    public const string InfraFailed = "ai.infra.failed";

    /// <summary>빈 회신.</summary>
    public const string ContractEmpty = "ai.contract.empty";

    /// <summary>회신이 JSON이 아님.</summary>
    public const string ContractNotJson = "ai.contract.not_json";

    public const string ContractSchema = "ai.contract.schema";

    /// <summary>계약 안에 없는 값 — candidate_id·경로 안팎·라벨명 등.</summary>
    public const string ContractUnknownRef = "ai.contract.unknown_ref";

    /// <summary>언어 불일치(<c>lang.match</c>).</summary>
    public const string ContractLanguage = "ai.contract.language";

    public const string ContractTruncated = "ai.contract.truncated";
    public const string ContractRefused = "ai.contract.refused";
    public const string ContractTooLong = "ai.contract.too_long";

    /// <summary>검사기로 본 계약 지킴 실패의 일반 자리.</summary>
    public const string CheckFailedCode = "ai.check_failed";

    /// <summary>분류되지 않은 예외.</summary>
    public const string SysException = "sys.exception";

    /// <summary>인증 거부(401/403).</summary>
    public const string DepServerAuth = "dep.server.auth";

    /// <summary>HTTP 상태 코드를 실패 코드로 건다.</summary>
    public static string InfraHttp(int status) => status switch
    {
        429 => InfraRateLimit,
        408 => InfraTimeout,
        401 or 403 => DepServerAuth,
        >= 400 and < 500 => $"dep.server.http_{status}",
        _ => $"ai.infra.http_{status}"
    };

    /// <summary>
    /// Text maps to ok and Empty to the empty-contract code. Every other kind goes by its failure
    /// reason string.
    /// </summary>
    public static string FromLlm(LlmCallOutcome outcome) => outcome.Which switch
    {
        LlmCallOutcome.Kind.Text => Ok,
        LlmCallOutcome.Kind.Empty => ContractEmpty,
        _ => FromReason(outcome.FailureReason)
    };

    /// <summary>
    /// LLM 실패 이유를 실패 표준 낱말로 건다.
    /// </summary>
    public static string FromReason(string reason)
    {
        // A failure with no reason still counts as a failure, never as ok.
        if (string.IsNullOrEmpty(reason))
        {
            return InfraFailed;
        }
        if (reason == Cancelled)
        {
            return Cancelled;
        }
        if (reason == "http_failed")
        {
            return InfraNetwork;
        }
        if (reason == "serialize_failed")
        {
            return InfraBadResponse;
        }
        if (reason == "empty_response")
        {
            return ContractEmpty;
        }
        // Reasons carrying an HTTP status go through InfraHttp, so 429, 408 and 401/403 get their
        // own codes.
        if (LlmCallReason.TryParseHttpStatus(reason, out var status))
        {
            return InfraHttp(status);
        }
        return InfraFailed;
    }

    /// <summary>
    /// 예외를 실패 코드로 건다. 호출자가 직접 취소한 OperationCanceledException만 취소로 두고
    /// 나머지는 시간 초과로 본다.
    /// </summary>
    public static string FromException(Exception ex, bool callerCancelled)
    {
        // Cancellation counts as cancelled only when the caller asked for it. A token fired by a
        // timeout arrives as the same exception type and must count as a timeout.
        if (ex is OperationCanceledException)
        {
            return callerCancelled ? Cancelled : InfraTimeout;
        }
        if (ex is TimeoutException)
        {
            return InfraTimeout;
        }
        if (ex is HttpRequestException http)
        {
            // No status code means the request never got a response, so it counts as a network
            // failure.
            return http.StatusCode is { } status ? InfraHttp((int)status) : InfraNetwork;
        }
        if (ex is System.Text.Json.JsonException)
        {
            return InfraBadResponse;
        }
        // 내부 예외를 내려가며 본다 — 감싼 겉껍질 때문에 sys.exception 으로 새는 것을 막는다.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is TimeoutException)
            {
                return InfraTimeout;
            }
            // This check comes after the direct type checks, so a wrapped timeout or socket error
            // wins over the generic fallback. The first match walking inward decides.
            if (inner is System.Net.Sockets.SocketException or IOException)
            {
                return InfraNetwork;
            }
        }
        if (ex is IOException)
        {
            return InfraNetwork;
        }
        // Same value as SysException.
        return "sys.exception";
    }

    /// <summary>실패로 보는 결과인지 — ok 와 취소는 실패가 아니다.</summary>
    public static bool IsFailure(string outcome) =>
        outcome is not null and not Ok and not Cancelled;

    /// <summary>실패 코드에 맞는 검사 규칙 이름을 돌려준다. 없으면 null.</summary>
    public static string RuleOf(string outcome, string feature = null) => outcome switch
    {
        ContractLanguage => "lang.match",
        ContractNotJson => "json.only",
        ContractUnknownRef => "refs.known",
        ContractSchema => "json.schema",
        ContractTooLong => AiGuideRules.MaxChars(feature) is { } max ? AiRule.LenMaxOf(max) : null,
        _ => null
    };

    /// <summary>
    /// 검사 규칙 이름을 실패 코드로 건다.
    /// </summary>
    public static string OfRule(string rule) => rule switch
    {
        "lang.match" => ContractLanguage,
        "json.only" => ContractNotJson,
        "refs.known" or "candidate.known" or "path.inside" or "labels.known" => ContractUnknownRef,
        "names.only" or "relevance.token" or "refs.unique" or "json.schema" or "tool.schema" or "list.format" or
            "verdict.token" => ContractSchema,
        "count.max" => ContractTooLong, var other => AiRule.IsLenMax(other)
        ? ContractTooLong : CheckFailedCode,
    };

    /// <summary>
    /// 서버 에이전트의 error_class 를 실패 코드로 건다. 목록 바깥 이름은 "agent." 를 붙여 기록한다.
    /// </summary>
    public static string FromServerErrorClass(string errorClass) =>
        string.IsNullOrWhiteSpace(errorClass) ? Ok : errorClass.Trim() switch
        {
            "llm_output_invalid" => ContractSchema,
            "llm_output_semantic" => "ai.model.semantic",
            "user_input_ambiguous" => "ai.user.ambiguous",
            "tool_failure" => "dep.tool",
            "system" => "sys.agent",
            "plan_budget_exceeded" => "ai.model.plan_budget",
            "step_stuck" => "ai.model.step_stuck",
            var other => "agent." + SanitizeToken(other),
        };

    /// <summary>
    /// Unlike the AiContract sanitizer, '.' is dropped here. That keeps a server name from adding
    /// segments to an "agent." code or an audit token.
    /// </summary>
    private static string SanitizeToken(string s)
    {
        var chars = s
            .Where(c => c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '_')
            .Take(32)
            .Select(char.ToLowerInvariant)
            .ToArray();
        return chars.Length == 0 ? "unknown" : new string(chars);
    }

    /// <summary>
    /// 검사 결과가 드러나는 실패 코드인지.
    /// </summary>
    public static bool IsCheckReported(string outcome) =>
        outcome is ContractLanguage or ContractTooLong;

    /// <summary>
    /// 에이전트 응답(errorClass·finishReason)을 실패 코드와 감사 정보 한 쌍으로 건다.
    /// </summary>
    public static (string Outcome, string AuditInfo) FromAgentResponse(string errorClass, string finishReason)
    {
        // Any throw while mapping is logged and treated as ok, so reading the audit info never
        // fails the call.
        try
        {
        if (!string.IsNullOrWhiteSpace(errorClass))
        {
            var mapped = FromServerErrorClass(errorClass);
            // The audit info keeps the last dotted segment of the mapped code. Known classes also
            // append the raw class in parentheses. Example: "llm_output_invalid" gives
            // "error_class=schema(llm_output_invalid)". Unknown classes already carry the raw name
            // in the code, so nothing is appended.
            return (mapped, "error_class=" + mapped.Split('.').Last()
                   + (mapped.StartsWith("agent.", StringComparison.Ordinal) ? string.Empty
                      : "(" + SanitizeToken(errorClass.Trim()) + ")"));
        }
        // finish_reason is consulted only when no error class is present, so the error class takes
        // priority.
        var fromFinish = FromFinishReason(finishReason);
        if (fromFinish is not null)
        {
            return (fromFinish, "finish=" + SanitizeToken(finishReason.Trim()));
        }
        return (Ok, null);
        }
        catch (Exception ex)
        {
            Serilog.Log.Debug("[AI] 에이전트 응답 서버 판정을 못 읽음 — ok 로 본다 ({Kind})", ex.GetType().Name);
            return (Ok, null);
        }
    }

    /// <summary>
    /// finish_reason 을 실패 코드로 건다 — 해당 없으면 null.
    /// </summary>
    public static string FromFinishReason(string finishReason)
    {
        if (string.IsNullOrWhiteSpace(finishReason))
        {
            return null;
        }
        var value = finishReason.Trim();
        if (string.Equals(value, "length", StringComparison.OrdinalIgnoreCase))
        {
            return ContractTruncated;
        }
        if (string.Equals(value, "content_filter", StringComparison.OrdinalIgnoreCase))
        {
            return ContractRefused;
        }
        return null;
    }

    /// <summary>
    /// 서버 오류 본문의 ai_outcome 칸이 거절이면 ContractRefused, 아니면 null.
    /// </summary>
    public static string FromServerErrorBody(string body)
    {
        // A body not starting with '{' after leading whitespace is skipped without parsing.
        // TrimStart is safe to index here because whitespace-only bodies returned earlier.
        if (string.IsNullOrWhiteSpace(body) || body.TrimStart()[0] != '{')
        {
            return null;
        }
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            // Only the exact string "ai.contract.refused" counts. Any other value or type returns
            // null, so the caller falls back to the status-code mapping.
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object
                && doc.RootElement.TryGetProperty("ai_outcome", out var tag)
                && tag.ValueKind == System.Text.Json.JsonValueKind.String
                && string.Equals(tag.GetString(), ContractRefused, StringComparison.Ordinal))
            {
                return ContractRefused;
            }
            return null;
        }
        catch (System.Text.Json.JsonException ex)
        {
            Serilog.Log.Debug("[AI] 서버 오류 본문의 ai_outcome 칸을 못 읽음 — 상태 코드 갈래로 둔다 ({Kind})", ex.GetType().Name);
            return null;
        }
    }
}

using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 대화형 에이전트 HTTP(JSON) 전송 계층.
/// 대화 흐름(턴·도구·확인) 로직은 McpConversationService, provider/모델 카탈로그는 AiSettings —
/// 이 파일은
/// 백엔드 에이전트 엔드포인트 호출, in-flight 재시도,
/// 서버 오류 사유 포맷팅, 응답 봉투 분해만 맡는다 (C2-5 분리).
/// </summary>

/// <summary>대화형 에이전트 HTTP 전송 — JSON POST + in-flight 재시도 + 오류 코드화</summary>
public static class AgentChatTransportTool
{
    /// <summary>턴 하나가 도는 상한 — 재시도 경계 밖까지 포함해 넘기지 않는다 (33-143).</summary>
    private static readonly TimeSpan TotalBudget = TimeSpan.FromSeconds(120);

    /// <summary>
    /// 형태를 모르는 서버 오류 본문의 원문 기록을 허용한다 (LANRERA_LOG_VERBOSE=1) — 자격증명·본문 가능성이 있는 환경 한정.
    /// 기본은 길이만 남겨 API 키·식별정보가 클라이언트 로그로 역류하지 않게 한다.
    /// </summary>
    private static readonly bool VerboseBody = Environment.GetEnvironmentVariable("LANRERA_LOG_VERBOSE") == "1";

    /// <summary>
    /// POST (JSON body) — 일시 장애를 지수 백오프로 재시도(in-flight retry).
    /// 서버가 멱등 키로 중복 실행을 막으므로 같은 요청을 재전송해도 안전하다.
    /// 단발성 네트워크 오류 회복을 위한 것.
    /// </summary>
    public static async Task<Dictionary<string, object>> PostAsync(
        Func<HttpClient> clientFactory, string path, object payload, CancellationToken ct)
    {
        // 예산 = 재시도 경계(연결·응답 재시도) 밖에서 도는 구간까지 포함한 총 상한 (33-143).
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The budget covers every attempt plus the backoff delays, so three 90-second tries cannot
        // stretch past 120 seconds in total.
        budget.CancelAfter(TotalBudget);
        var budgetSw = Stopwatch.StartNew();
        var token = budget.Token;

        try
        {
        return await RetryPolicyTool.ExecuteAsync(async _ =>
        {
            try
            {
                using var http = clientFactory();
                // Set on a fresh client each attempt; the 90 s cap applies per attempt, not per
                // turn.
                http.Timeout = TimeSpan.FromSeconds(90);
                using var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                // timeout 은 안전망 — budget 토큰이 특정 지점을 놓치더라도 120초 경계보다 짧게 묶는다 (33-143)
                using var req = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
                // Whatever time the budget has left; near the end of the budget this can be
                // smaller than 90 s, or even zero or negative.
                var slack = TotalBudget - budgetSw.Elapsed;
                ApiTraceHandler.NoteTimeLimit(req, slack < http.Timeout ? slack : http.Timeout);
                using var resp = await http.SendAsync(req, token);
                if (!resp.IsSuccessStatusCode)
                {
                    var status = (int)resp.StatusCode;
                    string? serverMsg = null;
                    bool? serverRetryable = null;
                    try
                    {
                        // 서버가 돌려준 사유를 잡아 둔다 — 코드만으로는 어느 하위 서비스가 왜 실패했는지 가려지지 않는다 (C2-4).
                        var errBody = await resp.Content.ReadAsStringAsync(token);
                        // Parsed once so the message and the retryable flag both come from the
                        // same object.
                        var errObj = McpJson.ParseObject(errBody);
                        serverMsg = ServerMessageFrom(errObj, errBody);
                        serverRetryable = ServerRetryableFrom(errObj);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch { /* 본문 파싱 실패는 사유 없이 코드만 — 원래 오류를 가리지 않는다 */ }
                    // 서버 사유까지 남긴다 — UI 는 ex.Message 를 보여주고 관례상 WARNING 이다 (B2-1).
                    // 정보량은 중간 상한(500자) + verbose 시 원문으로 나눈다.
                    Log.Warning("[AgentChatTransport] {Path} 실패 HTTP {Status} — 서버 사유: {Msg} (retryable={Retryable})",
                        path, status, serverMsg ?? "(본문 없음)", serverRetryable?.ToString() ?? "미지정");
                    // The server's retryable flag travels on the exception; retryOn uses it
                    // through EffectiveRetryable.
                    throw McpClientException.ApiError(status, serverMsg ?? $"HTTP {status}", serverRetryable);
                }
                var body = await resp.Content.ReadAsStringAsync(token);
                return McpJson.ParseObject(body) ?? throw McpClientException.ParseFailed("Failed to parse response body");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // A cancellation that came from the caller becomes Cancelled, and retryOn then
                // declines to retry it.
                throw McpClientException.Cancelled();
            }
            catch (OperationCanceledException ex)
            {
                // Any other cancellation, from HttpClient's timeout or the budget, is reported as
                // a network error.
                throw McpClientException.NetworkError("Request timed out after 90s: " + ex.Message);
            }
        }, maxAttempts: 3, baseDelaySeconds: 2, maxDelaySeconds: 30,
           retryOn: ex => ex is not McpClientException mce || mce.EffectiveRetryable,
           ct: token);
        }
        catch (McpClientException)
        {
            // Rethrown unchanged so the catch-all below does not rewrap it as a network error.
            throw;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && budget.IsCancellationRequested)
        {
            // 예산 만료 — 호출자 취소와 구분해 전용 타임아웃으로 끊는다 (33-143)
            throw McpClientException.Timeout((int)TotalBudget.TotalMilliseconds);
        }
        catch (OperationCanceledException)
        {
            throw McpClientException.Cancelled();
        }
        catch (Exception ex)
        {
            // Covers non-MCP exceptions that escape the retry loop, such as a serialization
            // failure.
            throw McpClientException.NetworkError(ex.Message);
        }
    }

    /// <summary>
    /// 서버 본문에서 사유 문자열을 뽑는다 — FastAPI 의 <c>{ "detail": ... }</c> 표준 형태.
    /// detail 은 문자열이거나 목록(422 RequestValidationError)이고,
    /// <c>message</c>·<c>error</c> 키도 본다.
    /// </summary>
    internal static string? ExtractServerMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        return ServerMessageFrom(McpJson.ParseObject(body), body);
    }

    private static string? ServerMessageFrom(Dictionary<string, object?>? obj, string body)
    {
        if (obj is not null)
        {
            var msg = McpParams.AsString(obj.GetValueOrDefault("message"));
            // Priority order is message, then string detail, then summarized detail, then error.
            if (msg is { Length: > 0 }) return Cap(msg!);

            var detail = obj.GetValueOrDefault("detail");
            var detailText = McpParams.AsString(detail);
            if (detailText is { Length: > 0 }) return Cap(detailText!);

            // 형태가 문자열이 아닌 경우(422 의 목록 · 객체)도 필드명과 위치만 남긴다.
            // 입력값·회신 초안 같은 값은 서버가 msg 에 실을 수 있어 원문을 그대로 싣지 않는다.
            if (detail is not null)
            {
                var summarized = SummarizeValidationDetail(detail);
                if (summarized is { Length: > 0 }) return Cap(summarized);
            }

            var error = McpParams.AsString(obj.GetValueOrDefault("error"));
            if (error is { Length: > 0 }) return Cap(error!);
        }
        // 형태를 모르는 본문 원문은 메일 본문·수신자 식별정보·요청 값을 그대로 담을 수 있어 기본에서 싣지 않는다.
        var trimmed = body.Trim();
        // Unknown body shapes log only their length unless verbose mode is on; a JSON body that
        // parsed but had none of the keys ends up here too.
        return VerboseBody ? Cap(trimmed) : $"(형태 미상 본문 {trimmed.Length}B — 원문은 LANRERA_LOG_VERBOSE=1 에서만)";
    }

    /// <summary>
    /// 422 의 detail 목록을 "필드: 사유 (종류)" 로 잇는다 — 사유는 길이를 잘라 남긴다.
    /// </summary>
    private static string? SummarizeValidationDetail(object? detail)
    {
        var safe = McpJson.Sanitize(detail);   // 느슨한 자료형은 거르고 배열로만 본다
        if (safe is IReadOnlyDictionary<string, object?>)
            return "(detail: object — 값 미기록)";

        if (safe is not IEnumerable<object?> enumerable) return "(detail: 형태 미상 — 값 미기록)";
        var parts = new List<string>();
        var total = 0;
        foreach (var item in enumerable)
        {
            total++;
            // The loop keeps going after the limit so total still counts every item; five items
            // give "a | b | c (+2 more)".
            if (parts.Count >= DetailElementLimit) continue;
            if (item is not IReadOnlyDictionary<string, object?> entry) { parts.Add("(원소 형태 미상)"); continue; }

            // A loc array is joined with dots, so ["body","to",0] becomes "body.to.0".
            var loc = McpParams.GetValueOrDefault(entry, "loc") is IEnumerable<object?> p
                ? string.Join(".", p.Select(x => x?.ToString() ?? "?"))
                : McpParams.AsString(McpParams.GetValueOrDefault(entry, "loc")) ?? "?";
            var msg = Cap2(McpParams.AsString(McpParams.GetValueOrDefault(entry, "msg")) ?? "", DetailMsgCap);
            var type = McpParams.AsString(McpParams.GetValueOrDefault(entry, "type")) ?? "";
            parts.Add(type.Length > 0 ? $"{loc}: {msg} ({type})" : $"{loc}: {msg}");
        }
        if (parts.Count == 0) return null;
        var joined = string.Join(" | ", parts);
        return total > parts.Count ? $"{joined} (+{total - parts.Count} more)" : joined;
    }
    private const int DetailElementLimit = 3;   // 한 개의 422 를 한 줄로 — 위치 나열은 수 KB 가 된다
    private const int DetailMsgCap = 120;       // 서버가 입력값을 메시지에 싣는 경우가 있어 사유만 남긴다

    /// <summary>
    /// 서버 오류 본문의 retryable 을 뽑는다 — 서버가 능동 판정한 값이다.
    /// </summary>
    internal static bool? ExtractServerRetryable(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        return ServerRetryableFrom(McpJson.ParseObject(body));
    }

    private static bool? ServerRetryableFrom(Dictionary<string, object?>? obj)
    {
        var value = obj is null ? null : McpParams.GetValueOrDefault(obj, "retryable");
        // Only a real boolean counts; a string "true" or a number gives null, meaning the server
        // left it unspecified.
        return value switch
        {
            bool b => b,
            JsonElement { ValueKind: JsonValueKind.True or JsonValueKind.False } e => e.GetBoolean(),
            _ => null,
        };
    }

    private static string Cap(string s) => Cap2(s, 500);

    /// <summary>최대 길이까지 자르고, 잘렸으면 말줄임표를 붙인다.</summary>
    private static string Cap2(string s, int max)
    {
        var clipped = Utilities.TextClip.Prefix(s, max);
        // The ellipsis is added only when something was actually cut off, so the result can be one
        // character past max.
        return clipped.Length < s.Length ? clipped + "…" : s;
    }
}

using System.Diagnostics;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 표시된 결과를 가지고 같은 메일에 대해 이어서 질문하는 멀티턴 세션(PDF §9).
/// 서버가 `/llm/v1/agent/chat`에 transcript를 함께 보내는 구조이므로 클라이언트는
/// 직전 턴의 히스토리를 보관한다. 한 세션은 한 번에 한 메일에 묶이고(다른 메일 결과를
/// 덮어쓰지 않음 — 같은 대상 규칙), 턴 수·유휴 시간으로 상한을 둔다 — 맥락 토큰이 빠르게 커지는 방어.
/// </summary>
public sealed class WorkflowMultiturnSession
{
    /// <summary>한 세션의 최대 턴 수. 넘으면 새 메일에서 시작하도록 끝낸다.</summary>
    private const int MaxTurns = 10;

    /// <summary>유휴 만료 — 이 시간 동안 움직임이 없는 세션은 정리한다.</summary>
    private const double SessionTtlSeconds = 600;

    private readonly ApiClient _api;
    private readonly string _rootDir;
    /// <summary>인계 조각(`workflow-transcripts`) 모아둔 곳. AppData(AL-1).</summary>
    private string _transcriptDir => AccountDataFolder.DirUnder(_rootDir, "workflow-transcripts");

    private readonly object _lock = new();
    private readonly Dictionary<string, Session> _sessions = new();

    public WorkflowMultiturnSession(ApiClient api, AppPaths paths)
    {
        _api = api;
        _rootDir = paths.RootDir;
    }

    /// <summary>
    /// 표시된 결과를 첫 질문으로 하는 세션을 연다(표시 시각의 첫 턴).
    /// </summary>
    /// <returns>세션 키(이후 후속 질문·종료에 쓴다).</returns>
    public string StartSession(string emailId, string accountEmail, string action,
        string originalMessage, string aiResponse)
    {
        // Expired sessions are swept only here, when a new session starts, and their transcripts
        // are saved outside the lock since that does file I/O.
        CleanExpired();
        // The key depends only on action and email id, so starting again for the same pair
        // replaces the existing session and drops its history without saving a transcript;
        // different actions on one email get separate sessions.
        var key = "multiturn:" + action + ":" + emailId;
        lock (_lock)
        {
            _sessions[key] = new Session
            {
                SessionKey = key,
                EmailId = emailId,
                AccountEmail = accountEmail,
                Action = action,
                Turns = new List<Turn>
                {
                    new("user", originalMessage, DateTime.UtcNow),
                    new("assistant", aiResponse, DateTime.UtcNow),
                },
                CreatedAt = DateTime.UtcNow,
                LastActivityAt = DateTime.UtcNow,
            };
        }
        Log.Verbose("[MultiturnSession] 세션 시작: {Key}", key);
        return key;
    }

    /// <summary>
    /// 후속 질문을 보내고 응답 텍스트를 돌려준다. 만료·최대 턴 초과는 빈 값.
    /// 응답은 호출부가 화면에 보여주기만 한다 — 메일 파일은 바꾸지 않는다(동의함 섬).
    /// </summary>
    public async Task<string> SendFollowUpAsync(string sessionKey, string userMessage,
        CancellationToken ct = default)
    {
        // AI 처리 동의가 꺼져 있으면 후속 질문도 데이터가 나가지 않는다 — 화면에 글을 올려 AI에게 보내기 전이 동의 관문이다.
        if (!ConsentManager.IsGranted(ConsentItem.AiMail))
        {
            Log.Information("[MultiturnSession] AI 메일 처리 동의 없음 — 보내지 않는다");
            return string.Empty;
        }

        Session session;
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionKey, out var s) || s.IsExpired)
            {
                Log.Warning("[MultiturnSession] 세션 만료 또는 없음: {Key}", sessionKey);
                WorkflowSensor.ExecutionFailed(nameof(WorkflowMultiturnSession), "session_expired");
                return string.Empty;
            }
            // The cap counts stored turns, not exchanges: a session starts with two (the shown
            // result pair) and each successful follow-up adds two, so 20 entries allows nine
            // follow-ups before refusal. A failed call leaves its user turn without an answer, so
            // failures also move the session toward the cap.
            if (s.Turns.Count >= 20)
            {
                Log.Warning("[MultiturnSession] 최대 턴 초과: {Key}", sessionKey);
                WorkflowSensor.ExecutionFailed(nameof(WorkflowMultiturnSession), "max_turns_exceeded");
                return string.Empty;
            }
            // The user turn is appended inside the lock before the request so the history sent
            // includes it; if the call returns empty, this turn stays without an assistant reply
            // and is still sent with the next follow-up.
            s.Turns.Add(new Turn("user", userMessage, DateTime.UtcNow));
            s.LastActivityAt = DateTime.UtcNow;
            session = s;
        }

        // The request runs outside the lock, so other sessions and readers are not blocked during
        // the network wait; the session object is read here while another caller could still
        // append to its list.
        var response = await RequestWithHistoryAsync(session, ct);

        if (!string.IsNullOrEmpty(response))
        {
            lock (_lock)
            {
                // The session is looked up again because it may have been closed, expired or
                // cleared for logout during the await; in that case the reply is still returned to
                // the caller but not stored.
                if (_sessions.TryGetValue(sessionKey, out var s))
                {
                    s.Turns.Add(new Turn("assistant", response, DateTime.UtcNow));
                    s.LastActivityAt = DateTime.UtcNow;
                }
            }
        }

        Log.Verbose("[MultiturnSession] 턴 완료: {Key}", sessionKey);
        return response;
    }

    /// <summary>이 세션의 가장 최근 결과(화면을 다시 띄울 때).</summary>
    public string? CurrentResult(string sessionKey)
    {
        lock (_lock)
        {
            if (!_sessions.TryGetValue(sessionKey, out var s)) return null;
            var list = s.Turns.Where(t => t.Role == "assistant").ToList();
            return list.Count > 0 ? list[^1].Content : null;
        }
    }

    /// <summary>후속 채팅(screen-chat) 호출부가 기본 프롬프트와 인계 조각을 받아갈 때 쓴다.</summary>
    public IReadOnlyList<Turn>? Transcript(string sessionKey)
    {
        lock (_lock)
        {
            return _sessions.TryGetValue(sessionKey, out var s) ? s.Turns.ToList() : null;
        }
    }

    /// <summary>세션을 닫는다(인계 조각이 있으면 남기고 닫음).</summary>
    public void CloseSession(string sessionKey)
    {
        Session? removed = null;
        lock (_lock)
        {
            // Removal happens under the lock and saving after it, so a concurrent close of the
            // same key saves at most once.
            if (_sessions.Remove(sessionKey, out var s)) removed = s;
        }
        if (removed != null)
        {
            SaveTranscript(removed);
            Log.Verbose("[MultiturnSession] 세션 종료: {Key} ({Count}턴)",
                sessionKey, removed.Turns.Count);
        }
    }

    // ─── HTTP ──────────────────────────────────────────────

    private async Task<string> RequestWithHistoryAsync(Session session, CancellationToken ct)
    {
        // Unknown actions fall back to the generic instruction instead of failing.
        var extraPrompt = BuildExtraPrompt(session.Action);

        // 히스토리 구성: system → extraPrompt → user/assistant 순서
        var history = new List<Dictionary<string, string>>
        {
            new() { ["role"] = "system", ["content"] = $"action: {session.Action}\n{extraPrompt}" },
        };
        foreach (var turn in session.Turns)
        {
            history.Add(new Dictionary<string, string>
            {
                ["role"] = turn.Role,
                ["content"] = turn.Content,
            });
        }

        var request = new Dictionary<string, object?>
        {
            ["conversation_id"] = session.SessionKey,
            ["messages"] = history,
        };

        // Turn is a struct, so LastOrDefault never yields null; with no user turn it gives a
        // default Turn whose Content is null, which is why lastUser is checked against null below.
        var lastUser = session.Turns.LastOrDefault(t => t.Role == "user").Content;
        int charCount = history.Sum(m => m["content"]?.Length ?? 0),
           msgCount = history.Count;
        var inShape = $"{msgCount}msg·{charCount}자";
        // 태그는 간이 안내(휴리스틱) 이름을 붙인다.
        var guideTag = AiObservation.GuideTag("multiturn." + session.Action, extraPrompt);
        var obs = AiObservation.Resolve("multiturn");
        var obsRun = obs.Run;
        var headers = AiHeaders.Build("multiturn", guideTag,
            AiObservation.UserTagAscii(lastUser, lastUser != null),
            rules: AiGuideRules.For("multiturn"),
            run: obsRun == null ? null : WorkflowRunTrace.RunShort(obsRun), node: obs.Node);

        var sw = Stopwatch.StartNew();
        try
        {
            // LLM 호출 전 타이머 시작
            var llmCallStart = DateTime.UtcNow;

            using var http = _api.CreateClient();
            using var content = new StringContent(
                System.Text.Json.JsonSerializer.Serialize(request),
                System.Text.Encoding.UTF8,
                "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, "/llm/v1/agent/chat") { Content = content };
            AiHeaders.Apply(req.Headers, headers);

            using var resp = await http.SendAsync(req, ct);

            // LLM 호출 완료 후 소요 시간 계산 + LLMUsageSensor 호출
            var llmCallDurationMs = (int)(DateTime.UtcNow - llmCallStart).TotalMilliseconds;

            if (!resp.IsSuccessStatusCode)
            {
                string errBody;
                // Reading the error body may itself fail; that failure is swallowed so the HTTP
                // status is still recorded.
                try { errBody = await resp.Content.ReadAsStringAsync(ct); } catch { errBody = string.Empty; }
                Record(AiOutcome.InfraHttp((int)resp.StatusCode), sw.ElapsedMilliseconds,
                    note: $"status={(int)resp.StatusCode} body={LogPrivacy.Shape(errBody)} → 빈 결과");
                return string.Empty;
            }

            var raw = await resp.Content.ReadAsStringAsync(ct);
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;

            // A reply carrying another conversation's id is discarded and recorded as "ok" with a
            // note, so the caller gets an empty string exactly as on failure. A missing or null id
            // is accepted.
            if (root.TryGetProperty("conversation_id", out var cidEl))
            {
                var cid = cidEl.GetString();
                if (cid != null && cid != session.SessionKey)
                {
                    Log.Warning("[MultiturnSession] conversation_id 불일치 — 응답 무시");
                    Record("ok", sw.ElapsedMilliseconds, note: "대화 불일치로 버림");
                    return string.Empty;
                }
            }

            // 응답에서 실제 사용된 모델과 토큰 사용량 추출
            var model = root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == System.Text.Json.JsonValueKind.String
                ? modelEl.GetString() ?? "agent_chat"
                : "agent_chat";

            var promptTokens = 0;
            var completionTokens = 0;
            if (root.TryGetProperty("usage", out var usageEl) && usageEl.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                if (usageEl.TryGetProperty("prompt_tokens", out var ptEl) && ptEl.TryGetInt32(out var pt))
                    promptTokens = pt;
                if (usageEl.TryGetProperty("completion_tokens", out var ctEl) && ctEl.TryGetInt32(out var cTok))
                    completionTokens = cTok;
            }

            // 사용 기록 (실패해도 파이프라인 영향 없음 — 센서 내부에서 처리)
            LLMUsageSensor.LogCall(model, promptTokens, completionTokens, llmCallDurationMs);

            // 본문을 꺼낸다: message.content 먼저 → result → message(문자열) → content.
            // 모르는 칸이면 차단하지 않고 바디 전체를 결과로 표시한다 (AIGUIDE: 모르는 의도 = 메시지 유지).
            string output;
            string knownPath;
            // Field order matters because "message" may be an object or a string: the object form
            // with a string content is tried first, and the plain string form is checked only
            // after "result".
            if (root.TryGetProperty("message", out var messageEl) && messageEl.ValueKind == System.Text.Json.JsonValueKind.Object
                && messageEl.TryGetProperty("content", out var mcEl) && mcEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                output = mcEl.GetString() ?? string.Empty;
                knownPath = "message.content";
            }
            else if (root.TryGetProperty("result", out var r2El) && r2El.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                output = r2El.GetString() ?? string.Empty;
                knownPath = "result";
            }
            else if (root.TryGetProperty("message", out var mEl) && mEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                output = mEl.GetString() ?? string.Empty;
                knownPath = "message";
            }
            else if (root.TryGetProperty("content", out var cEl) && cEl.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                output = cEl.GetString() ?? string.Empty;
                knownPath = "content";
            }
            else
            {
                output = raw;
                knownPath = "바디 전체(약속한 칸 없음)";
            }

            // 실패에 이름을 붙인 문구(error_class) — 곧 학습으로 보낸다. 이름이 없으면 그대로,
            // 다른 이름이면 AI 실패(NYI-1)로 기록한다.
            var (outcome, note) = AgentResponseOutcome(root);

            // Outcome precedence: a server-named failure wins; otherwise a body with none of the
            // known fields is a schema problem, an empty extracted text is an empty-contract
            // problem, and only non-empty text from a known field counts as ok. The raw body is
            // still returned in the schema case.
            Record(outcome != "ok" ? outcome
                : knownPath.StartsWith("바디", StringComparison.Ordinal)
                    ? "ai.contract.schema"
                    : string.IsNullOrEmpty(output) ? "ai.contract.empty"
                    : "ok",
                sw.ElapsedMilliseconds, outShape: AiObservation.ShapeIn(output),
                note: $"status={(int)resp.StatusCode} model={model} tok={promptTokens}/{completionTokens} 칸={knownPath}"
                      + (note == null ? string.Empty : " " + note));
            return output;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MultiturnSession] 요청 실패");
            // A cancellation and other exceptions both end here and return empty; the token's
            // state is passed so the outcome can tell cancellation apart.
            Record(AiOutcome.FromException(ex, ct.IsCancellationRequested), sw.ElapsedMilliseconds, ex: ex);
            WorkflowSensor.DecodeFailed(nameof(WorkflowMultiturnSession), "llm_agent_chat");
            return string.Empty;
        }

        // 한 관측 보고 — 화면별(요청 시간순) 표의 한 줄이다. 안내 이름·실패 이유를 함께 넘긴다.
        void Record(string outcome, long ms, string? outShape = null, string? note = null,
            Exception? ex = null)
        {
            var (cause, basis) = AiCause.For(outcome, lastUser, lastUser != null, null, "multiturn");
            AiObservation.Call(new AiCall("multiturn", outcome, ms)
            {
                GuideClient = guideTag,
                GuideUser = AiObservation.UserTag(lastUser, lastUser != null),
                In = inShape,
                Out = outShape ?? "-",
                Cause = cause,
                CauseBasis = basis,
                Run = obsRun,
                Note = $"action={session.Action}" + (note == null ? string.Empty : " " + note),
            }, ex);
        }
    }

    /// <summary>
    /// 서버 판정 칸(파선 LT-2): error_record.error_class가 오면 그 이름을 기록하고,
    /// finish_reason == "tool_calls"면 도구 처리 안내 이름을 적는다. 이름이
    /// 없으면(ok == null) 그대로 둔다 — 이름을 약속한 서버만 안내가 붙는다.
    /// </summary>
    internal static (string? outcome, string? note) AgentResponseOutcome(System.Text.Json.JsonElement root)
    {
        try
        {
            // A non-object root is treated as an unnamed success, the same as when the fields
            // cannot be read.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return ("ok", null);

            string? errClass = null;
            if (root.TryGetProperty("error_record", out var er)
                && er.ValueKind == System.Text.Json.JsonValueKind.Object
                && er.TryGetProperty("error_class", out var ec)
                && ec.ValueKind == System.Text.Json.JsonValueKind.String)
                errClass = ec.GetString();

            string? finish = null;
            if (root.TryGetProperty("finish_reason", out var fr)
                && fr.ValueKind == System.Text.Json.JsonValueKind.String)
                finish = fr.GetString();

            return AiOutcome.FromAgentResponse(errClass, finish);
        }
        catch (Exception ex)
        {
            // 칸을 못 읽으면 이름 없는 정상으로 간다(선 쪽과 같음 — 학습에 엉뚱한 이름을 붙이지 않는다).
            Log.Debug("[MultiturnSession] 응답의 서버 판정 칸을 못 읽음 — ok 로 본다 ({Kind})",
                ex.GetType().Name);
            return ("ok", null);
        }
    }

    private static string BuildExtraPrompt(string action) => action switch
    {
        "compose" => "Using the prior conversation context, write a new email body that reflects the user's revision request. Write it in HTML, without the <html><body> tags.",
        "judgment" => "Using the prior conversation context, answer the user's follow-up question. Give the final judgment as YES or NO.",
        "recipient_suggestion" => "Using the prior conversation context, suggest recipients that match the revised criteria. Output only email addresses, one per line.",
        _ => "Using the prior conversation context, respond to the user's request.",
    };

    /// <summary>
    /// 로그아웃·동의 철회 시 보존·임시 데이터를 지운다(PG-4). 세션은 `_rootDir/workflow-transcripts/` —
    /// CLAUDE.md의 workflow-transcripts가 정확히 이 경로다(PG-2). 인계 조각은 민감어 정리를 거쳐 남기는
    /// 자료라 새 계정에 넘기지 않는다. 파일 하나가 잠겨 있어도 나머지는 지운다.
    /// </summary>
    public void ClearAllForLogout()
    {
        // In-memory sessions are dropped without saving their transcripts, so nothing from the
        // logged-out account is written after this point.
        lock (_lock) _sessions.Clear();
        if (!Directory.Exists(_transcriptDir)) return;
        foreach (var f in Directory.EnumerateFiles(_transcriptDir, "*.jsonl"))
        {
            // Only .jsonl files are removed; the folder and any other files stay. One locked file
            // must not stop the rest from being deleted.
            try { File.Delete(f); }
            catch { /* 다른 파일은 계속 지운다 */ }
        }
    }

    private void CleanExpired()
    {
        List<Session> expired;
        lock (_lock)
        {
            expired = _sessions.Values.Where(s => s.IsExpired).ToList();
            foreach (var s in expired) _sessions.Remove(s.SessionKey);
        }
        foreach (var s in expired) SaveTranscript(s);
        if (expired.Count > 0)
            Log.Verbose("[MultiturnSession] 만료 세션 {N}개 정리", expired.Count);
    }

    /// <summary>
    /// 세션 전체 대화를 트랜스크립트로 저장한다(PDF §11.2 — workflow 종료 시 액티브 LearningSession에 인계).
    /// 인계 조각으로 적어 두면 이후 워커(사각지대 학습의 검토 + 사용자 앱 쪽 남은 일)가 모으고 서버로 보낸다.
    /// 저장 자료(App-Code/08 저장 정책): PII는 전역 민감어 정리 모둠으로 지운 뒤 적는다(토큰화는 별건 GB-8).
    /// </summary>
    private void SaveTranscript(Session session)
    {
        // 파일 이름(표 이름과 짝): transcript-{동작}-{시작 시각(unix)}-{메일 앞 부분}.jsonl
        //   — 한 조각 = 한 줄 JSON.
        var fileName =
            $"transcript-{session.Action}-{new DateTimeOffset(session.CreatedAt, TimeSpan.Zero).ToUnixTimeSeconds()}" +
            $"-{Prefix(session.EmailId, 8)}.jsonl";
        try
        {
            // Each Turn becomes one JSON line through the default serializer, using the record's
            // property names Role, Content and Timestamp.
            var lines = session.Turns.Select(t => System.Text.Json.JsonSerializer.Serialize(t));
            AtomicFile.WriteAllText(Path.Combine(_transcriptDir, fileName), string.Join("\n", lines));
        }
        catch (Exception ex)
        {
            // A failed save is logged only at verbose level and otherwise ignored, so closing or
            // sweeping never throws because of disk problems.
            Log.Verbose(ex, "[MultiturnSession] 트랜스크립트 저장 실패");
        }
    }

    /// <summary>
    /// Strings at or under max length are returned unchanged, so a short email id is used whole.
    /// </summary>
    private static string Prefix(string s, int max) => s.Length > max ? s[..max] : s;
    public readonly record struct Turn(string Role, string Content, DateTime Timestamp);
    private sealed class Session
    {
        public required string SessionKey { get; init; }
        public required string EmailId { get; init; }
        public required string AccountEmail { get; init; }
        public required string Action { get; init; }
        public required List<Turn> Turns { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime LastActivityAt { get; set; }
        /// <summary>
        /// Expiry is measured from the last activity, not from creation, so a session stays alive
        /// while follow-ups keep arriving; it lapses after more than 600 seconds idle.
        /// </summary>
        public bool IsExpired => (DateTime.UtcNow - LastActivityAt).TotalSeconds > SessionTtlSeconds;
    }
}

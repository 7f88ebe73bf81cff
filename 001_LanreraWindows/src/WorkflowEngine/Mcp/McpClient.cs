/*
 * Runs a chat agent loop against the server. Each SendMessageAsync call adds the user text to a
 * session kept per conversation id, posts a fresh system prompt with the trimmed history and the
 * tool definitions, and then either finishes, asks the model to continue, or runs the tool calls
 * in the reply and loops again, up to 25 server calls per turn. Sessions and their contexts live
 * in two concurrent dictionaries, which the reset, invalidate and logout methods drop. Tool calls
 * go through argument completion, a per-turn repeat check, a web-address gate and, for destructive
 * tools, a confirmation question that RespondToAskUser or DismissPendingAskUser resolves through
 * one shared pending task. Each turn ends, whether it completes or fails, by passing the
 * serialized history and tool memory to OnSessionSnapshot when that is set.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp;

/// <summary>
/// 대화형 에이전트 루프. 사용자 글을 서버 에이전트(/llm/v1/agent/chat)로 보내고, 모델이 부른 도구를
/// 레지스트리로 실행해 결과를 다시 보낸다 — 모델이 도구 없이 답할 때까지. 세션(대화별 기록·도구 기억·
/// 문맥)은 대화 id 로 나뉘고, 바깥 작용이 있는 도구는 실행 전에 사용자 확인(ask_user 카드)을 받는다.
/// </summary>
public sealed class McpClient
{
    /// <summary>
    /// Also used as the endpoint label in the cancel and failure sensor reports of
    /// SendMessageAsync.
    /// </summary>
    private const string ChatPath = "/llm/v1/agent/chat";
    /// <summary>
    /// Unlike ChatPath, the feedback paths have no /llm prefix; both are posted through the same
    /// transport helper.
    /// </summary>
    private const string FeedbackPath = "/v1/agent/feedback";
    private const string FeedbackContextPath = "/v1/agent/feedback/context";
    /// <summary>한 턴에서 서버를 부르는 상한.</summary>
    private const int MaxIterations = 25;

    /// <summary>바깥 글(메일·웹·파일)을 모델에 넘길 때 데이터 울타리로 감싼다.</summary>
    public static bool FenceToolResults { get; set; } = true;

    private readonly ApiClient _api;
    private readonly McpToolRegistry _registry;
    private readonly McpToolUsageMetrics _usage;
    private readonly McpToolAuditLog _audit;
    private readonly ConversationTrimmer _trimmer;
    /// <summary>
    /// Passed to the system prompt builder on every loop iteration, so user context is read again
    /// on each server call, not once per turn.
    /// </summary>
    private readonly Func<string?> _buildUserContext;
    private readonly McpAgentGraphState _graphState;
    /// <summary>
    /// Optional socket feed; when it is null, SendMessageAsync subscribes to nothing and no
    /// progress events are forwarded.
    /// </summary>
    private readonly IObservable<WsEnvelope>? _incoming;
    private readonly McpAgentScreenState _screenState;
    private readonly Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> _fetchAllWorkflows;
    /// <summary>
    /// This field and the next two only feed the recipient classification in ConfirmAsync.
    /// </summary>
    private readonly Func<string, bool> _hasSentTo;
    private readonly Func<bool> _contactsAvailable;
    private readonly Func<IReadOnlyList<string>> _ownMailboxes;
    /// <summary>
    /// Checked before a confirmation question and settled after the approved tool has run.
    /// </summary>
    private readonly AgentApprovalMemory _approvals;

    /// <summary>
    /// Sessions and contexts are separate maps under the same ordinal key, and every reset path
    /// removes both together.
    /// </summary>
    private readonly ConcurrentDictionary<string, McpConversationSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, McpConversationContext> _contexts = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards _pendingAsk; there is at most one open question across all conversations of this
    /// client.
    /// </summary>
    private readonly object _askGate = new();
    private TaskCompletionSource<string?>? _pendingAsk;
    /// <summary>
    /// The screen's current workflow; SendMessageAsync copies it into the session at the start of
    /// each turn, and RunToolAsync uses it as a fallback for id completion.
    /// </summary>
    private string? _currentWorkflowId;
    private string? _currentWorkflowName;

    /// <summary>대화 id — 화면이 보내기 전에 정한다. 없으면 새 세션을 연다.</summary>
    public string? ConversationId { get; set; }

    /// <summary>턴이 끝날 때 (대화 id, 기록, 도구 기억)을 저장소에 넘긴다.</summary>
    public Action<string, byte[]?, byte[]?>? OnSessionSnapshot { get; set; }

    /// <summary>
    /// Only stores its collaborators; no work happens until a public method is called.
    /// </summary>
    public McpClient(
        ApiClient api,
        McpToolRegistry registry,
        McpToolUsageMetrics usage,
        McpToolAuditLog audit,
        ConversationTrimmer trimmer,
        Func<string?> buildUserContext,
        McpAgentGraphState graphState,
        IObservable<WsEnvelope>? incoming,
        McpAgentScreenState screenState,
        Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> fetchAllWorkflows,
        Func<string, bool> hasSentTo,
        Func<bool> contactsAvailable,
        Func<IReadOnlyList<string>> ownMailboxes,
        AgentApprovalMemory approvals)
    {
        _api = api;
        _registry = registry;
        _usage = usage;
        _audit = audit;
        _trimmer = trimmer;
        _buildUserContext = buildUserContext;
        _graphState = graphState;
        _incoming = incoming;
        _screenState = screenState;
        _fetchAllWorkflows = fetchAllWorkflows;
        _hasSentTo = hasSentTo;
        _contactsAvailable = contactsAvailable;
        _ownMailboxes = ownMailboxes;
        _approvals = approvals;
    }

    // MARK: - 확인 카드 대상

    /// <summary>
    /// 확인 카드가 가리키는 대상 — 인자에서 처음 찾은 식별 값(워크플로·시트·문서·메일·받는 사람·경로·주소).
    /// </summary>
    public static string? ConfirmTargetForCard(IReadOnlyDictionary<string, object?> args)
    {
        // Keys are tried in array order, and the first one that yields non-blank text wins.
        // Example: args {to: ["a@x","b@x"], path: "c"} gives "a@x,b@x", because "to" comes before
        // "path".
        foreach (var key in ConfirmTargetKeys)
        {
            if (!args.TryGetValue(key, out var value) || value is null) continue;
            // A string value is used as it is; otherwise a non-empty string array is joined with
            // commas; any other value skips the key.
            var text = McpParams.AsString(value)
                ?? (McpParams.AsStringArray(value) is { Count: > 0 } list ? string.Join(",", list) : null);
            // Whitespace-only text does not stop the search; the next key is tried.
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        }
        return null;
    }

    /// <summary>
    /// Order sets priority: workflow ids, then sheets and documents, then mail ids, then
    /// recipients, paths and addresses.
    /// </summary>
    private static readonly string[] ConfirmTargetKeys =
    [
        "workflow_id", "workflowId", "sheet_id", "document_id", "emailId", "email_id", "emailIds",
        "draftId", "to", "path", "file_path", "url", "urls", "organizationId",
    ];

    // MARK: - 세션

    public void SetCurrentWorkflow(string? id, string? name)
    {
        // Sessions are not touched here; the new values reach a session only on its next
        // SendMessageAsync.
        _currentWorkflowId = id;
        _currentWorkflowName = name;
        _screenState.SetCurrentWorkflow(id, name);
    }

    /// <summary>
    /// GetOrAdd creates a session lazily on first use, so any id yields a session.
    /// </summary>
    private McpConversationSession SessionFor(string convId) => _sessions.GetOrAdd(convId, id => new McpConversationSession(id));
    private McpConversationContext ContextFor(string convId) => _contexts.GetOrAdd(convId, _ => new McpConversationContext());

    /// <summary>저장된 대화의 모델 기록·도구 기억을 세션에 되살린다.</summary>
    public void RestoreSessionState(string convId, byte[]? historyData, byte[]? toolMemoryData)
    {
        var session = SessionFor(convId);
        // Restores only into an empty history, so saved data never overwrites a turn that has
        // already run; tool memory is also skipped in that case.
        if (session.History.Count > 0) return;
        try
        {
            // A null or zero-length array is skipped, so a conversation can be restored with
            // history only, memory only, or neither.
            if (historyData is { Length: > 0 })
            {
                using var doc = JsonDocument.Parse(historyData);
                // The root must sanitize to a list. Rows that are not objects are dropped, and
                // null-valued keys are removed because History holds non-null values.
                if (McpJson.Sanitize(doc.RootElement) is List<object?> rows)
                    foreach (var row in rows)
                        if (row is Dictionary<string, object?> message)
                            session.History.Add(message.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!));
            }
            // The root must be an object; each slot whose value is a list replaces that slot,
            // keeping only its object items.
            if (toolMemoryData is { Length: > 0 })
            {
                using var doc = JsonDocument.Parse(toolMemoryData);
                if (McpJson.Sanitize(doc.RootElement) is Dictionary<string, object?> memory)
                    foreach (var (slot, value) in memory)
                        if (value is List<object?> items)
                            session.ToolMemory[slot] = items.OfType<Dictionary<string, object?>>()
                                .Select(d => d.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!)).ToList();
            }
        }
        catch (Exception ex)
        {
            // Any failure, such as malformed JSON, clears both parts so a half-restored session is
            // not kept; only the exception type is logged.
            Log.Warning("[MCPClient] 대화 기록 복원 실패 — 빈 세션으로 시작 conv={Conv} kind={Kind}", convId, ex.GetType().Name);
            session.History.Clear();
            session.ToolMemory.Clear();
        }
    }

    /// <summary>
    /// A turn already running keeps its own reference to the old session; only later SessionFor
    /// calls get a fresh one.
    /// </summary>
    public void ResetSession(string convId)
    {
        _sessions.TryRemove(convId, out _);
        _contexts.TryRemove(convId, out _);
    }

    /// <summary>지워진 워크플로를 붙들고 있던 세션을 모두 버린다.</summary>
    public void InvalidateSessions(string workflowId)
    {
        // Removing entries while enumerating a ConcurrentDictionary is allowed. Sessions with no
        // workflow id never match.
        foreach (var (id, session) in _sessions)
            if (string.Equals(session.WorkflowId, workflowId, StringComparison.Ordinal))
                ResetSession(id);
    }

    /// <summary>지금 대화를 처음부터 다시 시작한다.</summary>
    public void ResetConversation()
    {
        // The open question is resolved as dismissed (null) before the session is dropped, so a
        // waiting turn can finish.
        DismissPendingAskUser();
        if (ConversationId is { } id) ResetSession(id);
        // The next SendMessageAsync generates a new Guid id.
        ConversationId = null;
    }

    /// <summary>로그아웃 — 모든 세션과 대기 중 질문을 버린다.</summary>
    public void ClearAllForLogout()
    {
        // Unlike ResetConversation, this also forgets the current workflow and clears it on the
        // screen state.
        DismissPendingAskUser();
        _sessions.Clear();
        _contexts.Clear();
        ConversationId = null;
        _currentWorkflowId = null;
        _currentWorkflowName = null;
        _screenState.SetCurrentWorkflow(null, null);
    }

    // MARK: - ask_user

    public void RespondToAskUser(string choiceId)
    {
        // The pending task is swapped out under the lock and completed outside it, so a second
        // answer finds nothing and is ignored.
        TaskCompletionSource<string?>? pending;
        lock (_askGate) { pending = _pendingAsk; _pendingAsk = null; }
        // TrySetResult does not throw if the task was already canceled.
        pending?.TrySetResult(choiceId);
    }

    public void DismissPendingAskUser()
    {
        TaskCompletionSource<string?>? pending;
        // Same swap as RespondToAskUser, but it completes with null, which callers treat as a
        // dismissed question or a declined confirmation.
        lock (_askGate) { pending = _pendingAsk; _pendingAsk = null; }
        pending?.TrySetResult(null);
    }

    private async Task<string?> AskAsync(McpAskUserRequest request, Action<McpStreamEvent> onEvent, CancellationToken ct)
    {
        // Asynchronous continuations keep the agent loop from resuming inside the thread that
        // calls RespondToAskUser.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_askGate)
        {
            // A new question replaces any earlier one, and the earlier one resolves as dismissed.
            _pendingAsk?.TrySetResult(null);
            _pendingAsk = tcs;
        }
        // The event is raised only after the task is registered, so an immediate answer finds it.
        onEvent(new McpStreamEvent.AskUserRequired(request));
        // On cancellation the await throws OperationCanceledException, which SendMessageAsync
        // reports as a cancelled turn.
        using var reg = ct.Register(() => tcs.TrySetCanceled(ct));
        return await tcs.Task.ConfigureAwait(false);
    }

    // MARK: - 턴

    public async Task SendMessageAsync(string text, string mode, Action<McpStreamEvent> onEvent, CancellationToken ct)
    {
        // The generated id is stored back on ConversationId, so later messages continue the same
        // session.
        var convId = ConversationId ??= Guid.NewGuid().ToString();
        var session = SessionFor(convId);
        var ctx = ContextFor(convId);
        // A null current workflow keeps whatever the session already had.
        session.WorkflowId = _currentWorkflowId ?? session.WorkflowId;
        session.WorkflowName = _currentWorkflowName ?? session.WorkflowName;
        ctx.WorkflowId = session.WorkflowId;
        ctx.WorkflowName = session.WorkflowName;
        // Recomputed from this message only, so an earlier request to save a draft does not carry
        // over.
        ctx.LastUserMessageExplicitlyRequestsDraftSave = DraftSaveIntentTool.ContainsDraftSaveIntent(text);
        _graphState.SetActiveSession(session);
        // The user message is recorded before the loop, so it stays in history and in the snapshot
        // even if the turn fails.
        session.History.Add(new Dictionary<string, object> { ["role"] = "user", ["content"] = text });
        MCPAgentSensor.UserMessageSent(text.Length, UserMessageFeatures.Detect(text, _ownMailboxes()));
        var turnWatch = Stopwatch.StartNew();

        // Disposed when the turn ends; it forwards only progress events for this conversation id.
        using var stream = _incoming?.Subscribe(env => ForwardStreamEvent(env, convId, onEvent));
        var turnCalls = new List<McpToolCallDisplay>();
        // Counts calls per dedup key for this turn only; RunToolAsync reads and updates it.
        var dedup = new Dictionary<string, int>(StringComparer.Ordinal);
        var autoRetries = 0;
        var askUserCalls = 0;
        // The step numbers of the last ask_user request, passed to the auto-continue decision.
        int? lastAskStep = null, lastAskTotal = null;
        try
        {
            for (var iteration = 0; ; iteration++)
            {
                // The check runs before each post, so at most 25 server calls happen per turn,
                // auto-continue retries included.
                if (iteration >= MaxIterations) throw McpClientException.MaxIterationsExceeded();
                ct.ThrowIfCancellationRequested();

                // The system prompt is rebuilt every iteration so tool memory and context captured
                // by earlier tool calls are included; only this sent copy is trimmed, and
                // session.History keeps every message.
                var messages = new List<Dictionary<string, object>> { new() { ["role"] = "system", ["content"] = SystemPrompt(session, ctx) } };
                messages.AddRange(session.History);
                messages = await _trimmer.TrimWithSemanticSummaryAsync(messages, ct: ct).ConfigureAwait(false);

                var payload = new Dictionary<string, object?>
                {
                    ["conversation_id"] = convId,
                    ["mode"] = mode,
                    ["messages"] = messages,
                    ["tools"] = _registry.ToolDefinitions(),
                };
                // workflow_id is sent only when the session has one.
                if (session.WorkflowId != null) payload["workflow_id"] = session.WorkflowId;

                var response = await AgentChatTransportTool.PostAsync(_api.CreateClient, ChatPath, payload, ct).ConfigureAwait(false);
                // A reply for another conversation aborts the turn; a reply with no
                // conversation_id is accepted.
                if (McpParams.AsString(McpParams.GetValueOrDefault(response, "conversation_id")) is { } replyConv
                    && !string.Equals(replyConv, convId, StringComparison.Ordinal))
                    throw McpClientException.ConversationMismatch();

                // Each field is read from the nested message first and then from the top level of
                // the response; missing content becomes empty and missing tool_calls an empty
                // list.
                var message = McpParams.AsDict(McpParams.GetValueOrDefault(response, "message")) ?? new Dictionary<string, object>();
                var content = McpParams.AsString(McpParams.GetValueOrDefault(message, "content"))
                    ?? McpParams.AsString(McpParams.GetValueOrDefault(response, "content")) ?? string.Empty;
                var toolCalls = McpParams.AsDictArray(McpParams.GetValueOrDefault(message, "tool_calls"))
                    ?? McpParams.AsDictArray(McpParams.GetValueOrDefault(response, "tool_calls"))
                    ?? new List<Dictionary<string, object>>();
                var model = McpParams.AsString(McpParams.GetValueOrDefault(response, "model"));
                var stepStatus = McpParams.AsString(McpParams.GetValueOrDefault(response, "step_status"));
                var planIndex = McpParams.AsInt(McpParams.GetValueOrDefault(response, "plan_step_index"));
                var planTotal = McpParams.AsInt(McpParams.GetValueOrDefault(response, "plan_total_steps"));
                var expected = McpParams.AsStringArray(McpParams.GetValueOrDefault(response, "expected_tools"));
                MCPAgentSensor.LlmTurnReceived(toolCalls.Count > 0, toolCalls.Count, content.Length > 0,
                    planIndex, planTotal, stepStatus, expected, autoRetries);

                // The assistant entry is recorded before any tool results, so the tool entries
                // below follow the message that holds their call ids.
                var assistant = new Dictionary<string, object> { ["role"] = "assistant", ["content"] = content };
                if (toolCalls.Count > 0) assistant["tool_calls"] = toolCalls;
                session.History.Add(assistant);

                // No tool calls means a final answer, unless the auto-continue rule decides the
                // plan is not done yet.
                if (toolCalls.Count == 0)
                {
                    var clean = LLMResponseParseTool.StripExecutionPlan(LLMResponseParseTool.Strip(content.Trim()));
                    // autoRetries goes into the decision and grows with each retry, and the
                    // iteration cap still bounds the loop.
                    if (AgentAutoContinueTool.ShouldRetry(autoRetries, stepStatus, turnCalls, clean, lastAskStep, lastAskTotal, planIndex, planTotal))
                    {
                        autoRetries++;
                        // Thinking events carry the iteration index as their turn label.
                        if (clean.Length > 0) onEvent(new McpStreamEvent.Thinking(clean, iteration.ToString()));
                        // The continue prompt is stored as a user message, so it is also sent on
                        // later iterations and saved in snapshots.
                        session.History.Add(new Dictionary<string, object>
                        {
                            ["role"] = "user",
                            ["content"] = AgentAutoContinueTool.RetryPrompt(stepStatus, expected,
                                AgentAutoContinueTool.HasIncompleteSkeletonFlow(turnCalls), planIndex is not null),
                        });
                        continue;
                    }
                    // Completed gets a copy of the call list.
                    onEvent(new McpStreamEvent.Completed(clean, turnCalls.ToList(), null, model));
                    return;
                }

                // Text that arrives with tool calls is shown as thinking, not as the answer.
                if (!string.IsNullOrWhiteSpace(content))
                    onEvent(new McpStreamEvent.Thinking(LLMResponseParseTool.Strip(content.Trim()), iteration.ToString()));

                // Calls run one at a time in the order the reply lists them.
                foreach (var call in toolCalls)
                {
                    var function = McpParams.AsDict(McpParams.GetValueOrDefault(call, "function")) ?? new Dictionary<string, object>();
                    var name = McpParams.AsString(McpParams.GetValueOrDefault(function, "name"))
                        ?? McpParams.AsString(McpParams.GetValueOrDefault(call, "name")) ?? string.Empty;
                    // A missing call id is replaced with a new Guid so the tool entry still has an
                    // id.
                    var callId = McpParams.AsString(McpParams.GetValueOrDefault(call, "id")) ?? Guid.NewGuid().ToString();
                    var rawArgs = McpParams.GetValueOrDefault(function, "arguments") ?? McpParams.GetValueOrDefault(call, "arguments");
                    // Arguments may arrive as a JSON string or as an object. Example: "{\"a\":1}"
                    // parses to {a: 1}; anything else that does not sanitize to an object becomes
                    // an empty dictionary.
                    var args = (rawArgs is string json ? McpJson.ParseObject(json) : McpJson.Sanitize(rawArgs) as Dictionary<string, object?>)
                        ?? new Dictionary<string, object?>();

                    onEvent(new McpStreamEvent.ToolCallStarted(name, McpToolCategoryMap.LocalizedDisplayName(name)));
                    McpToolCallDisplay display;
                    McpToolResult result;
                    // ask_user is answered here through AskAsync and never goes through the
                    // registry or RunToolAsync.
                    if (name == "ask_user")
                    {
                        askUserCalls++;
                        // askUserCalls numbers this request within the turn; workflow choices are
                        // loaded only if the builder calls the delegate.
                        var request = await AgentAskUserAnswerCodecTool.BuildRequestAsync(args!, askUserCalls, () => WorkflowChoicesAsync(ct)).ConfigureAwait(false);
                        lastAskStep = request.Step;
                        lastAskTotal = request.TotalSteps;
                        var answer = await AskAsync(request, onEvent, ct).ConfigureAwait(false);
                        // A dismissed question becomes a failed result whose message tells the
                        // model what happened.
                        result = answer is null
                            ? McpToolResult.Fail("The user dismissed the question without answering.")
                            : AgentAskUserAnswerCodecTool.DecodeAnswer(answer, request.Question, request.Choices);
                        // The decoded answer goes into the session's web-address record, which the
                        // gate in RunToolAsync consults.
                        if (answer is not null) session.WebAddresses.NoteUserAnswer(result.Data);
                        var d = McpToolCallDisplay.From(new McpToolCallRecord(name, result));
                        // The display is rebuilt to add the answer details. A custom answer
                        // "__custom__:Friday" keeps "Friday" as its free text.
                        display = new McpToolCallDisplay
                        {
                            ToolName = d.ToolName, Category = d.Category, Summary = d.Summary, Success = d.Success, Error = d.Error,
                            ResultJson = d.ResultJson, DurationMs = d.DurationMs, IsSelfCorrection = d.IsSelfCorrection,
                            AskUserInfo = answer is null ? null : AskUserCompletedInfo.From(request, answer,
                                answer.StartsWith("__custom__:", StringComparison.Ordinal) ? answer["__custom__:".Length..] : null),
                        };
                    }
                    else
                    {
                        (result, display) = await RunToolAsync(name, args, session, ctx, dedup, onEvent, ct).ConfigureAwait(false);
                    }

                    // Every call, failed or blocked ones included, gets a tool entry with its call
                    // id.
                    turnCalls.Add(display);
                    session.History.Add(new Dictionary<string, object>
                    {
                        ["role"] = "tool",
                        ["tool_call_id"] = callId,
                        ["name"] = name,
                        ["content"] = McpToolResultFence.Serialize(name, result),
                    });
                    onEvent(new McpStreamEvent.ToolCallCompleted(display));
                }
            }
        }
        catch (McpClientException ex)
        {
            // Turn failures are reported through onEvent and are not rethrown; a Cancelled kind
            // goes to the cancel sensor, any other kind to the failure sensor.
            Log.Warning("[MCPClient] 턴 실패 conv={Conv} kind={Kind}", convId, ex.ErrorKind);
            if (ex.ErrorKind == McpClientException.Kind.Cancelled)
                MCPAgentSensor.UserCancelled(ChatPath, autoRetries, (int)turnWatch.ElapsedMilliseconds);
            else
                MCPAgentSensor.RequestFailed(ChatPath, ex.HttpStatusCode, ex.ErrorKind.ToString(), (int)turnWatch.ElapsedMilliseconds);
            onEvent(new McpStreamEvent.Error(ex));
        }
        catch (OperationCanceledException)
        {
            // Cancellation from the token, including while a question is open, is turned into a
            // Cancelled error event.
            MCPAgentSensor.UserCancelled(ChatPath, autoRetries, (int)turnWatch.ElapsedMilliseconds);
            onEvent(new McpStreamEvent.Error(McpClientException.Cancelled()));
        }
        finally
        {
            // Runs on every exit, including exceptions not caught above, so the saved history
            // matches what happened in the turn.
            Snapshot(convId, session);
        }
    }

    private string SystemPrompt(McpConversationSession session, McpConversationContext ctx)
    {
        var prompt = AgentSystemPromptTool.Build(ctx, session.WorkflowId, session.WorkflowName, _buildUserContext);
        var memory = ToolMemoryPromptTool.Build(session.ToolMemory!);
        // Tool memory is added after a blank line only when its builder returns text.
        return memory is null ? prompt : prompt + "\n\n" + memory;
    }

    private async Task<IReadOnlyList<McpAskUserRequest.Choice>> WorkflowChoicesAsync(CancellationToken ct)
    {
        var all = await _fetchAllWorkflows(ct).ConfigureAwait(false);
        // Each workflow becomes a choice with its id and name and a null third value.
        return all.Select(w => new McpAskUserRequest.Choice(w.Id, w.Name, null)).ToList();
    }

    private void Snapshot(string convId, McpConversationSession session)
    {
        // The callback is read once, so a change during serialization does not matter.
        var callback = OnSessionSnapshot;
        if (callback is null) return;
        try
        {
            // The full untrimmed history is saved. A serialization or callback failure is only
            // logged and does not change the turn result.
            var history = JsonSerializer.SerializeToUtf8Bytes(session.History);
            var memory = JsonSerializer.SerializeToUtf8Bytes(session.ToolMemory);
            callback(convId, history, memory);
        }
        catch (Exception ex)
        {
            Log.Warning("[MCPClient] 대화 기록 저장 실패 conv={Conv} kind={Kind}", convId, ex.GetType().Name);
        }
    }

    /// <summary>서버가 소켓으로 미는 진행 신호(agent_stream)를 이 대화의 이벤트로 옮긴다.</summary>
    private static void ForwardStreamEvent(WsEnvelope envelope, string convId, Action<McpStreamEvent> onEvent)
    {
        // Events of other types, payloads that are not objects, and events for another
        // conversation are dropped; an event without conversation_id passes.
        if (!string.Equals(envelope.Type, "agent_stream", StringComparison.Ordinal)) return;
        if (McpJson.Sanitize(envelope.Payload) is not Dictionary<string, object?> p) return;
        if (McpParams.AsString(p.GetValueOrDefault("conversation_id")) is { } conv && conv != convId) return;
        var turn = McpParams.AsString(p.GetValueOrDefault("turn"));
        // Unknown event names yield null and are ignored; missing numbers default to 0 and missing
        // text to empty.
        McpStreamEvent? ev = McpParams.AsString(p.GetValueOrDefault("event")) switch
        {
            "partial_text" => new McpStreamEvent.PartialText(McpParams.AsString(p.GetValueOrDefault("text")) ?? string.Empty, turn),
            "thinking" => new McpStreamEvent.Thinking(McpParams.AsString(p.GetValueOrDefault("text")) ?? string.Empty, turn),
            "phase_changed" => new McpStreamEvent.PhaseChanged(McpParams.AsString(p.GetValueOrDefault("to")) ?? string.Empty,
                McpParams.AsString(p.GetValueOrDefault("message")) ?? string.Empty),
            "plan_created" => new McpStreamEvent.PlanCreated(McpParams.AsInt(p.GetValueOrDefault("step_count")) ?? 0),
            "step_started" => new McpStreamEvent.StepStarted(McpParams.AsString(p.GetValueOrDefault("title")) ?? string.Empty,
                McpParams.AsInt(p.GetValueOrDefault("index")) ?? 0, McpParams.AsInt(p.GetValueOrDefault("total")) ?? 0),
            _ => null,
        };
        if (ev != null) onEvent(ev);
    }

    // MARK: - 도구 실행

    private async Task<(McpToolResult Result, McpToolCallDisplay Display)> RunToolAsync(
        string name, Dictionary<string, object?> args, McpConversationSession session, McpConversationContext ctx,
        Dictionary<string, int> dedup, Action<McpStreamEvent> onEvent, CancellationToken ct)
    {
        var tool = _registry.Tool(name);
        if (tool is null)
        {
            // An unknown tool name becomes a failed result the model can see, so the loop goes on.
            var missing = McpToolResult.Fail($"Tool not found: {name}");
            return (missing, McpToolCallDisplay.From(new McpToolCallRecord(name, missing)));
        }

        // Ids are filled into args in place before the repeat check and the gates, so those steps
        // see the completed arguments.
        AgentIdAutoCompleteTool.Complete(name, args, tool, ctx, session.WorkflowId ?? _currentWorkflowId, session.WorkflowName ?? _currentWorkflowName);
        session.WebAddresses.NoteAgentArgs(args);

        // 같은 무거운 호출을 한 턴에 되풀이하지 않는다.
        if (HeavyToolDedupTool.HeavyToolNames.Contains(name) || HeavyToolDedupTool.IdempotentWriteToolNames.Contains(name))
        {
            // The count is raised before ShouldBlock sees the old value: the first call passes
            // previous 0, the second previous 1. Blocked calls still raise the count.
            var key = HeavyToolDedupTool.DedupKey(name, args!);
            dedup.TryGetValue(key, out var previous);
            dedup[key] = previous + 1;
            if (HeavyToolDedupTool.ShouldBlock(previous))
            {
                // Tools in the idempotent write list get a different hint than heavy read tools.
                var hint = HeavyToolDedupTool.IdempotentWriteToolNames.Contains(name)
                    ? HeavyToolDedupTool.AlreadySucceededHint(name) : HeavyToolDedupTool.BlockedHint(name);
                var blocked = McpToolResult.Fail(hint);
                return (blocked, McpToolCallDisplay.From(new McpToolCallRecord(name, blocked)));
            }
        }

        // 대화에 나온 적 없는 웹 주소는 열지 않는다.
        var userTexts = _graphState.UserTexts;
        // Addresses in the arguments are checked first; tools that expose node addresses are then
        // checked as well. Both refusals return before any confirmation is asked.
        if (McpWebAddressGate.Judge(name, args, session.WebAddresses, userTexts) is { } verdict)
        {
            var refused = McpToolResult.Fail(McpWebAddressGate.LlmMessage(name, verdict));
            return (refused, McpToolCallDisplay.From(new McpToolCallRecord(name, refused)));
        }
        if (tool is IMcpNodeWebAddressSource nodeSource
            && McpWebAddressGate.JudgeNodeAddresses(await nodeSource.NodeWebAddressesAsync(args!).ConfigureAwait(false),
                session.WebAddresses, userTexts) is { } nodeVerdict)
        {
            var refused = McpToolResult.Fail(McpWebAddressGate.LlmMessage(name, nodeVerdict));
            return (refused, McpToolCallDisplay.From(new McpToolCallRecord(name, refused)));
        }

        // 바깥 작용이 있는 도구는 사용자 확인을 받는다.
        bool? confirmed = null;
        ApprovalTicket? ticket = null;
        // Only destructive tools are confirmed; for others confirmed stays null in the display.
        if (tool.PermissionLevel == McpToolPermissionLevel.Destructive)
        {
            var (approved, approvalTicket) = await ConfirmAsync(name, tool, args, ctx, onEvent, ct).ConfigureAwait(false);
            confirmed = approved;
            ticket = approvalTicket;
            if (!approved)
            {
                // The message tells the model not to retry, and the display marks the call as not
                // confirmed.
                var declined = McpToolResult.Fail("The user declined this action. Do not retry it unless the user asks again.");
                return (declined, McpToolCallDisplay.From(new McpToolCallRecord(name, declined), confirmed: false));
            }
        }

        var sw = Stopwatch.StartNew();
        McpToolResult result;
        Exception? thrown = null;
        try
        {
            // ExecuteAsync gets no token. Tool exceptions become failed results, and
            // OperationCanceledException is rethrown only when this turn's token was cancelled;
            // any other one is treated as a failure.
            result = await tool.ExecuteAsync(args!).ConfigureAwait(false);
        }
        catch (McpToolException ex)
        {
            thrown = ex;
            result = McpToolResult.Fail(ex.Message);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            thrown = ex;
            Log.Warning("[MCPClient] 도구 실행 예외 tool={Tool} kind={Kind}", name, ex.GetType().Name);
            result = McpToolResult.Fail($"Tool execution failed: {ex.Message}");
        }
        // Elapsed time covers only tool execution, not the gates or the confirmation.
        var elapsed = (int)sw.ElapsedMilliseconds;

        // A ticket exists only after an approval, and it is settled with this run's outcome.
        if (ticket is not null) _approvals.Settle(ticket, ApprovalOutcomeTool.Of(result, thrown));
        _usage.Record(name, result.Success);
        var category = McpToolCategoryMap.From(name).ToString();
        if (result.Success) MCPAgentSensor.ToolCallSuccess(name, category, elapsed);
        else MCPAgentSensor.ToolCallFailed(name, category, elapsed, result.Error ?? "unknown");
        // The audit write is started but not awaited.
        _ = _audit.RecordAsync(name, tool.PermissionLevel, args, result, ConversationId);
        ToolMemoryDigestTool.UpdateMemory(name, result, session.ToolMemory!);
        ToolResultContextCaptureTool.Capture(name, args, result, session, ctx);
        // Only successful results feed the address record and resource-created detection.
        if (result.Success)
        {
            session.WebAddresses.NoteRead(result.Data);
            MCPAgentSensor.DetectAndRecordResourceCreated(name, McpParams.AsDict(result.Data));
        }

        return (result, McpToolCallDisplay.From(new McpToolCallRecord(name, result), elapsed, confirmed));
    }

    /// <summary>
    /// 실행 전 확인: 메일 카드·워크플로 대외 요약을 붙여 묻는다. 승인 기억이 같은 호출을 이미 승인했으면
    /// 다시 묻지 않는다. (승인됨, 승인 표).
    /// </summary>
    private async Task<(bool Approved, ApprovalTicket? Ticket)> ConfirmAsync(
        string name, IMcpTool tool, Dictionary<string, object?> args, McpConversationContext ctx,
        Action<McpStreamEvent> onEvent, CancellationToken ct)
    {
        // Card preparation is best effort; a failure is logged and the question is asked without a
        // card.
        MailConfirmCard? card = null;
        WorkflowOutwardSummary? outward = null;
        try
        {
            if (tool is IMcpMailCardPreview mail)
            {
                card = await mail.PreviewMailCardAsync(args!).ConfigureAwait(false);
                if (card is not null)
                {
                    var recipients = card.AllRecipients.Select(a => a.Address).ToList();
                    // Recipients already approved in memory are compared in normalized form and
                    // passed as known addresses.
                    var approvedAddresses = recipients.Where(a => _approvals.IsAddressApproved(KnownAddresses.Normalize(a)));
                    var known = KnownAddresses.From(thread: card.ThreadAddresses, userText: _graphState.UserTexts,
                        sentBefore: _hasSentTo, historyAvailable: _contactsAvailable(),
                        userApproved: approvedAddresses, ownMailbox: _ownMailboxes());
                    card = card.Classified(known);
                }
            }
            else if (tool is IMcpOutwardPreview preview)
            {
                outward = await preview.PreviewOutwardAsync(args!).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[MCPClient] 확인 카드 준비 실패 — 카드 없이 묻는다 tool={Tool} kind={Kind}", name, ex.GetType().Name);
        }

        // When no approval values can be built, memory is neither checked nor recorded, and the
        // user is always asked.
        var values = ApprovalValuesTool.For(name, tool, args, card, outward);
        var check = values is null ? null : _approvals.Check(values);
        // A memory hit skips the question and starts a ticket for the settlement after execution.
        if (check is { Verdict: ApprovalVerdict.Hit })
        {
            Log.Information("[MCPClient] 승인 기억 적중 — 다시 묻지 않는다 tool={Tool}", name);
            return (true, _approvals.BeginAttempt(check));
        }

        var request = new McpAskUserRequest(
            McpToolCategoryMap.LocalizedDisplayName(name) + " — " + McpSummaryLocalizer.L("wf.mcp.askUserFallback"),
            Array.Empty<McpAskUserRequest.Choice>(), type: McpAskUserType.Confirm)
        {
            MailCard = card,
            Outward = outward,
            ApprovalHint = check is null ? null : new ApprovalCardHint(check.Changed, check.Verdict == ApprovalVerdict.AlreadyDone),
        };
        var answer = await AskAsync(request, onEvent, ct).ConfigureAwait(false);
        // Both answer forms count as approval; any other answer or a dismissal (null) declines.
        var approved = answer == "__confirm__:yes" || answer == "yes";
        MCPAgentSensor.AskUserAnswered(McpAskUserType.Confirm.RawValue(), 0, answer is null);
        if (!approved) return (false, null);
        // Approving send_email clears the compose that was waiting for confirmation.
        if (ctx.PendingComposeForConfirmation != null && name == "send_email") ctx.PendingComposeForConfirmation = null;
        // Recipients are stored with the approval so later recipient checks can see them.
        var ticket = values is null ? null : _approvals.Record(values, card?.AllRecipients.Select(a => a.Address) ?? []);
        return (true, ticket);
    }

    // MARK: - 피드백

    /// <summary>답 하나에 대한 사용자 평가(좋아요·싫어요)를 보낸다.</summary>
    public async Task SendAgentFeedbackAsync(string messageId, string conversationId, Models.MessageFeedback feedback,
        IReadOnlyList<string> toolNames, string queryText, AgentFeedbackContext? bundle, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["message_id"] = messageId,
            ["conversation_id"] = conversationId,
            ["feedback"] = feedback.ToString().ToLowerInvariant(),
            ["tool_names"] = toolNames,
            ["query_text"] = queryText,
        };
        if (bundle is not null) payload["context"] = bundle;
        // The response is not read; a failed post surfaces as an exception from the transport
        // helper.
        await AgentChatTransportTool.PostAsync(_api.CreateClient, FeedbackPath, payload, ct).ConfigureAwait(false);
        Log.Information("[MCPClient] 피드백 보냄 msg={Msg} 맥락={Shape}", messageId, bundle?.ShapeForLog() ?? "없음");
    }

    /// <summary>이미 보낸 평가 뒤에 맥락 묶음을 붙인다. 서버가 받아 두었으면 true.</summary>
    public async Task<bool> SendAgentFeedbackContextAsync(string messageId, string conversationId,
        AgentFeedbackContext bundle, CancellationToken ct)
    {
        var payload = new Dictionary<string, object?>
        {
            ["message_id"] = messageId,
            ["conversation_id"] = conversationId,
            ["context"] = bundle,
        };
        var response = await AgentChatTransportTool.PostAsync(_api.CreateClient, FeedbackContextPath, payload, ct).ConfigureAwait(false);
        // "queued" is read first, then "success"; a response without either counts as accepted.
        return McpParams.AsBool(McpParams.GetValueOrDefault(response, "queued"))
            ?? McpParams.AsBool(McpParams.GetValueOrDefault(response, "success")) ?? true;
    }
}

/*
 * Drives the workflow chat panel: it keeps the shown message list, turns typed text into queued
 * agent requests, and folds the agent's streamed events back into chat bubbles and the
 * conversation store. Send adds the user message and queues an AgentRequest, and
 * ProcessNextRequest runs one request at a time on the thread pool. Each stream event is handed
 * back through Dispatch or DispatchAsync to HandleStreamEvent, which routes text, tool,
 * question-card, completion and error events. Events for a conversation that is no longer shown
 * are only written to the store, and its question cards are parked and restored when it is
 * reopened. Feedback, the improvement-analysis consent card and the row projections read by the
 * view (RowOf, AskRowOf, MailCardRow) share the same message list and raise MessagesChanged to
 * refresh.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.WorkflowEngine.Models;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public sealed partial class WorkflowAIChatViewModel : ObservableObject, ILogoutResettable
{
    private static string L(string key) => InsightLocalizer.L(key);

    private static string L(string key, params object[] args)
        => InsightLocalizer.L(key, args);

    /// <summary>
    /// The store is required; every message that is appended, updated or renamed goes through it,
    /// also for conversations that are not on screen.
    /// </summary>
    private readonly WorkflowConversationStore _store;
    /// <summary>
    /// Used only to generate conversation titles; when it is null,
    /// AutoRenameConversationIfNeededAsync keeps the rule-based title.
    /// </summary>
    private readonly IWorkflowAiClient? _ai;
    /// <summary>
    /// When this is null no agent request is sent: ProcessUserMessageAsync posts a not-connected
    /// bubble, and SendFeedbackAsync returns at once.
    /// </summary>
    private readonly McpClient? _mcpClient;
    /// <summary>
    /// Without a consent manager, DecideAnalysis returns Skip and AnswerAnalysisAskAsync ignores
    /// answers.
    /// </summary>
    private readonly ConsentManager? _consent;
    /// <summary>
    /// Only its Contacts service is read, to add contact names to feedback context bundles.
    /// </summary>
    private readonly IMcpServices? _mcpServices;

    // Observables
    [ObservableProperty] private bool _isLoading;
    /// <summary>
    /// Converted with ServerValue when a turn starts, so a change in the middle of a turn only
    /// affects later requests.
    /// </summary>
    [ObservableProperty] private WorkflowChatMode _chatMode;
    /// <summary>
    /// Null means the panel shows an unsaved draft; Send creates the stored conversation when the
    /// first message goes out.
    /// </summary>
    [ObservableProperty] private string? _currentConversationId;
    [ObservableProperty] private string _inputText = "";
    /// <summary>
    /// Text of the bubble being streamed; RowOf attaches it only to the row whose id equals
    /// StreamingMessageId.
    /// </summary>
    [ObservableProperty] private string _streamingDisplayText = "";

    // MCP state
    [ObservableProperty] private string? _mcpCurrentTool;
    /// <summary>
    /// The question card of the shown conversation only; cards of other conversations wait in
    /// _pendingAskUserByConversation.
    /// </summary>
    [ObservableProperty] private McpAskUserRequest? _mcpPendingAskUser;
    /// <summary>
    /// Id of the assistant bubble that receives PartialText deltas; it is null between streams.
    /// </summary>
    [ObservableProperty] private string? _streamingMessageId;
    /// <summary>
    /// Turn tag of the bubble in StreamingMessageId; ChatStreamTurnAssemblerTool compares it with
    /// an incoming delta's tag to decide whether the previous turn must be sealed.
    /// </summary>
    private string? _streamingTurnTag;
    /// <summary>
    /// The session id, display conversation and turn token form one ownership record, changed only
    /// by reference through StreamOwnershipTokenTool.Claim and Release.
    /// </summary>
    private string? _activeStreamSessionId;
    /// <summary>
    /// AppendStreamingDelta drops deltas while this display conversation differs from the shown
    /// one.
    /// </summary>
    private string? _activeStreamDisplayConvId;
    private System.Guid? _activeStreamTurnToken;
    private string _pendingStreamingBuffer = "";
    /// <summary>
    /// Maps a turn tag to a bubble id and a flag: true when the bubble came from a Thinking event,
    /// false when it is streamed text sealed as narration. It is cleared at each turn boundary.
    /// </summary>
    private readonly Dictionary<string, (string, bool)> _narrationsByTurn = new();
    /// <summary>
    /// Ids of narration bubbles already appended to the store, so that PersistNarration updates
    /// them instead of appending them twice.
    /// </summary>
    private readonly HashSet<string> _persistedNarrationIds = new();

    // 요청 큐 + 동시성 (C# Task 기반)
    private readonly List<AgentRequest> _requestQueue = new();
    /// <summary>
    /// Conversations with at least one waiting request, kept without duplicates through Contains
    /// checks.
    /// </summary>
    public ObservableCollection<string> QueuedConversationIds { get; } = new();
    /// <summary>
    /// Conversations with an unanswered question card, whether that card is shown or parked.
    /// </summary>
    public ObservableCollection<string> PendingAskUserConversationIds { get; } = new();
    /// <summary>
    /// The request now running, or null; cancel and cleanup paths compare its conversation id with
    /// their own.
    /// </summary>
    private AgentRequest? _activeRequest;
    /// <summary>
    /// Non-null while a request runs; ProcessNextRequest starts nothing until it is cleared.
    /// </summary>
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// A fresh Guid for each started request; the cleanup in ProcessNextRequest runs only while
    /// this still matches, so the late cleanup of a cancelled request cannot wipe a newer request's
    /// state.
    /// </summary>
    private System.Guid? _activeRequestTurnToken;
    /// <summary>
    /// Set by Send to the trimmed text; RetryLastMCPMessage queues it again.
    /// </summary>
    private string? _lastUserMessageForRetry;
    /// <summary>
    /// Passed to CreateConversation when Send makes a new stored conversation, and cleared when
    /// that workflow is deleted.
    /// </summary>
    private string? _conversationWorkflowId; // null = 일반 대화
    /// <summary>
    /// Subscription to workflow-deleted events; it is null when no bus was given.
    /// </summary>
    private readonly IDisposable? _workflowDeletedSub;
    /// <summary>
    /// Filled lazily by ResolveAgentScreenState; the flag below keeps a missing or failed lookup
    /// from being retried.
    /// </summary>
    private McpAgentScreenState? _agentScreenState;
    private bool _agentScreenStateResolved;

    /// <summary>
    /// Messages of the shown conversation in display order, including transient tool-progress rows
    /// that are never written to the store.
    /// </summary>
    public ObservableCollection<WorkflowChatMessage> Messages { get; } = new();
    /// <summary>
    /// Read at the start of each turn to tell the client which workflow is selected.
    /// </summary>
    public Func<WorkflowDefinition?>? SelectedWorkflowProvider { get; set; }
    public AgentProgressViewModel Progress { get; }
    public IReadOnlyCollection<string> FeedbackInFlight => _feedbackInFlight;
    /// <summary>
    /// Recomputed on every read from the progress view model's current phase and step title.
    /// </summary>
    public string AgentPhaseMessage => AgentPhaseLabelTool.Label(Progress.CurrentPhase, Progress.CurrentStepTitle);

    // 대화 말풍선용 바인딩 데이터
    public IReadOnlyList<ChatMessageRow> MessageRows =>
        Messages.Where(m => !(m.IsToolProgress ?? false)).Select(RowOf).ToList();
    public bool LastMessageIsFromUser => Messages.LastOrDefault()?.Role == ChatRole.User;
    public bool HasUserMessage => Messages.Any(m => m.Role == ChatRole.User);
    /// <summary>
    /// Likes and dislikes both go through SubmitFeedback and its in-flight guard.
    /// </summary>
    public void SubmitLike(string messageId) => SubmitAgentFeedback(messageId, MessageFeedback.Like);
    public void SubmitDislike(string messageId) => SubmitAgentFeedback(messageId, MessageFeedback.Dislike);
    /// <summary>
    /// Raised after changes to messages or card state, so bindings can read MessageRows again.
    /// </summary>
    public event Action? MessagesChanged;

    // ─── 스트리밍 재렌더 쓰로틀 ───
    // MessageRows getter는 Messages의 모든 메시지를 매 렌더마다 ToList()로 풀매핑(O(메시지 수))한다.
    // StreamingRaiseInterval 동안은 1회만 raise하고, 남은 시간 뒤 트레일 엣지 1회로 최종 상태를 반영.
    internal static readonly TimeSpan StreamingRaiseInterval = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Starts at zero, so the first streamed delta after construction raises at once.
    /// </summary>
    private long _lastStreamingRaise; // Stopwatch.GetTimestamp() 값 (UI 스레드 전용)
    /// <summary>
    /// Holds 1 while a trailing raise is scheduled; that raise sets it back to 0 before refreshing.
    /// </summary>
    private int _streamingRaiseScheduled; // 예약 상태 플래그는 호출 스레드와 무관하게 원자적으로만 다룬다

    /// <summary>"개선 분석 동의" 질문 카드의 해석 결과 — 보낼지/물을지/안 보낼지.</summary>
    internal enum AnalysisChoice { Send, Ask, Skip }

    /// <summary>지금 화면에 떠 있는 "개선 분석 동의" 질문 카드의 상태.</summary>
    private sealed class AnalysisAskState
    {
        /// <summary>
        /// Ties one question card to the answer message and conversation it was shown for, together
        /// with the feedback context to attach later.
        /// </summary>
        public AnalysisAskState(string messageId, string conversationId, AgentFeedbackContext context)
        { MessageId = messageId; ConversationId = conversationId; Context = context; }
        public string MessageId { get; }
        public string ConversationId { get; }
        public AgentFeedbackContext Context { get; }
        /// <summary>
        /// True while the consent save runs; it blocks a second answer, dismissal and removal by
        /// OnConsentChanged, and turns off the card's buttons.
        /// </summary>
        public bool Answering { get; set; }
        /// <summary>
        /// Set when the consent save failed, so the card shows the save-failed line; cleared on the
        /// next answer attempt.
        /// </summary>
        public bool SaveFailed { get; set; }
        /// <summary>함께 시작한 피드백 전송. 보냄 답은 이 전송이 끝난 뒤 맥락 묶음을 붙인다.</summary>
        public Task Sent { get; set; } = System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// One queued user turn: the conversation it belongs to and the text to send.
    /// </summary>
    private sealed record AgentRequest(string ConversationId, string Text);

    /// <summary>
    /// Question cards parked for conversations not on screen, keyed by exact conversation id;
    /// RestorePendingAskUser takes an entry out when that conversation is loaded.
    /// </summary>
    private readonly Dictionary<string, McpAskUserRequest> _pendingAskUserByConversation = new(StringComparer.Ordinal);
    /// <summary>
    /// Message ids whose feedback is being sent; another submission for the same id is ignored
    /// until the id is removed.
    /// </summary>
    private readonly HashSet<string> _feedbackInFlight = new();

    // MCP 누적 (턴 단위)
    private readonly List<McpToolCallDisplay> _toolCallsAccumulator = new();
    /// <summary>
    /// Conversation references collected from successful search_conversations results during a turn
    /// and attached to the final answer; the tool-call list above collects every completed call of
    /// the turn.
    /// </summary>
    private readonly List<ConversationReference> _conversationRefsAccumulator = new();
    /// <summary>
    /// Messages that show the feedback-analysis notice line; each is added once, and the set is
    /// cleared only by a full logout reset.
    /// </summary>
    private readonly HashSet<string> _feedbackNoticeFor = new();
    /// <summary>
    /// At most one analysis consent card exists at a time.
    /// </summary>
    private AnalysisAskState? _analysisAsk;
    // 개선 분석 동의 질문을 이번 실행에 이미 물었는가.
    private bool _analysisAskedThisRun;
    private const ConsentItem ImprovementItem = ConsentItem.ImprovementAnalysis;
    internal const string FeedbackNoticeKey = "wf.notice.feedbackAnalysis.line";
    internal const string ConversationTitleAction = "conversation_title";
    /// <summary>
    /// A recipient list longer than this makes MailCardRow build the expandable full text.
    /// </summary>
    internal const int MaxShownRecipients = 4;

    /// <summary>
    /// Request endings stripped from long messages by GenerateFallbackTitle; the first entry that
    /// matches in list order is cut, so a text ending in 수정해줘 loses only 해줘, which is listed
    /// earlier.
    /// </summary>
    private static readonly string[] RequestSuffixes =
        ["해줘", "해주세요", "할래", "할게", "하자", "해볼래", "해볼게", "합시다", "알려줘", "보여줘", "만들어줘", "수정해줘", "변경해줘", "추가해줘", "만들어", "수정해", "변경해", "추가해", "삭제해", "열어줘"];

    /// <summary>
    /// Only the store is required; every other dependency is optional and turns its feature off
    /// when it is null.
    /// </summary>
    public WorkflowAIChatViewModel(
        WorkflowConversationStore store,
        McpClient? mcpClient = null,
        AgentProgressViewModel? progress = null,
        EventBus? bus = null,
        IWorkflowAiClient? ai = null,
        ConsentManager? consent = null,
        IMcpServices? mcpServices = null)
    {
        _store = store;
        _mcpClient = mcpClient;
        _consent = consent;
        // Consent can be decided elsewhere; OnConsentChanged then removes a card that no longer
        // needs an answer.
        if (_consent != null)
            _consent.Changed += OnConsentChanged;
        _mcpServices = mcpServices;
        _ai = ai;
        Progress = progress ?? new AgentProgressViewModel(null);
        if (bus != null)
        {
            // Deletion events are handed to DispatchAsync, so HandleWorkflowDeleted runs through
            // the UI dispatcher before it touches messages and the store.
            _workflowDeletedSub = bus.On<McpWorkflowDeletedEvent>()
                .Subscribe(e => DispatchAsync(() => HandleWorkflowDeleted(e.WorkflowId)));
        }
        if (_mcpClient != null)
        {
            // Session snapshots (history and tool memory) are saved into the store per
            // conversation, and LoadConversation hands them back through RestoreSessionState.
            _mcpClient.OnSessionSnapshot = (convId, history, toolMemory) =>
                DispatchAsync(() => _store.UpdateLlmSnapshot(convId, history, toolMemory));
        }
        RuntimeStateRegistry.Shared.Register(this);
    }

    /// <summary>
    /// A soft reset only drops transient turn and card state; a hard reset also empties the shown
    /// conversation, the input, the notices and the asked-this-run flag.
    /// </summary>
    public void ResetForLogout(LogoutResetScope scope)
    {
        IsLoading = false;
        StreamingMessageId = null;
        McpPendingAskUser = null;
        _pendingAskUserByConversation.Clear();
        McpCurrentTool = null;
        _analysisAsk = null;
        if (scope == LogoutResetScope.Soft) return;
        Messages.Clear();
        CurrentConversationId = null;
        InputText = "";
        _feedbackNoticeFor.Clear();
        _analysisAskedThisRun = false;
    }

    private void RaiseMessagesChanged() => MessagesChanged?.Invoke();

    /// <summary>
    /// Opens the workflow's stored conversation, or an unsaved draft with the workflow greeting
    /// when none exists; the draft is stored on its first Send.
    /// </summary>
    public void StartWorkflowConversation(WorkflowDefinition workflow)
    {
        // Must run before CurrentConversationId changes, because it parks the card under the
        // conversation that is still shown.
        SaveAndHideCurrentAskUser();
        _conversationWorkflowId = workflow.Id;
        var existing = _store.ConversationForWorkflow(workflow.Id);
        if (existing != null)
        {
            LoadConversation(existing);
            // Raises again only when a greeting was actually added, since LoadConversation has
            // already raised once.
            if (SeedGreetingIfEmpty(WorkflowGreeting(workflow)))
                RaiseMessagesChanged();
            return;
        }
        IsolateStreamingOnConversationSwitch();
        Messages.Clear();
        CurrentConversationId = null;
        SeedGreetingIfEmpty(WorkflowGreeting(workflow));
        RaiseMessagesChanged();
    }

    /// <summary>
    /// Returns whether a greeting was added, so callers can skip a needless refresh; a non-empty
    /// list is left as it is.
    /// </summary>
    private bool SeedGreetingIfEmpty(string text)
    {
        if (Messages.Count > 0) return false;
        Messages.Add(new WorkflowChatMessage(ChatRole.Assistant, text) { IsGreeting = true });
        return true;
    }

    private static string WorkflowGreeting(WorkflowDefinition workflow)
        => L("wf.chat.greetingWorkflow", workflow.Name);

    /// <summary>
    /// Order matters: the partial bubble is settled while the turn tag and narration records still
    /// describe it, then those records are cleared, then any agent screen is closed.
    /// </summary>
    private void IsolateStreamingOnConversationSwitch()
    {
        // Passing false keeps leftover streamed text as a plain assistant bubble rather than
        // narration; an empty bubble is removed.
        FinalizePartialStreamingIfAny(false);
        ResetTurnBoundaryState();
        CloseAgentScreenForConversationSwitch();
    }

    private void CloseAgentScreenForConversationSwitch()
    {
        var state = ResolveAgentScreenState();
        if (state?.Screen == null) return;
        state.Close();
    }

    /// <summary>
    /// Looks the service up once from the app provider; a failed lookup is logged and cached as
    /// null, and closing the agent screen on a switch is then skipped.
    /// </summary>
    private McpAgentScreenState? ResolveAgentScreenState()
    {
        if (_agentScreenStateResolved) return _agentScreenState;
        _agentScreenStateResolved = true;
        try
        {
            _agentScreenState = AppServices.Provider?.GetService<McpAgentScreenState>();
        }
        catch (Exception e)
        {
            Serilog.Log.Warning(e, "[ChatVM] 에이전트 화면 상태 DI 해석 실패 — 대화 전환 시 전용 화면 닫기 비활성");
        }
        return _agentScreenState;
    }

    /// <summary>
    /// Unlike StartWorkflowConversation, a workflow without a stored conversation gives an empty
    /// list without a greeting, detaches the client's conversation id and returns false.
    /// </summary>
    public bool LoadWorkflowConversation(WorkflowDefinition workflow)
    {
        SaveAndHideCurrentAskUser();
        _conversationWorkflowId = workflow.Id;
        var existing = _store.ConversationForWorkflow(workflow.Id);
        Serilog.Log.Debug("[ChatVM] 워크플로 대화 불러오기 wf={Wf} 기존대화={Conv}", workflow.Id, existing?.Id ?? "-");
        if (existing != null)
        {
            LoadConversation(existing);
            if (SeedGreetingIfEmpty(WorkflowGreeting(workflow)))
                RaiseMessagesChanged();
            return true;
        }
        IsolateStreamingOnConversationSwitch();
        Messages.Clear();
        CurrentConversationId = null;
        if (_mcpClient != null) _mcpClient.ConversationId = null;
        RaiseMessagesChanged();
        return false;
    }

    /// <summary>
    /// Parks the card and settles streaming first, then drops the workflow link so the next Send
    /// creates a general conversation.
    /// </summary>
    public void StartUniversalConversation()
    {
        Serilog.Log.Debug("[ChatVM] 일반 대화 시작(이전 conv={Conv})", CurrentConversationId ?? "-");
        SaveAndHideCurrentAskUser();
        IsolateStreamingOnConversationSwitch();
        _conversationWorkflowId = null;
        Messages.Clear();
        CurrentConversationId = null;
        if (_mcpClient != null) _mcpClient.ConversationId = null;
        RaiseMessagesChanged();
    }

    /// <summary>
    /// Order: park the old card, settle old streaming, switch ids, restore the client's LLM
    /// session, copy the stored messages, restore this conversation's card, and recompute loading.
    /// A restored card forces loading off.
    /// </summary>
    public void LoadConversation(WorkflowConversation conversation)
    {
        Serilog.Log.Debug("[ChatVM] 대화 전환 {Prev} → conv={Conv} wf={Wf} 메시지 {N}건",
            CurrentConversationId ?? "-", conversation.Id, conversation.WorkflowId ?? "-", conversation.Messages.Count);
        SaveAndHideCurrentAskUser();
        IsolateStreamingOnConversationSwitch();
        CurrentConversationId = conversation.Id;
        if (_mcpClient != null) _mcpClient.ConversationId = conversation.Id;
        _mcpClient?.RestoreSessionState(conversation.Id, conversation.LlmHistoryData, conversation.ToolMemoryData);
        Messages.Clear();
        foreach (var message in conversation.Messages)
            Messages.Add(message);
        _store.ActiveConversationId = conversation.Id;
        RestorePendingAskUser(conversation.Id);
        UpdateLoadingStateForCurrentConversation();
        if (McpPendingAskUser != null) IsLoading = false;
        RaiseMessagesChanged();
    }

    /// <summary>
    /// Hides the shown card without parking it, unlike the other switch paths.
    /// </summary>
    public void StartNewConversation()
    {
        Serilog.Log.Debug("[ChatVM] 새 대화 준비(이전 conv={Conv})", CurrentConversationId ?? "-");
        IsolateStreamingOnConversationSwitch();
        Messages.Clear();
        CurrentConversationId = null;
        McpPendingAskUser = null;
        RaiseMessagesChanged();
    }

    [RelayCommand]
    public void Send()
    {
        var text = InputText.Trim();
        // Blank or whitespace-only input is ignored.
        if (string.IsNullOrEmpty(text)) return;

        // Only a stored conversation can be checked; the tool compares the shown id with the
        // active and queued request ids.
        if (CurrentConversationId is { } shownId
            && ChatRequestQueueTool.IsDuplicateSubmission(_activeRequest?.ConversationId, _requestQueue.Select(r => r.ConversationId), shownId))
        {
            Serilog.Log.Debug("[ChatVM] 발화 무시 — 같은 대화에 진행·대기 중인 요청 있음 conv={Conv}", shownId);
            return;
        }

        // First message of a draft: create the stored conversation, titled with the current time,
        // then copy the messages already shown, such as a greeting, so the store matches the
        // screen.
        if (CurrentConversationId == null)
        {
            var conversation = _store.CreateConversation(
                L("wf.chat.newConversationTitle", EmailLocale.FormatApp(DateTime.Now, "M/d HH:mm")),
                _conversationWorkflowId);
            CurrentConversationId = conversation.Id;
            if (_mcpClient != null) _mcpClient.ConversationId = conversation.Id;
            foreach (var existing in Messages)
                _store.AppendMessage(conversation.Id, existing);
        }

        var userMessage = new WorkflowChatMessage(ChatRole.User, text);
        Messages.Add(userMessage);
        if (CurrentConversationId is { } storeId)
            _store.AppendMessage(storeId, userMessage);
        _lastUserMessageForRetry = text;
        InputText = "";
        RaiseMessagesChanged();

        // Read again after the creation step above; a null here means no conversation exists and
        // nothing is queued.
        var conversationId = CurrentConversationId;
        if (conversationId == null)
        {
            Serilog.Log.Warning("[ChatVM] 발화가 큐에 안 들어감 — 대화 id 없음 len={Len}", text.Length);
            return;
        }
        Serilog.Log.Information("[ChatVM] 사용자 발화 conv={Conv} wf={Wf} mode={Mode} len={Len} 대기 {Q}건 — {Text}",
            conversationId, _conversationWorkflowId ?? "-", ChatMode.ToString(), text.Length, _requestQueue.Count, LogPrivacy.ShapeTagged(text));
        LogTextForDebug("사용자 발화", conversationId, text, 120);
        // The request carries its own conversation id, so a later switch does not change where its
        // answer is stored.
        _requestQueue.Add(new AgentRequest(conversationId, text));
        if (!QueuedConversationIds.Contains(conversationId))
            QueuedConversationIds.Add(conversationId);
        IsLoading = true;
        // Starts the request now if nothing is running; otherwise it waits in the queue.
        ProcessNextRequest();
    }

    /// <summary>
    /// Takes the head of the queue only when nothing runs, marks it active with a fresh
    /// CancellationTokenSource and turn token, and runs it on the thread pool; its cleanup starts
    /// the next request.
    /// </summary>
    private void ProcessNextRequest()
    {
        if (_activeCts != null || _requestQueue.Count == 0) return;
        var request = _requestQueue[0];
        _requestQueue.RemoveAt(0);
        _activeRequest = request;
        QueuedConversationIds.Remove(request.ConversationId);
        // Loading is shown only when the started request belongs to the shown conversation.
        if (CurrentConversationId == request.ConversationId)
            IsLoading = true;
        var cts = new CancellationTokenSource();
        _activeCts = cts;
        var turnToken = System.Guid.NewGuid();
        _activeRequestTurnToken = turnToken;
        Serilog.Log.Information("[ChatVM] 턴 처리 시작 conv={Conv} 화면대화={Shown} 남은 대기 {Q}건",
            request.ConversationId, CurrentConversationId == request.ConversationId, _requestQueue.Count);

        Task.Run(async () =>
        {
            try
            {
                await ProcessUserMessageAsync(request.Text, request.ConversationId, cts.Token);
                // A cancelled turn is not given a title.
                if (!cts.IsCancellationRequested)
                    await AutoRenameConversationIfNeededAsync(request.Text, request.ConversationId);
            }
            finally
            {
                Dispatch(() =>
                {
                    // Cancel or session cleanup may already have cleared or replaced the active
                    // request; the token check keeps this late cleanup from clearing the newer
                    // one.
                    if (_activeRequestTurnToken != turnToken) return;
                    _activeRequestTurnToken = null;
                    _activeRequest = null;
                    _activeCts = null;
                    _conversationRefsAccumulator.Clear();
                    UpdateLoadingStateForCurrentConversation();
                    ProcessNextRequest();
                });
            }
        });
    }

    [RelayCommand]
    public void CancelGeneration()
    {
        var convId = CurrentConversationId;
        if (convId == null)
        {
            Serilog.Log.Debug("[ChatVM] 생성 취소 무시 — 대화 없음");
            return;
        }
        Serilog.Log.Information("[ChatVM] 사용자 생성 취소 conv={Conv} 진행중={Active} 대기 {Q}건 질문대기={Ask} 도구={Tool}",
            convId, _activeRequest?.ConversationId == convId, _requestQueue.Count(r => r.ConversationId == convId),
            McpPendingAskUser != null, McpCurrentTool ?? "-");
        if (_activeRequest?.ConversationId == convId)
        {
            // State is cleared here at once instead of in the turn's cleanup, whose token check
            // then skips, so the next queued request can start right away.
            _activeCts?.Cancel();
            _activeCts = null;
            _activeRequest = null;
            _activeRequestTurnToken = null;
            if (_activeStreamTurnToken is { } streamToken)
                ReleaseStreamOwnership(streamToken);
            ResetTurnBoundaryState();
        }
        _requestQueue.RemoveAll(r => r.ConversationId == convId);
        QueuedConversationIds.Remove(convId);
        PendingAskUserConversationIds.Remove(convId);
        _pendingAskUserByConversation.Remove(convId);
        IsLoading = false;
        McpCurrentTool = null;
        McpPendingAskUser = null;
        _mcpClient?.DismissPendingAskUser();
        ProcessNextRequest();
    }

    /// <summary>
    /// ChatRequestQueueTool decides from the shown, active and queued conversation ids whether
    /// loading shows.
    /// </summary>
    private void UpdateLoadingStateForCurrentConversation()
    {
        IsLoading = ChatRequestQueueTool.ShouldShowLoading(
            CurrentConversationId, _activeRequest?.ConversationId, _requestQueue.Select(r => r.ConversationId));
    }

    /// <summary>
    /// Runs on the thread pool; each stream event is handed back to the UI dispatcher before it
    /// touches messages.
    /// </summary>
    private async Task ProcessUserMessageAsync(string text, string conversationId, CancellationToken ct)
    {
        if (_mcpClient == null)
        {
            Serilog.Log.Warning("[ChatVM] 에이전트 미연결 — McpClient 미주입, 안내 말풍선만 conv={Conv}", conversationId);
            Dispatch(() => AppendAssistant(L("wf.chat.clientNotConnected"), conversationId));
            return;
        }
        // Nothing is sent without AI mail consent; a declined bubble is appended instead.
        if (!await ConsentPrompt.EnsureAsync(ConsentItem.AiMail))
        {
            Serilog.Log.Information("[ChatVM] AI 메일 처리 동의 없음 — 보내지 않는다 conv={Conv}", conversationId);
            Dispatch(() => AppendAssistant(L("consent.chatDeclined"), conversationId));
            return;
        }

        // The per-turn accumulators start empty.
        _toolCallsAccumulator.Clear();
        _conversationRefsAccumulator.Clear();
        var capturedConvId = conversationId;
        var mode = ChatMode.ServerValue();
        // Stays empty until the claim on the UI side assigns it; the event callback captures this
        // variable, so it sees the assigned token.
        var streamToken = System.Guid.Empty;
        Dispatch(() =>
        {
            Progress.ResetForNewTurn();
            streamToken = ClaimStreamOwnership(capturedConvId, capturedConvId);
        });

        var workflow = SelectedWorkflowProvider?.Invoke();
        _mcpClient.SetCurrentWorkflow(workflow?.Id, workflow?.Name);
        _mcpClient.ConversationId = capturedConvId;

        try
        {
            await _mcpClient.SendMessageAsync(text, mode, ev =>
            {
                // Phase, plan and step events only update progress and go through DispatchAsync;
                // every other event goes through Dispatch.
                if (ev is McpStreamEvent.PhaseChanged or McpStreamEvent.PlanCreated or McpStreamEvent.StepStarted)
                {
                    DispatchAsync(() => HandleStreamEvent(ev, capturedConvId, streamToken));
                    return;
                }
                Dispatch(() => HandleStreamEvent(ev, capturedConvId, streamToken));
            }, ct);
        }
        finally
        {
            // Runs after success, errors and cancellation alike: ownership is released with this
            // turn's token, and tool status and progress rows are cleared if the conversation is
            // still shown.
            Dispatch(() =>
            {
                ReleaseStreamOwnership(streamToken);
                if (CurrentConversationId == capturedConvId)
                {
                    McpCurrentTool = null;
                    RemoveToolProgress();
                }
                _conversationRefsAccumulator.Clear();
            });
        }
    }

    /// <summary>
    /// Ownership fields change only through this helper and Release, passed by reference.
    /// </summary>
    private System.Guid ClaimStreamOwnership(string sessionId, string displayConvId)
        => StreamOwnershipTokenTool.Claim(ref _activeStreamTurnToken, ref _activeStreamSessionId, ref _activeStreamDisplayConvId, sessionId, displayConvId);

    private void ReleaseStreamOwnership(System.Guid token)
        => StreamOwnershipTokenTool.Release(ref _activeStreamTurnToken, ref _activeStreamSessionId, ref _activeStreamDisplayConvId, token);

    /// <summary>
    /// isStale is true when the user has switched away since the turn started; most events of a
    /// stale turn are then dropped or only written to the store.
    /// </summary>
    private void HandleStreamEvent(McpStreamEvent ev, string? capturedConvId, System.Guid streamToken)
    {
        var isStale = CurrentConversationId != capturedConvId;
        // Computed before any case runs; only the error path uses it.
        var mayTouchAnchor = StreamOwnershipTokenTool.MayTouchAnchor(_activeStreamTurnToken, streamToken);

        switch (ev)
        {
            case McpStreamEvent.Thinking thinking:
            {
                if (isStale || McpStreamEventDispatchTool.ShouldSuppressThinking(thinking.Turn, _streamingTurnTag, _narrationsByTurn, StreamingMessageId))
                    return;
                var thinkingMessage = new WorkflowChatMessage(ChatRole.Assistant, thinking.Text) { IsThinking = true };
                Messages.Add(thinkingMessage);
                // Later deltas and thinking events of the same turn are checked against this
                // record.
                if (thinking.Turn is { } turn)
                    _narrationsByTurn[turn] = (thinkingMessage.Id, true);
                if (capturedConvId != null)
                    _store.AppendMessage(capturedConvId, thinkingMessage);
                Progress.IngestPhase(AgentProgressViewModel.Phase.Reflect);
                RaiseMessagesChanged();
                return;
            }
            case McpStreamEvent.ToolCallStarted started:
            {
                if (isStale) return;
                var toolName = McpToolCategoryMap.LocalizedDisplayName(started.ToolName);
                McpCurrentTool = toolName;
                Progress.IngestToolCall();
                // A transient progress row that is never stored; RemoveToolProgress deletes it
                // when the tool completes or the turn ends.
                Messages.Add(new WorkflowChatMessage(ChatRole.ToolResult, L("wf.chat.toolRunning", toolName)) { IsToolProgress = true });
                RaiseMessagesChanged();
                return;
            }
            case McpStreamEvent.ToolCallCompleted completed:
            {
                // Collected even when stale, so the error path can count partial successes.
                _toolCallsAccumulator.Add(completed.Display);
                var resultMessage = ToolResultMessage(completed.Display);
                if (isStale)
                {
                    if (capturedConvId != null)
                        _store.AppendMessage(capturedConvId, resultMessage);
                    return;
                }
                McpCurrentTool = null;
                // Text streamed before the tool call is sealed as a narration bubble and stored
                // before the result row.
                var narration = FinalizePartialStreamingIfAny(true);
                if (narration != null && capturedConvId != null)
                    PersistNarration(capturedConvId, narration);
                if (completed.Display.ToolName == "search_conversations" && completed.Display.Success)
                    ParseConversationRefs(completed.Display);
                RemoveToolProgress();
                Messages.Add(resultMessage);
                if (capturedConvId != null)
                    _store.AppendMessage(capturedConvId, resultMessage);
                RaiseMessagesChanged();
                return;
            }
            case McpStreamEvent.AskUserRequired askRequired:
            {
                if (isStale)
                {
                    if (capturedConvId != null)
                    {
                        // Parked until that conversation is loaded again.
                        _pendingAskUserByConversation[capturedConvId] = askRequired.Request;
                        if (!PendingAskUserConversationIds.Contains(capturedConvId))
                            PendingAskUserConversationIds.Add(capturedConvId);
                    }
                    Serilog.Log.Information("[ChatVM] 질문 카드 보관 — 화면에 없는 대화(다시 열면 되살린다) conv={Conv} 화면={Shown} type={Type} 질문={Question}",
                        capturedConvId ?? "-", CurrentConversationId ?? "-", askRequired.Request.Type.ToString(), LogPrivacy.Shape(askRequired.Request.Question));
                    return;
                }
                Serilog.Log.Information("[ChatVM] 질문 카드 표시 conv={Conv} type={Type} 선택지 {N}개 질문={Question}",
                    capturedConvId ?? "-", askRequired.Request.Type.ToString(), askRequired.Request.Choices.Count, LogPrivacy.Shape(askRequired.Request.Question));
                // Loading turns off because the turn now waits for the user's answer.
                IsLoading = false;
                McpCurrentTool = null;
                RemoveToolProgress();
                var askNarration = FinalizePartialStreamingIfAny(true);
                if (askNarration != null && capturedConvId != null)
                    PersistNarration(capturedConvId, askNarration);
                McpPendingAskUser = askRequired.Request;
                if (capturedConvId != null && !PendingAskUserConversationIds.Contains(capturedConvId))
                    PendingAskUserConversationIds.Add(capturedConvId);
                RaiseMessagesChanged();
                return;
            }
            case McpStreamEvent.PartialText partial:
                if (isStale) return;
                AppendStreamingDelta(partial.Text, partial.Turn);
                Progress.IngestPartial(partial.Text);
                return;
            case McpStreamEvent.PhaseChanged phaseChanged:
                if (isStale) return;
                // Unknown phase names map to null and leave progress unchanged.
                if (MapAgentPhase(phaseChanged.To) is { } phase)
                    Progress.IngestPhase(phase);
                return;
            case McpStreamEvent.PlanCreated:
                if (isStale) return;
                Progress.IngestPhase(AgentProgressViewModel.Phase.Plan);
                return;
            case McpStreamEvent.StepStarted step:
                if (isStale) return;
                Progress.IngestStepStarted(step.Title, step.Index);
                return;
            case McpStreamEvent.Completed done:
                HandleCompleted(done.Text, done.ToolCalls, isStale, capturedConvId, done.Diagnosis, done.Model);
                Progress.IngestCompleted();
                return;
            case McpStreamEvent.Error error:
                HandleError(error.Exception, isStale, mayTouchAnchor, capturedConvId, error.Diagnosis);
                Progress.IngestError();
                return;
        }
    }

    /// <summary>
    /// Both the -ing form and the base form are accepted, for example planning and plan both give
    /// Plan.
    /// </summary>
    private static AgentProgressViewModel.Phase? MapAgentPhase(string to) => to switch
    {
        "assessing" or "assess" => AgentProgressViewModel.Phase.Assess,
        "planning" or "plan" => AgentProgressViewModel.Phase.Plan,
        "executing" or "execute" => AgentProgressViewModel.Phase.Execute,
        "reflect" or "reflecting" => AgentProgressViewModel.Phase.Reflect,
        "error" => AgentProgressViewModel.Phase.Error,
        _ => null,
    };

    /// <summary>
    /// Turns the final text into the answer bubble. A stale turn is only appended to the store.
    /// Otherwise the live streaming bubble, if it is not a thinking bubble, becomes the answer with
    /// the full final text; if not, leftover text is sealed as narration and a new answer bubble is
    /// added.
    /// </summary>
    private void HandleCompleted(string text, IReadOnlyList<McpToolCallDisplay> toolCalls, bool isStale, string? capturedConvId,
        AgentRunDiagnosis? diagnosis = null, string? model = null)
    {
        var cardDiagnosis = ChatTurnFinalizePolicyTool.CardDiagnosis(diagnosis);
        var completedText = ChatTurnFinalizePolicyTool.CompletedText(text);
        Serilog.Log.Information("[ChatVM] 턴 완료 conv={Conv} stale={Stale} 도구 {N}개(실패 {F}) 답변 {Len}자 진단={Reason}",
            capturedConvId ?? "-", isStale, toolCalls.Count, toolCalls.Count(t => !t.Success), completedText.Length,
            diagnosis?.Reason.ToString() ?? "-");

        if (isStale)
        {
            if (capturedConvId != null)
            {
                _store.AppendMessage(capturedConvId, new WorkflowChatMessage(ChatRole.Assistant, completedText)
                {
                    ToolCalls = toolCalls.Count == 0 ? null : toolCalls.ToList(),
                    Diagnosis = cardDiagnosis,
                    AgentModel = model,
                });
            }
            return;
        }

        IsLoading = false;
        McpCurrentTool = null;
        RemoveToolProgress();
        // References from this turn's search results; null when none were found.
        var refs = _conversationRefsAccumulator.Count == 0 ? null : _conversationRefsAccumulator.ToList();

        var streamingId = StreamingMessageId;
        if (streamingId != null
            && Messages.FirstOrDefault(m => m.Id == streamingId) is { } streaming
            && !(streaming.IsThinking ?? false))
        {
            _pendingStreamingBuffer = "";
            // The final text replaces whatever was streamed.
            streaming.Content = completedText;
            streaming.ToolCalls = toolCalls.Count == 0 ? null : toolCalls.ToList();
            streaming.ConversationReferences = refs;
            streaming.Diagnosis = cardDiagnosis;
            streaming.AgentModel = model;
            StreamingMessageId = null;
            StreamingDisplayText = "";
            _streamingTurnTag = null;
            // The reused streaming bubble is appended to the store here with its final content.
            if (capturedConvId != null)
                _store.AppendMessage(capturedConvId, streaming);
            ResetTurnBoundaryState();
            RaiseMessagesChanged();
            return;
        }

        var narration = FinalizePartialStreamingIfAny(true);
        if (narration != null && capturedConvId != null)
            PersistNarration(capturedConvId, narration);
        var answer = new WorkflowChatMessage(ChatRole.Assistant, completedText)
        {
            ToolCalls = toolCalls.Count == 0 ? null : toolCalls.ToList(),
            ConversationReferences = refs,
            Diagnosis = cardDiagnosis,
            AgentModel = model,
        };
        Messages.Add(answer);
        if (capturedConvId != null)
            _store.AppendMessage(capturedConvId, answer);
        ResetTurnBoundaryState();
        RaiseMessagesChanged();
    }

    /// <summary>
    /// An ApiError with a status code shows the server message with that code; an ApiError without
    /// one and a NetworkError share the network message; Timeout has its own; any other kind shows
    /// the exception text, or a generic text when that is empty.
    /// </summary>
    private static string UserFacingErrorText(McpClientException error) => error.ErrorKind switch
    {
        McpClientException.Kind.ApiError when error.HttpStatusCode is { } status => L("wf.chat.error.server", status),
        McpClientException.Kind.ApiError or McpClientException.Kind.NetworkError => L("wf.chat.error.network"),
        McpClientException.Kind.Timeout => L("wf.chat.error.timeout"),
        _ => string.IsNullOrEmpty(error.Message) ? L("wf.chat.genericError") : error.Message,
    };

    /// <summary>
    /// Cancellations become a cancel bubble, and other errors become an error bubble carrying
    /// McpError. Both are stored even for a hidden conversation, and only the stream owner settles
    /// the partial bubble.
    /// </summary>
    private void HandleError(McpClientException error, bool isStale, bool mayTouchStreamAnchor, string? capturedConvId,
        AgentRunDiagnosis? diagnosis = null)
    {
        Serilog.Log.Warning("[ChatVM] MCP 오류 표시 conv={Conv} kind={Kind} status={Status} stale={Stale} 도구 {N}개(성공 {Ok}) 진단={Reason} — 오류문 {Raw}",
            capturedConvId ?? "-", error.ErrorKind.ToString(), error.HttpStatusCode, isStale, _toolCallsAccumulator.Count,
            _toolCallsAccumulator.Count(t => t.Success), diagnosis?.Reason.ToString() ?? "-", LogPrivacy.ShapeTagged(error.Message));
        LogTextForDebug("MCP 오류문", capturedConvId ?? "-", error.Message, 300);
        var cardDiagnosis = ChatTurnFinalizePolicyTool.CardDiagnosis(diagnosis);

        if (error.ErrorKind == McpClientException.Kind.Cancelled)
        {
            if (!isStale)
            {
                IsLoading = false;
                McpCurrentTool = null;
                McpPendingAskUser = null;
                RemoveToolProgress();
            }
            // Whether the partial stream may be settled depends on staleness and on whether this
            // turn still owns the stream anchor.
            if (ChatTurnFinalizePolicyTool.MayFinalizeOnCancel(isStale, mayTouchStreamAnchor))
            {
                var partial = FinalizePartialStreamingIfAny(false);
                if (partial != null && capturedConvId != null)
                    PersistNarration(capturedConvId, partial);
                ResetTurnBoundaryState();
            }
            // For example, two successful tool calls before cancelling give the partial message
            // with the count 2.
            var succeeded = _toolCallsAccumulator.Count(t => t.Success);
            var cancelMessage = new WorkflowChatMessage(ChatRole.Assistant,
                succeeded > 0 ? L("wf.chat.userCancelledPartial", succeeded) : L("wf.chat.userCancelled"));
            // The cancel bubble is stored for a hidden conversation too, but shown only while that
            // conversation is on screen.
            if (!isStale)
                Messages.Add(cancelMessage);
            if (capturedConvId != null)
                _store.AppendMessage(capturedConvId, cancelMessage);
            RaiseMessagesChanged();
            return;
        }

        var errorText = UserFacingErrorText(error);
        if (isStale)
        {
            // A mismatch error for a hidden conversation is dropped entirely.
            if (error.ErrorKind == McpClientException.Kind.ConversationMismatch) return;
            if (capturedConvId != null)
            {
                _store.AppendMessage(capturedConvId, new WorkflowChatMessage(ChatRole.Assistant, errorText)
                {
                    McpError = errorText,
                    ToolCalls = _toolCallsAccumulator.Count == 0 ? null : _toolCallsAccumulator.ToList(),
                    Diagnosis = cardDiagnosis,
                });
            }
            return;
        }

        IsLoading = false;
        McpCurrentTool = null;
        McpPendingAskUser = null;
        if (capturedConvId != null)
            PendingAskUserConversationIds.Remove(capturedConvId);
        RemoveToolProgress();
        // Only the stream's owner settles the partial bubble, so a newer turn's bubble is left
        // alone.
        if (mayTouchStreamAnchor)
        {
            var partial = FinalizePartialStreamingIfAny(false);
            if (partial != null && capturedConvId != null)
                PersistNarration(capturedConvId, partial);
            ResetTurnBoundaryState();
        }
        // McpError marks the bubble as an error; RetryLastMCPMessage removes the newest such
        // bubble before queuing again.
        var errorMessage = new WorkflowChatMessage(ChatRole.Assistant, errorText)
        {
            McpError = errorText,
            ToolCalls = _toolCallsAccumulator.Count == 0 ? null : _toolCallsAccumulator.ToList(),
            Diagnosis = cardDiagnosis,
        };
        Messages.Add(errorMessage);
        if (capturedConvId != null)
            _store.AppendMessage(capturedConvId, errorMessage);
        RaiseMessagesChanged();
    }

    /// <summary>
    /// Adds one delta to the streaming bubble after deciding where it goes: drop it, drop an
    /// invalid anchor, seal the previous turn when the turn changes, reattach to an earlier
    /// narration of the same turn, or open a new empty bubble.
    /// </summary>
    private void AppendStreamingDelta(string delta, string? turn = null)
    {
        // Deltas that arrive while loading is off, for example after cancelling or once a question
        // card is shown, are dropped.
        if (!IsLoading || string.IsNullOrEmpty(delta)) return;
        // A stream claimed for a conversation other than the shown one does not write into this
        // list.
        if (_activeStreamDisplayConvId is { } displayConvId && displayConvId != CurrentConversationId) return;
        if (ChatStreamTurnAssemblerTool.ShouldDiscardDelta(turn, _narrationsByTurn)) return;

        var currentId = StreamingMessageId;
        if (currentId != null)
        {
            var anchor = Messages.FirstOrDefault(m => m.Id == currentId);
            var reattached = ChatStreamTurnAssemblerTool.IsReattachedAnchor(_streamingTurnTag, _narrationsByTurn, currentId);
            // The tool decides from the anchor's presence, its thinking flag and reattachment
            // whether the anchor must be forgotten.
            if (ChatStreamTurnAssemblerTool.IsAnchorInvalid(anchor != null, anchor?.IsThinking, reattached))
            {
                _pendingStreamingBuffer = "";
                StreamingMessageId = null;
                StreamingDisplayText = "";
                _streamingTurnTag = null;
            }
        }

        if (ChatStreamTurnAssemblerTool.ShouldSealPreviousTurn(StreamingMessageId, turn, _streamingTurnTag))
        {
            var sealedNarration = FinalizePartialStreamingIfAny(true);
            if (sealedNarration != null && CurrentConversationId is { } convId)
                PersistNarration(convId, sealedNarration);
        }

        if (ChatStreamTurnAssemblerTool.TryReattachTurn(StreamingMessageId, turn, _narrationsByTurn, out var reattachId))
        {
            var target = Messages.FirstOrDefault(m => m.Id == reattachId);
            if (target != null)
            {
                _pendingStreamingBuffer = "";
                StreamingMessageId = reattachId;
                // The display text resumes from the narration's content, so the next delta is
                // appended after it.
                StreamingDisplayText = target.Content;
                _streamingTurnTag = turn;
            }
        }

        // With no anchor left, an empty placeholder bubble is opened for this turn.
        if (StreamingMessageId == null)
        {
            _pendingStreamingBuffer = "";
            var placeholder = new WorkflowChatMessage(ChatRole.Assistant, "");
            StreamingMessageId = placeholder.Id;
            StreamingDisplayText = "";
            _streamingTurnTag = turn;
            Messages.Add(placeholder);
        }

        _pendingStreamingBuffer += delta;
        StreamingDisplayText += delta;
        var streaming = Messages.FirstOrDefault(m => m.Id == StreamingMessageId);
        if (streaming != null)
            streaming.Content = StreamingDisplayText;
        RaiseStreamingThrottled();
    }

    /// <summary>
    /// Raises at most once per interval: if 50 ms or more have passed since the last raise it
    /// raises now, otherwise one trailing raise is scheduled for the rest of the interval. For
    /// example, deltas 20 ms and 35 ms after a raise schedule a single raise 30 ms later, and the
    /// second delta finds the flag set and returns.
    /// </summary>
    private void RaiseStreamingThrottled()
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = TimeSpan.FromSeconds((double)(now - _lastStreamingRaise) / Stopwatch.Frequency);
        if (elapsed >= StreamingRaiseInterval)
        {
            _lastStreamingRaise = now;
            RaiseMessagesChanged();
            return;
        }
        // Exchange sets the flag and returns the old value, so only the first caller in the window
        // schedules a raise.
        if (Interlocked.Exchange(ref _streamingRaiseScheduled, 1) == 1) return;
        // The delay continues on the default scheduler; the raise itself goes back through
        // Dispatch.
        Task.Delay(StreamingRaiseInterval - elapsed).ContinueWith(_ => Dispatch(() =>
        {
            Interlocked.Exchange(ref _streamingRaiseScheduled, 0);
            _lastStreamingRaise = Stopwatch.GetTimestamp();
            RaiseMessagesChanged();
        }), TaskScheduler.Default);
    }

    /// <summary>
    /// Settles the streaming bubble and clears every streaming field on each path. It returns the
    /// bubble only when it has text, and an empty bubble is removed. With asNarration the bubble is
    /// marked as thinking and recorded for its turn, so later deltas of that turn can find it.
    /// </summary>
    private WorkflowChatMessage? FinalizePartialStreamingIfAny(bool asNarration = false)
    {
        var streamingId = StreamingMessageId;
        if (streamingId == null)
        {
            StreamingMessageId = null;
            StreamingDisplayText = "";
            _streamingTurnTag = null;
            _pendingStreamingBuffer = "";
            return null;
        }

        var anchor = Messages.FirstOrDefault(m => m.Id == streamingId);
        var reattached = ChatStreamTurnAssemblerTool.IsReattachedAnchor(_streamingTurnTag, _narrationsByTurn, streamingId);
        if (ChatStreamTurnAssemblerTool.IsAnchorInvalid(anchor != null, anchor?.IsThinking, reattached))
        {
            StreamingMessageId = null;
            StreamingDisplayText = "";
            _streamingTurnTag = null;
            _pendingStreamingBuffer = "";
            return null;
        }

        WorkflowChatMessage? finalized = null;
        var text = StreamingDisplayText;
        if (anchor == null)
        {
            StreamingMessageId = null;
            StreamingDisplayText = "";
            _streamingTurnTag = null;
            _pendingStreamingBuffer = "";
            return null;
        }

        // An empty placeholder is removed, so no blank bubble stays on screen.
        if (string.IsNullOrEmpty(text))
        {
            Messages.Remove(anchor);
        }
        else
        {
            anchor.Content = text;
            if (asNarration)
                anchor.IsThinking = true;
            finalized = anchor;
        }

        // Recorded with flag false, marking a sealed stream rather than a Thinking event.
        if (asNarration && _streamingTurnTag is { } tag && finalized != null)
            _narrationsByTurn[tag] = (finalized.Id, false);

        StreamingMessageId = null;
        StreamingDisplayText = "";
        _streamingTurnTag = null;
        _pendingStreamingBuffer = "";
        return finalized;
    }

    /// <summary>
    /// Clears the turn tag and both narration records at the end of a turn or on a switch.
    /// </summary>
    private void ResetTurnBoundaryState()
    {
        _streamingTurnTag = null;
        _narrationsByTurn.Clear();
        _persistedNarrationIds.Clear();
    }

    /// <summary>
    /// The first call for a message appends it; later calls, for example after a reattached
    /// narration has grown, only update its content and thinking flag.
    /// </summary>
    private void PersistNarration(string conversationId, WorkflowChatMessage message)
    {
        if (_persistedNarrationIds.Contains(message.Id))
        {
            _store.UpdateMessage(conversationId, message.Id, m =>
            {
                m.Content = message.Content;
                m.IsThinking = message.IsThinking;
            });
            return;
        }
        _persistedNarrationIds.Add(message.Id);
        _store.AppendMessage(conversationId, message);
    }

    [RelayCommand]
    public void RespondToAskUser(string choiceId)
    {
        Serilog.Log.Information("[ChatVM] 질문 카드 응답 conv={Conv} 질문대기={Pending} 답={Answer}",
            CurrentConversationId ?? "-", McpPendingAskUser != null, LogPrivacy.ShapeTagged(choiceId));
        LogTextForDebug("질문 카드 응답", CurrentConversationId ?? "-", choiceId, 80);
        if (CurrentConversationId is { } convId)
            PendingAskUserConversationIds.Remove(convId);
        McpPendingAskUser = null;
        IsLoading = true;
        _mcpClient?.RespondToAskUser(choiceId);
    }

    /// <summary>
    /// Takes the parked card out, so it is restored only once; nothing happens when none was
    /// parked.
    /// </summary>
    private void RestorePendingAskUser(string conversationId)
    {
        if (!_pendingAskUserByConversation.Remove(conversationId, out var request)) return;
        McpPendingAskUser = request;
        if (!PendingAskUserConversationIds.Contains(conversationId))
            PendingAskUserConversationIds.Add(conversationId);
        Serilog.Log.Information("[ChatVM] 질문 카드 되살림 conv={Conv} type={Type}", conversationId, request.Type.ToString());
    }

    /// <summary>
    /// Parks the shown card under the still-current conversation id, then hides it; a card without
    /// a conversation id is dropped.
    /// </summary>
    private void SaveAndHideCurrentAskUser()
    {
        if (McpPendingAskUser is { } request && CurrentConversationId is { } convId)
        {
            _pendingAskUserByConversation[convId] = request;
            Serilog.Log.Debug("[ChatVM] 질문 카드 보관 — 대화 전환 conv={Conv} type={Type}", convId, request.Type.ToString());
        }
        McpPendingAskUser = null;
    }

    /// <summary>
    /// Archives the workflow's conversation, clears the panel if it was shown, drops that
    /// conversation's queued requests and parked card, resets its client session, and invalidates
    /// the workflow's client sessions even when no conversation existed.
    /// </summary>
    public void HandleWorkflowDeleted(string workflowId)
    {
        var conv = _store.ConversationForWorkflow(workflowId);
        var wasShown = conv != null && CurrentConversationId == conv.Id;
        if (conv != null)
        {
            _store.ArchiveConversation(conv.Id);
            if (wasShown)
            {
                _mcpClient?.DismissPendingAskUser();
                IsolateStreamingOnConversationSwitch();
                CurrentConversationId = null;
                Messages.Clear();
                McpCurrentTool = null;
                McpPendingAskUser = null;
                StreamingMessageId = null;
                StreamingDisplayText = "";
                IsLoading = false;
                RaiseMessagesChanged();
            }
            _requestQueue.RemoveAll(r => r.ConversationId == conv.Id);
            QueuedConversationIds.Remove(conv.Id);
            PendingAskUserConversationIds.Remove(conv.Id);
            _pendingAskUserByConversation.Remove(conv.Id);
            _mcpClient?.ResetSession(conv.Id);
        }
        _mcpClient?.InvalidateSessions(workflowId);
        if (_conversationWorkflowId == workflowId)
            _conversationWorkflowId = null;
        Serilog.Log.Information("[ChatVM] 워크플로 삭제 처리 wf={Wf} 대화={Conv} 보이던 대화={Shown}", workflowId, conv?.Id ?? "-", wasShown);
    }

    /// <summary>
    /// Drops everything held for one conversation: its client session, queued requests, cards, and
    /// the running request if it is that conversation's; the shown conversation also gets its
    /// streaming settled.
    /// </summary>
    public void CleanupSession(string conversationId)
    {
        Serilog.Log.Information("[ChatVM] 대화 세션 정리 conv={Conv} 진행중={Active} 대기 {Q}건 화면대화={Shown}",
            conversationId, _activeRequest?.ConversationId == conversationId,
            _requestQueue.Count(r => r.ConversationId == conversationId), CurrentConversationId == conversationId);
        _mcpClient?.ResetSession(conversationId);
        _requestQueue.RemoveAll(r => r.ConversationId == conversationId);
        QueuedConversationIds.Remove(conversationId);
        PendingAskUserConversationIds.Remove(conversationId);
        _pendingAskUserByConversation.Remove(conversationId);
        if (_activeRequest?.ConversationId == conversationId)
        {
            _activeCts?.Cancel();
            _activeCts = null;
            _activeRequest = null;
            _activeRequestTurnToken = null;
            if (_activeStreamTurnToken is { } streamToken)
                ReleaseStreamOwnership(streamToken);
            ResetTurnBoundaryState();
        }
        if (CurrentConversationId == conversationId)
            IsolateStreamingOnConversationSwitch();
    }

    /// <summary>
    /// Writes raw text only in diagnostic mode, after secret redaction and clipping to max; a
    /// logging error is swallowed and only the exception type is recorded.
    /// </summary>
    private static void LogTextForDebug(string what, string conv, string? text, int max)
    {
        if (!DiagnosticMode.IsOn) return;
        try
        {
            Serilog.Log.Debug("[ChatVM] {What} 원문 conv={Conv} — {Text}", what, conv,
                WorkflowRunTrace.Clip(WorkflowRunTrace.RedactSecretsInText(text ?? string.Empty), max));
        }
        catch (Exception e)
        {
            Serilog.Log.Debug("[ChatVM] 진단 줄을 남기지 못함 ({Kind})", e.GetType().Name);
        }
    }

    [RelayCommand]
    public void RetryLastMCPMessage()
    {
        var text = _lastUserMessageForRetry;
        var convId = CurrentConversationId;
        if (text == null || convId == null)
        {
            Serilog.Log.Debug("[ChatVM] 재시도 무시 — 직전 발화={HasText} 대화={Conv}", _lastUserMessageForRetry != null, CurrentConversationId ?? "-");
            return;
        }
        Serilog.Log.Information("[ChatVM] 재시도 conv={Conv} len={Len} — {Text}", convId, text.Length, LogPrivacy.ShapeTagged(text));
        LogTextForDebug("재시도 발화", convId, text, 120);
        // Searches from the end, so the newest error bubble is the one removed.
        for (var i = Messages.Count - 1; i >= 0; i--)
        {
            if (Messages[i].McpError != null)
            {
                Messages.RemoveAt(i);
                break;
            }
        }
        _requestQueue.Add(new AgentRequest(convId, text));
        if (!QueuedConversationIds.Contains(convId))
            QueuedConversationIds.Add(convId);
        IsLoading = true;
        RaiseMessagesChanged();
        ProcessNextRequest();
    }

    [RelayCommand]
    public void SubmitFeedback((string MessageId, MessageFeedback Feedback) arg)
    {
        var (messageId, feedback) = arg;
        if (_feedbackInFlight.Contains(messageId))
        {
            Serilog.Log.Debug("[ChatVM] 피드백 무시 — 처리 중 msg={Msg}", messageId);
            return;
        }
        Serilog.Log.Information("[ChatVM] 피드백 conv={Conv} msg={Msg} feedback={Feedback} 화면에있음={Found}",
            CurrentConversationId ?? "-", messageId, feedback.ToString(), Messages.Any(m => m.Id == messageId));
        _feedbackInFlight.Add(messageId);

        var message = Messages.FirstOrDefault(m => m.Id == messageId);
        if (message != null)
        {
            message.UserFeedback = feedback;
            if (CurrentConversationId is { } convId)
                _store.UpdateMessage(convId, messageId, m => m.UserFeedback = feedback);
            RaiseMessagesChanged();
        }

        // An unseen message gives an empty tool list and an empty question.
        var toolNames = message?.ToolCalls?.Select(t => t.ToolName).ToList() ?? new List<string>();
        var queryText = string.Empty;
        if (message != null)
        {
            // The question is the nearest user message before the rated answer, clipped to 500.
            for (var i = Messages.IndexOf(message) - 1; i >= 0; i--)
            {
                if (Messages[i].Role == ChatRole.User)
                {
                    queryText = TextClip.Prefix(Messages[i].Content ?? string.Empty, 500);
                    break;
                }
            }
        }

        // Null when the builder finds no bundle for this message; the choice is then Skip.
        var context = AgentFeedbackContextTool.Build(Messages.ToList(), messageId);
        // An empty id is sent when no conversation is shown.
        var conversationId = CurrentConversationId ?? string.Empty;
        var (choice, why) = context != null ? DecideAnalysis() : (AnalysisChoice.Skip, "묶음 없음");
        var ask = choice == AnalysisChoice.Ask ? ShowAnalysisAsk(messageId, conversationId, context!) : null;
        var sent = SendFeedbackAsync(messageId, conversationId, feedback, toolNames, queryText, context, choice, why);
        // Linked after the send has started, so an answer on the card can wait for this first
        // send.
        if (ask != null)
            ask.Sent = sent;
        // The in-flight mark lasts until both the send and a 300 ms delay are done; a send taking
        // 50 ms still keeps it for 300 ms.
        Task.WhenAll(sent, Task.Delay(300)).ContinueWith(_ => DispatchAsync(() => _feedbackInFlight.Remove(messageId)));
    }

    /// <summary>
    /// The bundle goes along only when the choice is Send; otherwise the feedback is sent without
    /// it, and a later Send answer on the card attaches it.
    /// </summary>
    private async Task SendFeedbackAsync(string messageId, string conversationId, MessageFeedback feedback,
        IReadOnlyList<string> toolNames, string queryText, AgentFeedbackContext? context, AnalysisChoice choice, string why)
    {
        if (_mcpClient == null) return;
        AgentFeedbackContext? bundle = null;
        if (context == null)
        {
            Serilog.Log.Debug("[ChatVM] 피드백 맥락 묶음 없음 — 화면에서 그 답을 못 찾음 msg={Msg}", messageId);
        }
        else if (choice == AnalysisChoice.Send)
        {
            bundle = await WithContactNamesAsync(context, messageId);
            DispatchAsync(() =>
            {
                // HashSet.Add returns false for a message already noticed, so the refresh happens
                // once.
                if (_feedbackNoticeFor.Add(messageId))
                    RaiseMessagesChanged();
            });
        }
        else
        {
            Serilog.Log.Information("[ChatVM] 피드백 맥락 묶음 안 보냄 msg={Msg} 개선분석동의={Why}", messageId, why);
        }

        try
        {
            // Sent without cancellation; failures are logged and not shown.
            await _mcpClient.SendAgentFeedbackAsync(messageId, conversationId, feedback, toolNames, queryText, bundle, CancellationToken.None);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning("[ChatVM] 피드백 전송 실패 msg={Msg} 맥락묶음={Bundle} kind={Kind}", messageId, bundle != null, e.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the context with names from the contact service added, or the unchanged context when
    /// there is no service or reading it fails.
    /// </summary>
    private async Task<AgentFeedbackContext> WithContactNamesAsync(AgentFeedbackContext context, string messageId)
    {
        var contacts = _mcpServices?.Contacts;
        if (contacts == null)
        {
            Serilog.Log.Debug("[ChatVM] 피드백 맥락 묶음 — 연락처 미연결 · 대화 속 이름만 msg={Msg} 이름={Names}", messageId, context.KnownNames.Count);
            return context;
        }
        try
        {
            // Asks the contact service for up to 5000 contacts with an empty query.
            var list = await contacts.SearchContactsAsync(string.Empty, 5000, CancellationToken.None).ConfigureAwait(false);
            // The merge runs on the thread pool.
            var enriched = await Task.Run(() => AgentFeedbackContextTool.WithContactNames(context, list.Select(c => c.DisplayName))).ConfigureAwait(false);
            Serilog.Log.Debug("[ChatVM] 피드백 맥락 묶음 — 연락처 이름 더함 msg={Msg} 연락처={Contacts} 이름={Before}→{After}",
                messageId, list.Count, context.KnownNames.Count, enriched.KnownNames.Count);
            return enriched;
        }
        catch (Exception e)
        {
            Serilog.Log.Warning("[ChatVM] 피드백 맥락 묶음 — 연락처 이름을 못 읽어 대화 속 이름만 싣는다 msg={Msg} 이름={Names} kind={Kind}",
                messageId, context.KnownNames.Count, e.GetType().Name);
            return context;
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins. With consent present, the account known,
    /// consent not granted, an answer still needed, server state loaded and no question asked this
    /// run, the result is Ask; the same case after an earlier answer this run gives Skip.
    /// </summary>
    private (AnalysisChoice Choice, string Why) DecideAnalysis()
    {
        if (_consent == null) return (AnalysisChoice.Skip, "동의 미연결");
        if (!_consent.HasAccount) return (AnalysisChoice.Skip, "계정 모름");
        // Granted consent sends without asking.
        if (_consent.Check(ImprovementItem)) return (AnalysisChoice.Send, "보냄");
        if (!_consent.NeedsAsk(ImprovementItem)) return (AnalysisChoice.Skip, "보내지 않음");
        if (!_consent.HasServerState) return (AnalysisChoice.Skip, "서버 상태 전");
        if (_analysisAskedThisRun) return (AnalysisChoice.Skip, "이번 실행에 이미 물음");
        return (AnalysisChoice.Ask, "물음");
    }

    /// <summary>
    /// Only one card exists; a card for another message is replaced, which is logged as moved.
    /// </summary>
    private AnalysisAskState ShowAnalysisAsk(string messageId, string conversationId, AgentFeedbackContext context)
    {
        var moved = _analysisAsk is { } previous && previous.MessageId != messageId;
        _analysisAsk = new AnalysisAskState(messageId, conversationId, context);
        Serilog.Log.Information("[ChatVM] 개선 분석 동의 질문 카드 msg={Msg} 옮김={Moved}", messageId, moved);
        RaiseMessagesChanged();
        return _analysisAsk;
    }

    public Task AnswerAnalysisAskAsync(string messageId, bool send)
    {
        var ask = _analysisAsk;
        if (ask == null || ask.MessageId != messageId || ask.Answering || _consent == null)
        {
            Serilog.Log.Debug("[ChatVM] 개선 분석 동의 답 무시 — 지금 카드가 아님 msg={Msg}", messageId);
            return Task.CompletedTask;
        }
        // Set before the async save, so another tap or a dismissal is ignored.
        ask.Answering = true;
        ask.SaveFailed = false;
        RaiseMessagesChanged();
        return AnswerAnalysisAskCoreAsync(ask, send);
    }

    /// <summary>
    /// Saves the answer, then on success removes the card and, for a Send answer, attaches the
    /// context bundle after the first feedback send.
    /// </summary>
    private async Task AnswerAnalysisAskCoreAsync(AnalysisAskState ask, bool send)
    {
        var saved = false;
        try
        {
            saved = await _consent!.SetAsync(ImprovementItem, send, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning("[ChatVM] 개선 분석 동의 저장 예외 kind={Kind}", e.GetType().Name);
        }
        Serilog.Log.Information("[ChatVM] 개선 분석 동의 답 msg={Msg} send={Send} saved={Saved}", ask.MessageId, send, saved);

        // A failed or throwing save re-enables the card with the failure line and leaves the
        // question open.
        if (!saved)
        {
            DispatchAsync(() =>
            {
                ask.Answering = false;
                ask.SaveFailed = true;
                RaiseMessagesChanged();
            });
            return;
        }

        DispatchAsync(() =>
        {
            _analysisAskedThisRun = true;
            // The card may already have been replaced by another message's card; only this one is
            // removed.
            if (_analysisAsk == ask)
                _analysisAsk = null;
            RaiseMessagesChanged();
        });
        // A decline, or no client, ends here.
        if (!send || _mcpClient == null) return;

        try
        {
            // Waits for the first feedback send, so the bundle is attached after it; an error
            // there is logged and attaching goes ahead.
            await ask.Sent.ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Serilog.Log.Debug("[ChatVM] 피드백 전송 대기 예외 — 그대로 붙인다 kind={Kind}", e.GetType().Name);
        }

        var bundle = await WithContactNamesAsync(ask.Context, ask.MessageId).ConfigureAwait(false);
        bool? queued = null;
        try
        {
            // A false or missing result is only logged; the notice appears only when queued is
            // true.
            queued = await _mcpClient.SendAgentFeedbackContextAsync(ask.MessageId, ask.ConversationId, bundle, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Serilog.Log.Warning("[ChatVM] 피드백 맥락 묶음 뒤에 붙이기 실패 msg={Msg} kind={Kind}", ask.MessageId, e.GetType().Name);
        }
        Serilog.Log.Information("[ChatVM] 피드백 맥락 묶음 뒤에 붙임 msg={Msg} queued={Queued}", ask.MessageId, queued?.ToString() ?? "보내지 못함");
        if (queued == true)
        {
            DispatchAsync(() =>
            {
                if (_feedbackNoticeFor.Add(ask.MessageId))
                    RaiseMessagesChanged();
            });
        }
    }

    /// <summary>
    /// Closing without an answer saves nothing but counts as asked for this run.
    /// </summary>
    public void DismissAnalysisAsk(string messageId)
    {
        var ask = _analysisAsk;
        if (ask == null || ask.MessageId != messageId || ask.Answering) return;
        _analysisAsk = null;
        _analysisAskedThisRun = true;
        Serilog.Log.Information("[ChatVM] 개선 분석 동의 질문 닫음(답 없음 — 보내지 않음) msg={Msg}", messageId);
        RaiseMessagesChanged();
    }

    /// <summary>
    /// When consent no longer needs an answer, the open card is removed, unless an answer is being
    /// saved.
    /// </summary>
    private void OnConsentChanged()
    {
        DispatchAsync(() =>
        {
            var ask = _analysisAsk;
            if (ask == null || ask.Answering || _consent == null || _consent.NeedsAsk(ImprovementItem)) return;
            _analysisAsk = null;
            Serilog.Log.Information("[ChatVM] 개선 분석 동의가 다른 곳에서 정해져 질문 카드를 거둠 msg={Msg}", ask.MessageId);
            RaiseMessagesChanged();
        });
    }

    [RelayCommand]
    public void Clear()
    {
        Serilog.Log.Information("[ChatVM] 대화 비우기(세션 리셋) conv={Conv} 메시지 {N}건 진행중={Active}",
            CurrentConversationId ?? "-", Messages.Count, _activeRequest != null);
        if (CurrentConversationId is { } convId)
        {
            QueuedConversationIds.Remove(convId);
            PendingAskUserConversationIds.Remove(convId);
            _pendingAskUserByConversation.Remove(convId);
        }
        IsolateStreamingOnConversationSwitch();
        Messages.Clear();
        CurrentConversationId = null;
        McpPendingAskUser = null;
        McpCurrentTool = null;
        IsLoading = false;
        _mcpClient?.ResetConversation();
        SeedGreetingIfEmpty(L("wf.chat.greetingAgent"));
        RaiseMessagesChanged();
    }

    public void ClearConversation() => Clear();

    public void SubmitAgentFeedback(string messageId, MessageFeedback feedback)
        => SubmitFeedback((messageId, feedback));

    private void AppendAssistant(string content, string? convId)
    {
        var message = new WorkflowChatMessage(ChatRole.Assistant, content);
        Messages.Add(message);
        if (convId != null)
            _store.AppendMessage(convId, message);
        RaiseMessagesChanged();
    }

    /// <summary>
    /// Walks backwards, so removing an item does not skip the next one.
    /// </summary>
    private void RemoveToolProgress()
    {
        for (var i = Messages.Count - 1; i >= 0; i--)
        {
            if (Messages[i].IsToolProgress ?? false)
                Messages.RemoveAt(i);
        }
    }

    /// <summary>
    /// A success shows the tool name and summary; a failure shows the localized failure text with
    /// the error or an unknown-error text.
    /// </summary>
    private static WorkflowChatMessage ToolResultMessage(McpToolCallDisplay display)
        => new(ChatRole.ToolResult, display.Success
            ? display.DisplayName + ": " + display.Summary
            : L("wf.chat.toolFailed", display.DisplayName, display.Error ?? L("wf.chat.unknownError")))
        {
            // The display is kept as the message's only tool call, so its row gets a tool card.
            ToolCalls = new List<McpToolCallDisplay> { display },
            AskUserResult = display.AskUserInfo,
        };

    private void ParseConversationRefs(McpToolCallDisplay display)
        => _conversationRefsAccumulator.AddRange(ConversationRefParseTool.Parse(display));

    /// <summary>
    /// Titles a new conversation after its first turn: a rule title at once, then an AI title when
    /// the AI client returns a usable one.
    /// </summary>
    internal async Task AutoRenameConversationIfNeededAsync(string userText, string conversationId)
    {
        string? assistantText = null;
        Dispatch(() =>
        {
            // Titles only the shown conversation, only after an assistant reply, and only while it
            // holds at most one user message.
            if (CurrentConversationId != conversationId) return;
            var lastAssistant = Messages.LastOrDefault(m => m.Role == ChatRole.Assistant);
            if (lastAssistant == null) return;
            if (Messages.Count(m => m.Role == ChatRole.User) > 1) return;
            assistantText = lastAssistant.Content ?? string.Empty;
            // The rule title is set at once; an AI title may replace it later.
            _store.RenameConversation(conversationId, GenerateFallbackTitle(userText));
        });
        // Null means one of the checks above skipped renaming.
        if (assistantText == null) return;

        if (_ai == null)
        {
            Serilog.Log.Debug("[ChatVM] 대화 제목 — AI 클라이언트 없음, 규칙 제목만 conv={Conv}", conversationId);
            return;
        }

        string? aiTitle = null;
        try
        {
            var outcome = await _ai.SendWorkflowActionRequestOutcomeAsync(
                ConversationTitlePrompt(userText, assistantText), ConversationTitleAction, EmailEntitySnapshot.Empty, null, CancellationToken.None)
                .ConfigureAwait(false);
            // A null after sanitizing means no usable title, and the rule title stays.
            aiTitle = LLMResponseParseTool.SanitizeGeneratedTitle(outcome.TextOrEmpty);
            if (aiTitle == null)
                Serilog.Log.Debug("[ChatVM] 대화 제목 — AI 제목 없음({Reason}), 규칙 제목 유지 conv={Conv}", outcome.FailureReason ?? "empty", conversationId);
        }
        catch (Exception e)
        {
            Serilog.Log.Debug("[ChatVM] 대화 제목 — AI 요청 실패, 규칙 제목 유지 conv={Conv} code={Code}", conversationId, e.GetType().Name);
        }

        if (aiTitle != null)
            Dispatch(() => _store.RenameConversation(conversationId, aiTitle));
    }

    /// <summary>
    /// Both parts are clipped with TextClip.Prefix to 500 before being put into the prompt.
    /// </summary>
    internal static string ConversationTitlePrompt(string userMessage, string assistantMessage)
        => "Below is part of a conversation between the user and the AI agent. Write a title within\n20 characters that captures this conversation at a glance. Do not write it like an email subject; express the conversation topic concisely.\nDo not use emojis, quotes, brackets, or prefixes; output only the title as a single line.\n\n[User message]\n"
           + TextClip.Prefix(userMessage, 500)
           + "\n\n[Agent response]\n"
           + TextClip.Prefix(assistantMessage, 500);

    /// <summary>
    /// Texts of up to 20 text elements are kept whole; longer ones lose one request ending and are
    /// clipped to 20 with TextClip.Prefix. If stripping leaves nothing, the trimmed text is clipped
    /// instead.
    /// </summary>
    internal static string GenerateFallbackTitle(string? text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        // StringInfo counts text elements, so a character made of several code units counts once.
        if (new StringInfo(trimmed).LengthInTextElements <= 20) return trimmed;
        var stem = trimmed;
        foreach (var suffix in RequestSuffixes)
        {
            if (stem.EndsWith(suffix, StringComparison.Ordinal))
            {
                stem = stem.Substring(0, stem.Length - suffix.Length);
                break;
            }
        }
        stem = stem.Trim();
        if (stem.Length == 0) stem = trimmed;
        return TextClip.Prefix(stem, 20);
    }

    private static void Dispatch(Action action) => UiThread.Run(action);

    private static void DispatchAsync(Action action) => UiThread.Post(action);

    /// <summary>에이전트 도구 호출을 카드 행으로 바꾼다. 도구를 부르지 않은 말풍선은 빈 목록.</summary>
    public static IReadOnlyList<ToolCallCard> ToolCardsOf(WorkflowChatMessage message)
        => message.ToolCalls is { Count: > 0 } calls ? calls.Select(CardOf).ToList() : Array.Empty<ToolCallCard>();

    /// <summary>
    /// The error is shown apart only for a failure whose error is non-empty and differs from the
    /// summary, so the same text does not appear twice.
    /// </summary>
    internal static ToolCallCard CardOf(McpToolCallDisplay c) => new(
        c.DisplayName, c.Icon, c.Summary, c.Success, c.DurationMs,
        c.IsSelfCorrection == true,
        ReturnTextOf(c),
        !c.Success && !string.IsNullOrEmpty(c.Error) && c.Error != c.Summary ? c.Error : null);

    /// <summary>"리턴" 칸에 보일 글. JSON 리턴은 들여쓴 모양으로 보인다.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<McpToolCallDisplay, string>
        PrettyReturns = new();

    /// <summary>
    /// Pretty-printed once per display object and cached in a ConditionalWeakTable, whose entries
    /// go away when the display object is collected; an empty or null result gives null.
    /// </summary>
    internal static string? ReturnTextOf(McpToolCallDisplay c)
    {
        var raw = c.ResultJson;
        return raw is { Length: > 0 }
            ? PrettyReturns.GetValue(c, _ => PrettyJson(raw))
            : null;
    }

    private static readonly System.Text.Json.JsonSerializerOptions PrettyJsonOptions = new()
    {
        // 한글/기호가 \uXXXX로 바뀌지 않게 원문 글자를 그대로 보여준다.
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Parses and writes the JSON again with indentation; text that does not parse is returned as
    /// it came.
    /// </summary>
    internal static string PrettyJson(string raw)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            return System.Text.Json.JsonSerializer.Serialize(doc.RootElement, PrettyJsonOptions);
        }
        catch (System.Text.Json.JsonException)
        {
            // JSON이 아닌 도구 결과는 그대로 보인다.
            Serilog.Log.Information("[WorkflowChat] 리턴 원문이 JSON 이 아님 — 원문 그대로 보임 · 길이 {Length}", raw.Length);
            return raw;
        }
    }

    /// <summary>실패한 도구 호출이 있으면 그 건수 줄.</summary>
    internal static string? FailTextOf(IReadOnlyList<ToolCallCard> cards)
    {
        var failCount = cards.Count(c => c.IsFailure);
        return failCount > 0 ? L("wfc.toolCallsFailCountFormat", failCount) : null;
    }

    /// <summary>자동 보정된 도구 호출이 있으면 그 건수 줄.</summary>
    internal static string? AutoCorrectedTextOf(IReadOnlyList<ToolCallCard> cards)
    {
        var count = cards.Count(c => c.IsSelfCorrection);
        return count > 0 ? L("wfc.toolCallsAutoCorrectedCountFormat", count) : null;
    }

    /// <summary>화면에 보여줄 내용을 담은 행. 스트리밍 중 말풍선은 스트리밍 글을 함께 싣는다.</summary>
    private ChatMessageRow RowOf(WorkflowChatMessage m)
    {
        // Only the bubble named by StreamingMessageId gets the streaming text and has its feedback
        // buttons hidden.
        var isStreaming = m.Id == StreamingMessageId;
        var cards = ToolCardsOf(m);
        return new ChatMessageRow(
            Id: m.Id,
            Content: m.Content,
            StreamingDisplayText: isStreaming ? StreamingDisplayText : null,
            IsStreaming: isStreaming,
            IsUser: m.Role == ChatRole.User,
            IsAssistant: m.Role == ChatRole.Assistant,
            IsToolResult: m.Role == ChatRole.ToolResult,
            IsThinking: m.IsThinking ?? false,
            IsGreeting: m.IsGreeting ?? false,
            IsToolProgress: m.IsToolProgress ?? false,
            McpError: m.McpError,
            ToolCards: cards,
            ToolCallsFailText: FailTextOf(cards),
            ToolCallsAutoCorrectedText: AutoCorrectedTextOf(cards),
            Diagnosis: m.Diagnosis is { ShowsCard: true } d ? DiagnosisRowOf(d) : null,
            ConversationRefs: m.ConversationReferences?.Select(ConversationRefRowOf).ToList() ?? (IReadOnlyList<ChatConversationRefRow>)Array.Empty<ChatConversationRefRow>(),
            AskUserResult: m.AskUserResult is { } ar ? AskResultRowOf(ar) : null,
            ShowsFeedback: m.Role == ChatRole.Assistant && !(m.IsThinking ?? false) && !(m.IsGreeting ?? false) && !isStreaming,
            IsLiked: m.UserFeedback == MessageFeedback.Like,
            IsDisliked: m.UserFeedback == MessageFeedback.Dislike,
            FeedbackSubmitting: FeedbackInFlight.Contains(m.Id),
            ShowsTurnEnded: TurnEndedOf(m, isStreaming, cards.Count),
            FeedbackNoticeText: _feedbackNoticeFor.Contains(m.Id) ? L(FeedbackNoticeKey) : null,
            AnalysisAsk: _analysisAsk is { } ask && ask.MessageId == m.Id
                ? AnalysisAskRowOf(ask)
                : null);
    }

    /// <summary>
    /// The last value enables the buttons only while no answer is being saved.
    /// </summary>
    private static ChatAnalysisAskRow AnalysisAskRowOf(AnalysisAskState ask) => new(
        ask.MessageId,
        L("consent.improvementAnalysis.ask"),
        L("consent.improvementAnalysis.summary"),
        L("consent.improvementAnalysis.send"),
        L("consent.improvementAnalysis.dontSend"),
        L("common.close"),
        ask.SaveFailed ? L("consent.saveFailed") : null,
        !ask.Answering);

    /// <summary>도구를 거친 에이전트 답이 오류 없이 끝난 말풍선인가. 인사, 오류 말, 스트리밍 중인 말은 제외.</summary>
    internal static bool TurnEndedOf(WorkflowChatMessage m, bool isStreaming, int toolCallCount) =>
        m.Role == ChatRole.Assistant
        && !(m.IsGreeting ?? false)
        && m.McpError == null
        && toolCallCount > 0
        && !isStreaming
        && (!(m.IsThinking ?? false) || string.IsNullOrEmpty(m.Content));

    private static ChatDiagnosisRow DiagnosisRowOf(AgentRunDiagnosis d)
    {
        // 도구 실패/네트워크 = 문제, 사용자 취소 = 취소, 나머지 = 확인 필요.
        var status = d.Reason switch
        {
            AgentRunDiagnosis.StopReason.ToolFailure or AgentRunDiagnosis.StopReason.Network => "failure",
            AgentRunDiagnosis.StopReason.Cancelled => "cancelled",
            _ => "warning",
        };
        // Reason and advice keys are localized, and each step is mapped through DiagStepRowOf.
        return new ChatDiagnosisRow(
            SeverityKey: status,
            ReasonText: L(d.ReasonKey),
            AdviceText: L(d.AdviceKey),
            ProgressLine: DiagnosisProgressLine(d),
            Steps: d.Steps.Select(DiagStepRowOf).ToList());
    }

    /// <summary>
    /// For example, 12 mails scanned, 3 steps and 4 of 10 iterations give three parts joined by " ·
    /// "; without a mail count the first part is left out, and without steps the second.
    /// </summary>
    private static string DiagnosisProgressLine(AgentRunDiagnosis d)
    {
        // "메일 M건 확인" 줄은 메일을 봤을 때만 붙인다.
        var parts = new List<string>();
        if (d.MailsScanned is { } mails) parts.Add(L("wf.diag.scanned", mails));
        if (d.Steps.Count > 0) parts.Add(L("wf.diag.toolsUsed", d.Steps.Count));
        parts.Add(L("wf.diag.iter", d.IterationsUsed, d.MaxIterations));
        return string.Join(" · ", parts);
    }

    // 잡은 개수(matched)보다 돌려보낸 개수(returned)가 적으면 "n개 찾았지만 k개만 표시"로, 아니면 "n개 찾음"으로.
    internal static ChatDiagStepRow DiagStepRowOf(AgentRunDiagnosis.Step s)
    {
        // For example, 50 matched and 20 returned give the two-count text with 20 and 50; 60
        // returned, or no returned count, give the single count 50.
        string? found = null;
        if (s.Matched is { } matched)
        {
            var shown = s.Returned is { } returned && returned < matched ? returned : matched;
            found = shown < matched ? L("wf.diag.stepCounts", shown, matched) : L("wf.diag.stepMatched", matched);
        }

        // A reason key, with its arguments when there are any, wins over the raw reason text.
        var reason = s.ReasonKey is { Length: > 0 } key
            ? (s.ReasonArgs is { Count: > 0 } args ? L(key, args.Cast<object>().ToArray()) : L(key))
            : s.Reason;
        // Statuses other than failed and truncated show as ok; the fail-reason line appears only
        // for failed steps with a non-blank reason.
        return new ChatDiagStepRow(s.Tool, s.Status switch
        {
            "failed" => L("wf.diag.status.failed"),
            "truncated" => L("wf.diag.status.truncated"),
            _ => L("wf.diag.status.ok"),
        }, s.Status == "ok", found, s.Status == "failed" && !string.IsNullOrWhiteSpace(reason) ? L("wf.diag.failReason", reason) : null);
    }

    /// <summary>
    /// Dates are shown in local time, and a snippet counts as the user's only when its role is
    /// exactly "user".
    /// </summary>
    private static ChatConversationRefRow ConversationRefRowOf(ConversationReference r)
        => new(r.ConversationTitle, r.Date.ToLocalTime(),
            r.Snippets.Select(s => new ChatSnippetRow(s.Role == "user", s.Content)).ToList());

    /// <summary>질문 카드의 "직접 입력" 선택지 분류 — 질문 카드와 결과 줄이 같은 규칙을 쓴다.</summary>
    private static readonly string[] CustomInputKeywords =
        ["직접 입력", "직접입력", "기타", "other", "custom"];
    /// <summary>
    /// Substring match on the lowered label, so any label containing one keyword counts, for
    /// example "Other option".
    /// </summary>
    private static bool IsCustomInputLabel(string label)
    {
        var lower = label.ToLowerInvariant();
        return CustomInputKeywords.Any(k => lower.Contains(k));
    }

    /// <summary>지금 화면에 보이는 대화의 질문을 표시 형식으로 뽑는다.</summary>
    public ChatAskRequestRow? PendingAskUserRow => McpPendingAskUser is { } r ? AskRowOf(r) : null;

    /// <summary>
    /// Builds the card row from the request: kind, question, step, choices, placeholder and mail
    /// card lines, with approval lines placed before the mail lines.
    /// </summary>
    internal static ChatAskRequestRow AskRowOf(McpAskUserRequest r)
    {
        var mail = r.MailCard is { } card ? MailCardRow(card) : null;
        var hintLines = ApprovalHintLines(r.ApprovalHint);
        var outward = OutwardLines(r.Outward);
        // The mail card's question wins; otherwise the outward summary, when present, follows the
        // question after a blank line.
        return new ChatAskRequestRow(
            Id: r.Id,
            Kind: r.Type switch {
                McpAskUserType.Confirm => "confirm",
                McpAskUserType.TextInput => "textInput",
                McpAskUserType.MultiSelect => "multiSelect",
                _ => "singleSelect"
            },
            Question: mail?.Question ?? (outward is { Length: > 0 } ? r.Question + "\n\n" + outward : r.Question),
            StepText: r.Step is { } step ? L("wfc.stepFormat", step) : null,
            DefaultValue: r.Type == McpAskUserType.TextInput ? r.DefaultValue ?? "" : "",
            Choices: r.Choices.Select(c => new ChatAskChoiceRow(c.Id, c.Label, c.Description, c.Icon, IsCustomInputLabel(c.Label))).ToList(),
            Placeholder: AskPlaceholderOf(r.Type, r.Placeholder),
            // 승인 보정 줄 먼저, 그다음이 메일 카드 줄.
            CardLines: hintLines.Count != 0
                ? hintLines.Concat(mail?.Lines ?? Array.Empty<ChatCardLineRow>()).ToList()
                : mail?.Lines,
            CardFullText: mail?.FullText,
            CardFullLabel: mail?.FullText == null ? "" : L(""));
    }

    /// <summary>
    /// The already-done line comes before the changed-fields line; no hint gives no lines.
    /// </summary>
    internal static IReadOnlyList<ChatCardLineRow> ApprovalHintLines(ApprovalCardHint? hint)
    {
        if (hint is null) return Array.Empty<ChatCardLineRow>();
        var lines = new List<ChatCardLineRow>();
        if (hint.AlreadyDone) lines.Add(new(string.Empty, L("wf.mcp.card.alreadySent"), true));
        if (hint.Changed.Count > 0)
            lines.Add(new(string.Empty, L("wf.mcp.card.approvalChanged", string.Join(" · ", hint.Changed.Select(ApprovalFieldLabel))), true));
        return lines;
    }

    /// <summary>
    /// Fields not listed fall back to the generic arguments label.
    /// </summary>
    private static string ApprovalFieldLabel(ApprovalField field) => field switch
    {
        ApprovalField.Account => L("wf.mcp.card.field.account"),
        ApprovalField.To => L("header.to"),
        ApprovalField.Cc => L("header.cc"),
        ApprovalField.Bcc => L("header.bcc"),
        ApprovalField.Subject => L("wf.subject"),
        ApprovalField.Body => L("wf.actionOutputField.content"),
        ApprovalField.Attachments => L("wf.module.action.signal.attachments.name"),
        ApprovalField.Target => L("wf.mcp.card.field.target"),
        ApprovalField.Action => L("wf.mcp.card.field.action"),
        ApprovalField.Definition => L("wf.mcp.card.field.definition"),
        _ => L("wf.mcp.card.field.arguments"),
    };

    internal sealed record MailCardProjection(string Question, IReadOnlyList<ChatCardLineRow> Lines, string? FullText);

    /// <summary>메일 전송/관리 확인 카드를 질문, 표시 줄, 펼침 글로 바꾼다.</summary>
    internal static MailCardProjection MailCardRow(MailConfirmCard c)
    {
        // Warning lines for changes, outside content and unavailability come first, then the
        // manage or send details.
        var lines = new List<ChatCardLineRow>();
        if (c.ChangedSinceShown) lines.Add(new(string.Empty, L("wf.mcp.card.changed"), true));
        if (c.AfterOutsideContent) lines.Add(new(string.Empty,
            c.Kind == MailCardKind.Manage ? L("wf.mcp.card.afterOutsideManage") : L("wf.mcp.card.afterOutside"), true));
        if (c.Unavailable) lines.Add(new(string.Empty, L("wf.mcp.card.unavailable"), true));

        if (c.Kind == MailCardKind.Manage)
        {
            var one = c.Count == 1;
            var intro = c.Action switch
            {
                MailManageAction.Delete => one ? L("wf.mcp.card.manage.deleteOne") : L("wf.mcp.card.manage.delete", c.Count),
                MailManageAction.Archive => one ? L("wf.mcp.card.manage.archiveOne") : L("wf.mcp.card.manage.archive", c.Count),
                MailManageAction.MarkRead => one ? L("wf.mcp.card.manage.markReadOne") : L("wf.mcp.card.manage.markRead", c.Count),
                MailManageAction.MarkUnread => one ? L("wf.mcp.card.manage.markUnreadOne") : L("wf.mcp.card.manage.markUnread", c.Count),
                MailManageAction.Flag => one ? L("wf.mcp.card.manage.flagOne") : L("wf.mcp.card.manage.flag", c.Count),
                _ => one ? L("wf.mcp.card.manage.unflagOne") : L("wf.mcp.card.manage.unflag", c.Count),
            };
            foreach (var s in c.Samples)
                lines.Add(new(string.Empty, L("wf.mcp.card.sample", s.Subject.Length > 0 ? s.Subject : L("wf.mcp.noSubject"), s.Sender.Length > 0 ? s.Sender : "-"), false));
            // For example, 10 mails with 2 not found and 3 samples leave 5 for the more line; with
            // no samples the more line is not added.
            var shown = c.Count - c.NotFound - c.Samples.Count;
            if (shown > 0 && c.Samples.Count > 0) lines.Add(new(string.Empty, shown == 1 ? L("wf.mcp.card.moreMailsOne") : L("wf.mcp.card.moreMails", shown), false));
            if (c.NotFound > 0) lines.Add(new(string.Empty, c.NotFound == 1 ? L("wf.mcp.card.notFoundOne") : L("wf.mcp.card.notFound", c.NotFound), true));
            return new(intro, lines, null);
        }

        var question = c.Via switch
        {
            MailSendVia.Reply => L("wf.mcp.card.question.reply"),
            MailSendVia.Forward => L("wf.mcp.card.question.forward"),
            _ => L("wf.mcp.card.question.send"),
        };
        var toLabel = L("header.to");
        var ccLabel = L("header.cc");
        var bccLabel = L("header.bcc");
        // The To line is written even when empty; Cc and Bcc only when they have addresses.
        AddRecipients(lines, toLabel, c.To, always: true);
        AddRecipients(lines, ccLabel, c.Cc, always: false);
        AddRecipients(lines, bccLabel, c.Bcc, always: false);
        if (!c.Unavailable) // 확인할 수 없는 카드는 제목/본문/첨부 줄을 숨긴다
        {
            lines.Add(new(L("wf.subject"), c.Subject.Length > 0 ? c.Subject : L("wf.mcp.noSubject"), false));
            // 전달 카드는 본문 대신 내가 더하는 메모로 보여준다.
            var bodyLabel = c.Via == MailSendVia.Forward ? L("wf.mcp.card.note") : L("wf.actionOutputField.content");
            lines.Add(new(bodyLabel, c.Body.Length == 0 ? L("common.none") : c.BodyHead + (c.BodyClipped ? "…" : ""), false));
            lines.Add(new(L("wf.module.action.signal.attachments.name"), L("wf.module.action.countSuffix", c.AttachmentCount), false));
        }
        if (c.FirstTimeCount > 0) lines.Add(new(string.Empty, L("wf.mcp.card.firstTimeNote"), true));

        // 펼침 글: 줄로 다 보이지 않는 대상 목록이나 잘린 본문이 있을 때 전체 대상과 본문 전체.
        string? full = null;
        // For example, 5 To addresses exceed the limit of 4 and make the full text, which lists
        // every recipient and the whole body.
        if (c.To.Count > MaxShownRecipients || c.Cc.Count > MaxShownRecipients || c.Bcc.Count > MaxShownRecipients || c.BodyClipped)
        {
            var parts = new List<string>();
            if (c.To.Count > 0) parts.Add(toLabel + ": " + string.Join(", ", c.To.Select(AddressText)));
            if (c.Cc.Count > 0) parts.Add(ccLabel + ": " + string.Join(", ", c.Cc.Select(AddressText)));
            if (c.Bcc.Count > 0) parts.Add(bccLabel + ": " + string.Join(", ", c.Bcc.Select(AddressText)));
            if (c.Body.Length > 0) parts.Add(c.Body);
            full = string.Join("\n\n", parts);
        }
        return new(question, lines, full);
    }

    /// <summary>줄 하나에 대상을 나열한다. 처음 보내는 대상·화면에 없던 대상은 모두 싣고, 나머지는 넷까지 채운 뒤
    /// 남은 수를 끝에 붙인다. 받는 사람 줄은 대상이 없어도 쓴다.</summary>
    private static void AddRecipients(List<ChatCardLineRow> lines, string label, IReadOnlyList<MailCardAddress> list, bool always)
    {
        // For example, 5 plain addresses and 1 first-time address give priority 1 and room 3, so 4
        // are shown and 2 more are counted; with 5 priority addresses all 5 are shown and no plain
        // one fits. The line is highlighted when any priority address exists.
        if (list.Count == 0) { if (always) lines.Add(new(label, L("common.none"), false)); return; }
        var priority = list.Count(a => a.IsFirstTime || a.NotOnScreen);
        var plainRoom = Math.Max(0, 4 - priority);
        var shown = new List<MailCardAddress>();
        foreach (var a in list)
        {
            if (a.IsFirstTime || a.NotOnScreen) shown.Add(a);
            else if (plainRoom > 0) { shown.Add(a); plainRoom--; }
        }
        var text = string.Join(", ", shown.Select(AddressText));
        var more = list.Count - shown.Count;
        if (more > 0) text += " " + (more == 1 ? L("wf.mcp.card.moreRecipientsOne") : L("ec.recipient.andMore", more));
        lines.Add(new(label, text, priority > 0));
    }

    private static string AddressText(MailCardAddress a) => (a.IsFirstTime, a.NotOnScreen) switch
    {
        (true, true) => L("wf.mcp.card.addr.firstTimeNotOnScreen", a.Address),
        (true, false) => L("wf.mcp.card.addr.firstTime", a.Address),
        (false, true) => L("wf.mcp.card.addr.notOnScreen", a.Address),
        _ => a.Address,
    };

    /// <summary>워크플로가 바깥 세계에 닿는 일을 사람말로 쓴 본문. 요약이 없으면 빈 글.</summary>
    internal static string OutwardLines(WorkflowOutwardSummary? s)
    {
        // Unavailable summaries give one line; otherwise lines for the title, trigger, mail, files
        // and flags are joined with line breaks.
        if (s is null) return string.Empty;
        if (s.Unavailable) return L("wf.mcp.outward.unavailable");

        // The first line names the workflow, or "-" when the name is blank, clipped to 60.
        var lines = new List<string> { L("wf.mcp.outward.title", string.IsNullOrWhiteSpace(s.WorkflowName) ? "-" : ClipName(s.WorkflowName)) };
        if (s.Trigger is { } trigger)
            lines.Add(s.TriggerTargets.Count > 0
                ? L("wf.mcp.outward.triggerTargets", Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.DisplayName(trigger), JoinClipped(s.TriggerTargets, 5))
                : L("wf.mcp.outward.trigger", Lanrera.Windows.Views.Workflow.Model.WorkflowNodeTypeUI.DisplayName(trigger)));

        // Composing mail lists up to 6 recipients, plus a marker when recipients come from mail;
        // the line says draft only, forward or send, and the approval line is added only when the
        // mail is sent.
        if (s.ComposesMail)
        {
            var list = new List<string>(s.Recipients);
            if (s.RecipientsFromMail) list.Add(L("wf.mcp.outward.recipientsFromMail"));
            var to = list.Count > 0 ? JoinClipped(list, 6) : "-";
            lines.Add(!s.SendsMail ? L("wf.mcp.outward.draftOnly", to)
                : s.Forwards ? L("wf.mcp.outward.forward", to) : L("wf.mcp.outward.send", to));
            if (s.SendsMail && s.HasApproval) lines.Add(L("wf.mcp.outward.approval"));
        }
        else if (s.SendsMail)
            lines.Add(L("wf.mcp.outward.send", "-"));

        if (s.FileTargets.Count > 0) lines.Add(L("wf.mcp.outward.files", JoinClipped(s.FileTargets, 4)));

        if (!s.HasOutwardAction) lines.Add(L("wf.mcp.outward.none"));
        if (s.SavedDisabled) lines.Add(L("wf.mcp.outward.savedDisabled"));

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Names over 60 characters are clipped and get an ellipsis.
    /// </summary>
    internal static string ClipName(string v) => v.Length <= 60 ? v : TextClip.Prefix(v, 60) + "…";
    /// <summary>
    /// For example, 7 values with max 5 give the first five, clipped and comma-joined, followed by
    /// " +2".
    /// </summary>
    internal static string JoinClipped(IEnumerable<string> vs, int max = 5)
    {
        var list = vs.ToList();
        var head = string.Join(", ", list.Take(max).Select(ClipName));
        return list.Count > max ? head + $" +{list.Count - max}" : head;
    }

    /// <summary>
    /// A placeholder from the request is used only for text input; every other case uses the
    /// default.
    /// </summary>
    internal static string AskPlaceholderOf(McpAskUserType type, string? requested)
        => type == McpAskUserType.TextInput && !string.IsNullOrEmpty(requested)
            ? requested
            : L("wfc.askPlaceholder");

    /// <summary>
    /// The shown answer prefers typed custom text, then the selected choice's label, then the raw
    /// selected id.
    /// </summary>
    private static ChatAskResultRow AskResultRowOf(AskUserCompletedInfo info)
    {
        var choices = info.Choices.Select(c => new ChatAskChoiceRow(c.Id, c.Label, c.Description, c.Icon, IsCustomInputLabel(c.Label))).ToList();
        var selected = choices.FirstOrDefault(c => c.Id == info.SelectedId);
        return new ChatAskResultRow(
            info.Question,
            info.SelectedId,
            info.CustomText ?? selected?.Label ?? info.SelectedId,
            choices,
            info.Step is { } step ? L("wfc.stepFormat", step) : null);
    }

    // BottomBar 모드/상태 표시용 편의 프로퍼티
    public bool IsAskMode => ChatMode == WorkflowChatMode.Ask;
    public string ModeGlyph => IsAskMode ? "questionmark.bubble" : "sparkles";
    public string ModeLabelText => IsAskMode ? L("wfc.chatMode.ask") : L("wfc.chatMode.agent");
    public string ModeHelpText => IsAskMode ? L("wfc.chatMode.ask.help") : L("wfc.chatMode.agent.help");
    public string ModeColorKey => ModeColorKeyOf(ChatMode);
    /// <summary>
    /// Ask mode has its own brush key; every other mode uses the orange one.
    /// </summary>
    internal static string ModeColorKeyOf(WorkflowChatMode mode) => mode switch
    {
        WorkflowChatMode.Ask => "LanreraAskYellowBrush",
        _ => "LanreraSystemOrangeBrush"
    };
    /// <summary>
    /// A new list on every read; each choice carries whether it is the current mode and an action
    /// that sets ChatMode.
    /// </summary>
    public IReadOnlyList<ChatModeChoice> ChatModeChoices => new[] { WorkflowChatMode.Agent, WorkflowChatMode.Ask }
        .Select(m => new ChatModeChoice(
            m == WorkflowChatMode.Ask ? L("wfc.chatMode.ask") : L("wfc.chatMode.agent"),
            m == WorkflowChatMode.Ask ? L("wfc.chatMode.ask.description") : L("wfc.chatMode.agent.description"),
            m == WorkflowChatMode.Ask ? "questionmark.bubble" : "sparkles",
            ModeColorKeyOf(m), ChatMode == m, () => ChatMode = m)).ToList();
}

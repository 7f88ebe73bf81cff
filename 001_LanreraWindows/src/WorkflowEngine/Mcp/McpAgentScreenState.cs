using System.Runtime.CompilerServices;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Mcp
{
    /// <summary>
    /// One place the agent reads the screen and one place it changes the screen. <see cref="Screen"/> being
    /// <c>null</c> means the usual pane is showing.
    /// </summary>
    public sealed class McpAgentScreenState : IMcpAgentScreenState, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>The compose draft under review — present only while it is showing.</summary>
        public McpAgentComposeDraft? PendingComposeDraft
        {
            get => _pendingComposeDraft;
            private set => Set(ref _pendingComposeDraft, value);
        }
        private McpAgentComposeDraft? _pendingComposeDraft;

        /// <summary>The find request of the mail finder — present only while it is showing.</summary>
        public McpAgentFinderRequest? FinderRequest
        {
            get => _finderRequest;
            private set => Set(ref _finderRequest, value);
        }
        private McpAgentFinderRequest? _finderRequest;

        /// <summary>The candidates the finder lists. Read-only projection.</summary>
        public IReadOnlyList<EmailEntity> FinderEmails
        {
            get => _finderEmails;
            private set => Set(ref _finderEmails, value);
        }
        private IReadOnlyList<EmailEntity> _finderEmails = Array.Empty<EmailEntity>();

        /// <summary>Heading text the finder binds — the request title, or the localized default when it is empty.</summary>
        public string FinderTitleText
        {
            get
            {
                var title = FinderRequest?.Title;
                // A null or empty request title falls back to the localized default heading.
                return string.IsNullOrEmpty(title)
                    ? WorkflowLocalizer.L("wf.agentScreen.finder.title")
                    : title;
            }
        }

        /// <summary>Count caption — shown only once candidates exist.</summary>
        public string? FinderCountText => FinderEmails.Count > 0
            ? WorkflowLocalizer.L("wf.agentScreen.finder.count", FinderEmails.Count)
            : null;

        /// <summary>Translated empty-state text.</summary>
        public string FinderEmptyText => WorkflowLocalizer.L("wf.agentScreen.finder.empty");

        /// <summary>Tooltip of the close buttons, keyed through WorkflowLocalizer.L.</summary>
        public string CloseHelpText => WorkflowLocalizer.L("wf.agentScreen.close");

        /// <summary>
        /// Which surface the agent screen is showing — <c>null</c> is the ordinary idle screen.
        /// </summary>
        public McpAgentScreen? Screen
        {
            get => _screen;
            private set
            {
                // Maintain the live mirror first, then publish the change.
                _composeReviewLive = value == McpAgentScreen.ComposeReview;
                Set(ref _screen, value);
            }
        }
        private McpAgentScreen? _screen;

        /// <summary>
        /// Non-blocking snapshot of "am I in compose review now?", readable off the UI thread.
        /// </summary>
        public bool IsComposeReviewLive => _composeReviewLive;
        private volatile bool _composeReviewLive;

        // --- Compose send request/ack ---

        /// <summary>
        /// Incremented when a send is requested – the screen compares it
        /// against the last token it handled to detect a fresh, not-yet-delivered request.
        /// </summary>
        public int ComposeSendRequestToken
        {
            get => _composeSendRequestToken;
            private set => Set(ref _composeSendRequestToken, value);
        }
        private int _composeSendRequestToken;

        /// <summary>
        /// The recipients a send request asked for, captured by <see cref="RequestComposeSend"/> so the screen
        /// can read them straight from state.
        /// </summary>
        public IReadOnlyList<string>? ComposeSendTo { get; set; }
        public IReadOnlyList<string>? ComposeSendCc { get; set; }
        public IReadOnlyList<string>? ComposeSendBcc { get; set; }

        /// <summary>
        /// The recipient count of the last screen snapshot — used by the recipient guard of
        /// <see cref="RequestComposeSend"/>.
        /// </summary>
        public int ComposeRecipientCount
        {
            get => _composeRecipientCount;
            set => _composeRecipientCount = value;
        }
        private volatile int _composeRecipientCount;

        /// <summary>
        /// Compose-review screen acknowledgement of the last send token it handled – the polling helper
        /// reads this to learn whether the open screen accepted the request.
        /// </summary>
        public int ComposeSendAckToken
        {
            get => _composeSendAckToken;
        }
        private volatile int _composeSendAckToken;
        /// <summary>
        /// The timeout is a multiple of the poll interval, so the waited counter reaches it
        /// exactly.
        /// </summary>
        private const int ComposeSendAckTimeoutMs = 3000;
        private const int ComposeSendAckPollMs = 50;

        /// <summary>
        /// Compose-review screen’s last send rejection – the polling helper’s reason when the screen
        /// answered but declined.
        /// </summary>
        public string? ComposeSendFailure => _composeSendFailure;
        private volatile string? _composeSendFailure;

        /// <summary>
        /// The UI composer’s most recent screen snapshot, fed in by the composer itself.
        /// Null until the composer has reported once.
        /// </summary>
        public McpComposeScreenSnapshot? ComposeScreen => _composeScreen;

        /// <summary>Entry point for the UI composer's screen to report its current snapshot.</summary>
        public void ReportComposeScreen(McpComposeScreenSnapshot snapshot)
        {
            _composeScreen = snapshot;
        }
        private volatile McpComposeScreenSnapshot? _composeScreen;

        // --- The screen-state app view (focused email card / current workflow) ---

        /// <summary>The email id the focus card is showing, or <c>null</c> when none.</summary>
        public string? CurrentSelectedEmailId => _currentSelectedEmailId;
        private volatile string? _currentSelectedEmailId;

        /// <summary>The account of the focused email card, or <c>null</c> if none.</summary>
        public string? CurrentSelectedEmailAccount => _currentSelectedEmailAccount;
        private volatile string? _currentSelectedEmailAccount;

        /// <summary>The id of the opened workflow, or <c>null</c> when none.</summary>
        public string? CurrentWorkflowId => _currentWorkflowId;
        private volatile string? _currentWorkflowId;

        /// <summary>The name of the opened workflow, or <c>null</c> when none.</summary>
        public string? CurrentWorkflowName => _currentWorkflowName;
        private volatile string? _currentWorkflowName;

        /// <summary>The tab the screen-state view currently shows (<c>"canvas"/"history"/"schedule"/
        /// "settings"</c>); starts as <c>"canvas"</c>.</summary>
        public string? CurrentActiveTab => _currentActiveTab;
        private volatile string? _currentActiveTab = "canvas";

        /// <summary>
        /// Publishes the currently open workflow (id + name), or both cleared to <c>null</c> when nothing is opened.
        /// </summary>
        public void SetCurrentWorkflow(string? id, string? name)
        {
            // The name is written before the id, so a reader that sees the new id also sees its
            // name.
            _currentWorkflowName = name;
            _currentWorkflowId = id;
        }

        /// <summary>
        /// Publishes the screen-state view’s active tab key (<c>"canvas"/"history"/"schedule"/"settings"</c>).
        /// </summary>
        public void SetActiveTab(string? tab)
        {
            _currentActiveTab = tab;
        }

        public void OpenCompose(McpAgentComposeDraft draft)
        {
            // The draft is set before the screen flips, so anything reacting to ComposeReview
            // finds the draft present.
            PendingComposeDraft = draft;
            Screen = McpAgentScreen.ComposeReview;
        }

        public void OpenMailFinder(McpAgentFinderRequest request, IReadOnlyList<EmailEntity> emails)
        {
            // Assign the candidates BEFORE the screen flips to MailFinder so the control
            // binds with a populated list.
            FinderEmails = emails ?? Array.Empty<EmailEntity>();
            // The request is set before Screen as well, so the finder heading binds to the request
            // title.
            FinderRequest = request;
            Screen = McpAgentScreen.MailFinder;
        }

        /// <summary>
        /// Publishes the id of the focus card (or <c>null</c> if none) and the account of that card.
        /// </summary>
        public void SetFocusedEmail(string? id, string? account)
        {
            // A blank or whitespace id is treated as null, so it is stored and logged as "no
            // focused email".
            var screenEmailId = string.IsNullOrWhiteSpace(id) ? null : id;
            // The log entry is written only when a non-null id differs from the current one.
            // Repeated reports of the same card are not logged.
            if (screenEmailId is not null && !string.Equals(screenEmailId, _currentSelectedEmailId, StringComparison.Ordinal))
            {
                Log.Information("[에이전트 화면] 찾기 카드 선택 mail={Mail} account={Account}", ActionLog.Mail(screenEmailId), ActionLog.Account(account));
            }

            // The account is written before the id, so a reader that sees the new id also sees its
            // account.
            _currentSelectedEmailAccount = string.IsNullOrWhiteSpace(account) ? null : account;
            _currentSelectedEmailId = screenEmailId;
            // This is raised on every call, even when the id is unchanged.
            Raise(nameof(CurrentSelectedEmailId));
        }

        /// <summary>
        /// Requests a send, then waits up to 3 s for the screen’s ack or rejection.
        /// </summary>
        public async Task<McpComposeSendOutcome> RequestComposeSendAsync(
            IReadOnlyList<string>? to,
            IReadOnlyList<string>? cc,
            IReadOnlyList<string>? bcc,
            CancellationToken ct = default)
        {
            var outcome = RequestComposeSend(to, cc, bcc);
            if (outcome != McpComposeSendOutcome.Requested)
            {
                // NotOpen/NoRecipient are returned as they are, without waiting.
                return outcome;
            }

            // Read the token after the request is made, so the wait targets this request's token
            // and not an earlier one.
            var expected = ComposeSendRequestToken;
            var waited = 0;
            // The loop makes at most 3000 / 50 = 60 polls, about 3 s, before the final check.
            while (waited < ComposeSendAckTimeoutMs)
            {
                var decided =Decide(expected);
                if (decided is not null)
                {
                    return decided.Value;
                }

                try
                {
                    // Cancellation ends the wait with NoResponse and does not throw, so callers
                    // get an outcome either way.
                    await Task.Delay(ComposeSendAckPollMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    Log.Information("[에이전트 화면] 발송 응답 대기 취소 token={Token} {Ms}ms → no_response", expected, waited);
                    return McpComposeSendOutcome.NoResponse;
                }

                waited += ComposeSendAckPollMs;
            }

            // One more check after the loop catches an answer that arrived during the last delay.
            var decidedFinal = Decide(expected);
            if (decidedFinal is null)
            {
                Log.Warning("[에이전트 화면] 발송 응답 없음 token={Token} {Ms}ms → no_response", expected, ComposeSendAckTimeoutMs);
            }

            return decidedFinal ?? McpComposeSendOutcome.NoResponse;
        }

        /// <summary>Validates a send request and bumps the token.</summary>
        public McpComposeSendOutcome RequestComposeSend(
            IReadOnlyList<string>? to,
            IReadOnlyList<string>? cc,
            IReadOnlyList<string>? bcc)
        {
            // Reads the volatile mirror and not Screen, so this check works off the UI thread.
            // Both the mirror and a draft are needed; a draft alone is not enough.
            if (!_composeReviewLive || _pendingComposeDraft is null)
            {
                Log.Information("[에이전트 화면] 발송 요청 거절 reason=not_open live={Live} draft={Draft}", _composeReviewLive, _pendingComposeDraft is not null);
                return McpComposeSendOutcome.NotOpen;
            }

            // With no recipients passed in, the request still goes through when the last screen
            // snapshot already had recipients, so a send can rely on what the screen holds.
            if ((to?.Count ?? 0) == 0 && (cc?.Count ?? 0) == 0 && (bcc?.Count ?? 0) == 0
                && ComposeRecipientCount <= 0)
            {
                Log.Information("[에이전트 화면] 발송 요청 거절 reason=no_recipient screenRecipients={Screen}", ComposeRecipientCount);
                return McpComposeSendOutcome.NoRecipient;
            }

            // A list is stored only when it is non-empty. A null or empty argument leaves the
            // value null, so the screen uses its own recipients.
            ComposeSendTo = null;
            ComposeSendCc = null;
            ComposeSendBcc = null;
            if (to is { Count: > 0 })
            {
                ComposeSendTo = to.ToList(); // copies into a new list
            }

            if (cc is { Count: > 0 })
            {
                ComposeSendCc = cc.ToList();
            }

            if (bcc is { Count: > 0 })
            {
                ComposeSendBcc = bcc.ToList();
            }

            // Clearing the failure before the token bump keeps Decide from returning
            // ScreenRejected for this new request.
            _composeSendFailure = null; // fresh request clears any stale rejection
            Raise(nameof(ComposeSendFailure));
            // The token only grows and Close never resets it, so each request's token is higher
            // than any earlier ack.
            ComposeSendRequestToken++;
            Log.Information("[에이전트 화면] 발송 요청 → requested token={Token} to={To} cc={Cc} bcc={Bcc} screenRecipients={Screen}", ComposeSendRequestToken, to?.Count ?? 0, cc?.Count ?? 0, bcc?.Count ?? 0, ComposeRecipientCount);
            return McpComposeSendOutcome.Requested;
        }

        /// <summary>Screen-side ack/reject for the current request token.</summary>
        public void ReportComposeSendResult(bool accepted, string? failureReason)
        {
            // An acceptance acks whatever request token is current when it arrives, not a token
            // the screen passes in.
            if (accepted)
            {
                _composeSendFailure = null;
                _composeSendAckToken = ComposeSendRequestToken;
                Log.Information("[에이전트 화면] 발송 결과 → accepted token={Token}", _composeSendAckToken);
                Raise(nameof(ComposeSendFailure));
                Raise(nameof(ComposeSendAckToken));
                return;
            }

            // A missing or blank reason is replaced with a default, so a rejection always leaves a
            // non-null failure for Decide to see.
            _composeSendFailure = string.IsNullOrWhiteSpace(failureReason)
                ? "The compose review screen could not send the draft."
                : failureReason;
            // The log keeps the first 80 characters and adds an ellipsis only when text was cut
            // off.
            var clipped = TextClip.Prefix(_composeSendFailure, 80);
            Log.Warning("[에이전트 화면] 발송 결과 → rejected token={Token} reason={Reason}", ComposeSendRequestToken, clipped.Length < _composeSendFailure.Length ? clipped + "…" : _composeSendFailure);
            // A rejection leaves the ack token unchanged, so Decide reports ScreenRejected rather
            // than Requested.
            Raise(nameof(ComposeSendFailure));
        }

        /// <summary>Leaves any agent screen and resets its state.</summary>
        public void Close()
        {
            // Every piece of screen state is cleared before Screen goes null, so listeners to the
            // Screen change see an empty state.
            PendingComposeDraft = null;
            FinderRequest = null;
            FinderEmails = Array.Empty<EmailEntity>();
            ComposeSendTo = null;
            ComposeSendCc = null;
            ComposeSendBcc = null;
            // Resetting to 0 means a later send with no explicit recipients is refused until a new
            // snapshot sets the count.
            ComposeRecipientCount = 0;
            _composeScreen = null;
            _composeSendFailure = null;
            Raise(nameof(ComposeSendFailure));
            // This also raises CurrentSelectedEmailId, so the focus card clears.
            SetFocusedEmail(null, null);
            // Setting Screen to null also drops the live mirror, so send requests return NotOpen
            // from here on.
            Screen = null;
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            // Assigning an equal value raises no PropertyChanged, which keeps bindings from
            // refreshing for nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            Raise(name);
        }

        private void Raise(string? name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// An ack token at or above the expected token means the screen accepted this request or a
        /// later one. The ack is checked before the failure, so an acceptance wins if both are set.
        /// </summary>
        private McpComposeSendOutcome? Decide(int token)
        {
            if (_composeSendAckToken >= token)
            {
                return McpComposeSendOutcome.Requested;
            }

            // Any failure that is still set counts as a rejection. RequestComposeSend clears it
            // before bumping the token, so a rejection left over from an earlier request cannot be
            // mistaken for this one.
            if (_composeSendFailure is not null)
            {
                return McpComposeSendOutcome.ScreenRejected;
            }

            return null;
        }
    }
}

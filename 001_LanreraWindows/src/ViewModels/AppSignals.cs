using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Lanrera.Windows.Models;
using Lanrera.Windows.Core;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// UI subscriptions for backend <see cref="AppEvent"/>s on the shared <see cref="EventBus"/>.
/// Each call site replaces one WeakReferenceMessenger.Default.Register with a disposable
/// that UI owns — so the view model stays free of UI framework references. On an unresolvable
/// provider (contract 17-c) every subscription no-ops instead of throwing.
/// </summary>
public static class AppSignals
{
    /// <summary>
    /// Resolved on every access, so a provider set after startup is picked up by later
    /// subscriptions.
    /// </summary>
    private static EventBus? Bus => Resolve<EventBus>();

    /// <summary>Handlers run on the UI thread — the contract the previous Messenger provided and
    /// that existing call sites rely on (they marshal with Dispatcher themselves). Events arrive
    /// on the Rx scheduler thread, so each is re-posted before the handler runs.</summary>
    private static IDisposable Listen<T>(Action<T> handler) where T : AppEvent
    {
        var bus = Bus;
        if (bus is null)
        {
            // 17-c 가드(Fix 4): 버스가 없으면 이 구독은 영원히 발화하지 않는다 — 조용히 빈 껍데기로 두지 않고 남긴다.
            Serilog.Log.Warning("[AppSignals] 버스를 못 찾아 구독이 무효다 — {T} 는 영원히 안 온다", typeof(T).Name);
            // The shared empty disposable, so callers can dispose it without a null check.
            return Never;
        }
        // Each event is handed to UiThread.RunOrPost, so handlers run on the UI thread and may
        // touch view state directly.
        return bus.On<T>().Subscribe(e => UiThread.RunOrPost(() => handler(e)));
    }

    private static IDisposable Never => Disposable.Empty;

    public static IDisposable OnLoginCompleted(Action<string> onEmail)
        => Listen<LoginCompleted>(e => onEmail(e.AccountEmail ?? string.Empty));

    public static IDisposable OnWorkflowNodeExecutionChanged(Action<string, string> onChange)
        => Listen<Lanrera.Windows.WorkflowEngine.Core.WorkflowNodeExecutionChanged>(e => onChange(e.NodeId ?? string.Empty, e.Status ?? string.Empty));

    public static IDisposable OnLoginFailed(Action<string> onReason)
        => Listen<LoginFailed>(e => onReason(e.Reason ?? string.Empty));

    public static IDisposable OnAccountDeletionPending(Action handler)
        => Listen<AccountDeletionPending>(_ => handler());

    public static IDisposable OnAccountDeletionPendingEnded(Action handler)
        => Listen<AccountDeletionPendingEnded>(_ => handler());

    /// Fires (coalesced on the UI thread) when an account is added or removed — on link or login on
    /// any account window. The account window re-renders its row list from the shared store, since
    /// it may be open while ANOTHER window links (it is then the sender and shows no modal).
    public static IDisposable OnAccountsChanged(Action handler)
    {
        var bus = Bus;
        if (bus is null) return Never;
        // Casting both streams to AppEvent lets them merge into one sequence. ObserveOn moves the
        // handler onto the UI scheduler instead of RunOrPost.
        return bus.On<EmailLinkCompleted>()
            .Select(e => (AppEvent?)e)
            .Merge(bus.On<LoginCompleted>().Select(e => (AppEvent?)e))
            .ObserveOn(UiThread.Scheduler)
            .Subscribe(_ => handler());
    }

    /// Fires when the FIRST full initial sync of an account finishes (newest PAGE_SIZE headers
    /// in), carrying that account's email — syncCutoff is now per-account, so a listener filters
    /// by sender's SmtpHost (TempBox on one window must not trigger another window's fetch).
    public static IDisposable OnInitialSyncCompleted(Action<string> onEmail)
        => Listen<InitialImapSyncCompleted>(e => onEmail(e.AccountEmail ?? string.Empty));

    public static IDisposable OnInitialSyncAllFailed(Action<int> onFailed)
        => Listen<InitialSyncAllAccountsFailed>(e => onFailed(e.FailedCount));

    /// Fires once when an expired access token could not be resolved — every window subscribes, so
    /// whichever is on screen opens the re-login dialog (17-c-7 Phase C).
    public static IDisposable OnSessionExpired(Action handler)
        => Listen<SessionExpired>(_ => handler());

    /// Fires when the AI proposal layer shows a reminder — carries the same Korean text the
    /// in-chat system bubble uses, so the banner and the bubble never disagree on wording.
    public static IDisposable OnRemindFired(Action<string, string> onBanner)
        => Listen<Lanrera.Windows.AiProposal.Services.RemindFiredEvent>(
            e => onBanner(Lanrera.Windows.Insights.InsightLocalizer.L(e.Overdue ? "remind.overdueTitle" : "remind.title"), e.Title ?? string.Empty));

    /// A workflow node reached its alarm node — raised on every live UI, regardless of which
    /// editor launched the run. The banner is the only visible signal, because the alarm node
    /// always ends its branch with `next_node_id: null` and the editor's empty-edge handling
    /// tears the whole persistent subscription down.
    public static IDisposable OnWorkflowAlarm(Action<string, string> onBanner)
        => Listen<Lanrera.Windows.WorkflowEngine.Core.WorkflowAlarmRaised>(e => onBanner(e.Title ?? string.Empty, e.Body ?? string.Empty));

    /// An in-app alarm — a queued email that came due, a reminder firing, a workflow alarm. An
    /// alarm ALWAYS shows on every sender window, whatever the notification setting (2026-07-15):
    /// the OS delivery is independent, so a setting that failed would mute the meeting reminder
    /// too. The setting governs the OS delivery alone — see
    /// <see cref="Lanrera.Windows.Utilities.AlarmDelivery"/>.
    public static IDisposable OnScheduledMessageDue(Action<string, string> onBanner)
    {
        var mgr = Resolve<Lanrera.Windows.EmailLogic.ScheduledMessageManager>();
        if (mgr is null) return Never;
        // A named local function, so the same delegate instance can be removed on dispose.
        void forward(Lanrera.Windows.EmailLogic.ScheduledMessage m)
            => onBanner(Lanrera.Windows.EmailLogic.ScheduledMessageManager.NotificationTitle, m.Content);
        mgr.MessageDue += forward;
        return new Unsubscriber(() => mgr.MessageDue -= forward);
    }

    /// A notice every user must see — shown on every sender window whatever the OS notification
    /// setting (2026-07-23: a background-token-error notice only reached the status bar). OS
    /// take-up still follows the setting; the banner does not.
    public static IDisposable OnToast(Action<string, string> onBanner)
    {
        var state = Resolve<AppStateViewModel>();
        if (state is null) return Never;
        void forward(object? sender, Lanrera.Windows.AppStatus.ErrorKit.ErrorUIPresentation m)
            => onBanner(m.Title ?? string.Empty, m.Message);
        // OnToast and OnToastAlert both hook ToastRequested, so one request can show a banner and
        // queue an ask.
        state.ToastRequested += forward;
        return new Unsubscriber(() => state.ToastRequested -= forward);
    }

    /// A notice the moment it is stored — no sync now or later may wake it: a user who won't sync
    /// would otherwise never hear the token is dead (2026-07-23; first sub-issue of Ticket 5).
    ///
    /// **Queued, not re-posted.** Every call site of the shared presenter is a background screen
    /// (initial sync, background ticker, deletion poll) and the presenter no-ops while something
    /// else is open: one account's dead token must never swallow another account's first ask
    /// (2026-07-23 answer to the ticket).
    public static IDisposable OnToastAlert(Action<string> openReport)
    {
        var state = Resolve<AppStateViewModel>();
        if (state is null) return Never;
        void forward(object? sender, Lanrera.Windows.AppStatus.ErrorKit.ErrorUIPresentation m)
            => ToastAlerts.Enqueue(m.Message, AppStateViewModel.PresentingReportCode, openReport);
        state.ToastRequested += forward;
        return new Unsubscriber(() => state.ToastRequested -= forward);
    }

    /// Same swallow-on-missing-DI policy as <see cref="AppServices"/>.
    private static T? Resolve<T>() where T : class
    {
        // Swallows resolution failures so a subscription returns Never instead of throwing.
        try { return AppServices.Provider?.GetService(typeof(T)) as T; }
        catch { return null; }
    }

    /// <summary>The general "thumbs up/down" path of the AI hub (2026-07-17): a vote on a selected
    /// answer — the choice that shaped the rest of the turn — is recorded as a tasteprint. No-ops
    /// on an unresolvable provider (17-c guard), same as every other signal here.</summary>
    public static Task SendProposalFeedbackAsync(string proposalId, string verb, string actionJson, string accountEmail)
    {
        try
        {
            var broker = AppServices.Provider?.GetService(typeof(Lanrera.Windows.AiProposal.Services.AiProposalBroker))
                as Lanrera.Windows.AiProposal.Services.AiProposalBroker;
            // Without a broker, or when resolving it fails, feedback completes at once and is
            // dropped.
            return broker is null
                ? Task.CompletedTask
                : broker.FeedbackAsync(proposalId, verb, actionJson, accountEmail);
        }
        catch { return Task.CompletedTask; }
    }

    /// Fires when a window asks to have the compose window opened — now opened exactly once, by
    /// MainWindow (the one place that owns MainWindowViewModel), since the compose window hosts
    /// the chat and no other window does.
    public static void RequestCompose(string accountEmail)
        => Bus?.Publish(new ComposeRequested(accountEmail ?? string.Empty, (EmailEntity?)null, ComposeMode.New));


    /// The shared queue every background ask goes through — its own copy of the queue is how two
    /// senders once backed up each other's questions.
    private static readonly ToastAlertQueue ToastAlerts = new(
        (title, message, options) => UserPrompt.Ask(title, message, options, 0),
        work => Task.Run(work),
        UiThread.Post,
        AppCopy.L);

    /// <summary>
    /// Dispose is idempotent: the first call clears the action, so a second call never unsubscribes
    /// twice.
    /// </summary>
    private sealed class Unsubscriber : IDisposable
    {
        private Action? _off;
        public Unsubscriber(Action off) => _off = off;
        public void Dispose()
        {
            var off = _off;
            _off = null;
            off?.Invoke();
        }
    }
}

/// <summary>Serializes toast alerts. Root-cause + report-path seam
/// (2026-07-23). One copy is shared by every call site: each background screen carries the same
/// `Down()` probe, so a network outage while the token is still valid stores one presentation per
/// failing fetch — and a surface with its own copy of the queue lets two screens each present and
/// back up each other's questions (the "two ask boxes on top of each other" report).</summary>
internal sealed class ToastAlertQueue
{
    private readonly Func<string, string, IReadOnlyList<PromptChoice>, int> _ask;
    private readonly Action<Action> _runInBackground;
    private readonly Action<Action> _postToUi;
    private readonly Func<string, string> _l;
    private readonly object _gate = new();
    private bool _showing;
    /// <summary>
    /// Holds one pending alert. A newer one replaces it rather than queueing behind it.
    /// </summary>
    private (string Message, string? ReportCode, Action<string>? OpenReport)? _pending;

    internal ToastAlertQueue(
        Func<string, string, IReadOnlyList<PromptChoice>, int> ask,
        Action<Action> runInBackground,
        Action<Action> postToUi,
        Func<string, string> l)
    {
        _ask = ask; _runInBackground = runInBackground; _postToUi = postToUi; _l = l;
    }

    /// <summary>
    /// Shows the alert now, or, while one is showing, keeps it as the pending one.
    /// </summary>
    internal void Enqueue(string message, string? reportCode, Action<string>? openReport)
    {
        lock (_gate)
        {
            if (_showing) { _pending = (message, reportCode, openReport); return; }
            _showing = true;
        }
        _runInBackground(() => Drain(message, reportCode, openReport));
    }

    /// <summary>
    /// Shows alerts one at a time. After each, it takes the pending alert under the lock, or clears
    /// _showing and stops.
    /// </summary>
    private void Drain(string message, string? reportCode, Action<string>? openReport)
    {
        while (true)
        {
            try
            {
                var choices = Choices(reportCode, openReport);
                // Choice 1 opens the report only when the two-button set was offered and both a
                // code and an opener exist.
                if (_ask(_l("app.notice"), message, choices) == 1 && choices.Count > 1 && reportCode is { } code
                    && openReport is { } report)
                {
                    // The opener runs through _postToUi, because _ask may return off the UI
                    // thread.
                    _postToUi(() => report(code));
                }
            }
            catch (Exception ex) { Serilog.Log.Warning("[알림 창] 띄우기 실패 — 다음으로 code={Code}", ex.GetType().Name); }
            lock (_gate)
            {
                if (_pending is not { } next) { _showing = false; break; }
                _pending = null;
                (message, reportCode, openReport) = next;
            }
        }
    }

    /// Test seam: the presenter only makes this choice when a code AND a real opener exist.
    internal IReadOnlyList<PromptChoice> Choices(string? reportCode, Action<string>? openReport)
        => reportCode is not null && openReport is not null
            ? new[] { new PromptChoice(_l("common.ok"), PromptRole.Prominent),
                      new PromptChoice(_l("problemReport.reportButton"), PromptRole.Normal) }
            : new[] { new PromptChoice(_l("common.ok"), PromptRole.Prominent) };
}

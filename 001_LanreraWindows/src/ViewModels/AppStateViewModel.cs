/*
 * Acts as the application-wide state hub: it owns the current screen, the offline/server banner,
 * the blocking modal, the queued root alerts and toasts, and the compose and mail-workspace entry
 * points. The constructor subscribes to many EventBus messages (login, session expiry, account
 * linking and deletion, mail notices) and marshals most of them onto the UI thread through
 * UiThread before changing these properties. Screen changes go through the GoTo* methods, which
 * pass through the FlowGate check in RouteTo, or through direct assignments for workspace,
 * onboarding and restore paths. Each change to CurrentScreen runs OnCurrentScreenChanged, which
 * records a short in-memory screen history, marks the route on RoutingUISensor, starts or stops
 * the stall monitor and may re-ask for consent. The screen history is exposed to telemetry through
 * a locked snapshot delegate registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Diagnostics;
using Lanrera.Windows.AppStatus.ErrorKit;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Manager.Notifications;
using Lanrera.Windows.Models;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.AIPersona;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Crew;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.Insights;
using Lanrera.Windows.Views.Onboarding;
using Lanrera.Windows.Views.Plan;
using Lanrera.Windows.Views.PriorityStack;
using Lanrera.Windows.Views.Settings;
using Lanrera.Windows.Views.Workflow;
using Lanrera.Windows.Views.NetworkCanvas;
using Serilog;

namespace Lanrera.Windows.ViewModels
{
    public partial class AppStateViewModel : ObservableObject
    {
        /// <summary>
        /// Read for CurrentUserEmail in RefreshCurrentUserAsync and MarkInitialized; no other
        /// member of this class uses it.
        /// </summary>
        private readonly SessionManager _session;
        /// <summary>
        /// Service locator used throughout: GetService calls tolerate a missing registration and
        /// fall back (null, false or the raw key), while GetRequiredService calls assume the screen
        /// view models are registered.
        /// </summary>
        private readonly IServiceProvider _services;
        // 메인 화면에 머무는 동안 UI 스레드 멈춤을 감시한다.
        private readonly Lanrera.Windows.AppStatus.MainThreadStallMonitor _stallMonitor = new();
        /// <summary>
        /// Used to publish ComposeRequested to the workspace; the same bus instance is passed to
        /// the constructor for all subscriptions.
        /// </summary>
        private readonly EventBus _bus;

        // 화면 이력. 최대 5건, 중복 연속 제거, 메모리만 — 디스크에 쓰지 않는다.
        private readonly List<ScreenVisit> _screenHistory = new();
        /// <summary>
        /// Guards _screenHistory because ScreenHistorySnapshot is handed to TelemetryRuntime, which
        /// may read it off the UI thread while RememberScreen appends.
        /// </summary>
        private readonly object _screenGate = new();
        /// <summary>
        /// With five entries, a sixth distinct screen removes index 0, so the list holds the most
        /// recent five visits in order.
        /// </summary>
        private const int ScreenHistoryMax = 5;

        /// <summary>
        /// Every computed property that depends on CurrentScreen must be listed in these
        /// attributes; a new rail flag that is not added here will not refresh in the view when the
        /// screen changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentScreenName))]
        [NotifyPropertyChangedFor(nameof(IsTitlebarFeedbackVisible))]
        [NotifyPropertyChangedFor(nameof(IsRailMailActive))]
        [NotifyPropertyChangedFor(nameof(IsRailAgentActive))]
        [NotifyPropertyChangedFor(nameof(IsRailCalendarActive))]
        [NotifyPropertyChangedFor(nameof(IsRailNetworkActive))]
        [NotifyPropertyChangedFor(nameof(IsRailSettingsActive))]
        [NotifyPropertyChangedFor(nameof(IsRailInsightsActive))]
        [NotifyPropertyChangedFor(nameof(IsRailPlanActive))]
        [NotifyPropertyChangedFor(nameof(IsRailPriorityStackActive))]
        [NotifyPropertyChangedFor(nameof(IsRailCrewActive))]
        private object? _currentScreen;

        [ObservableProperty] private string? _currentUserEmail;

        /// <summary>
        /// 로그인 사용자의 이름과 로컬 프로필 이미지. 없으면 null이다.
        /// </summary>
        [ObservableProperty] private string? _currentUserName;
        /// <summary>
        /// Set to null instead of an empty array when the stored image has no bytes, so bindings
        /// can treat null as "no avatar".
        /// </summary>
        [ObservableProperty] private byte[]? _currentUserProfileImageBytes;

        [ObservableProperty] private bool _isOffline;
        [ObservableProperty] private bool _isSessionValid = true;
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private bool _initialized;

        [ObservableProperty] private bool _hasAttemptedSignIn;

        /// <summary>이번 실행에서 인증을 한 번이라도 통과했는지. 인증 성공(LoginCompleted) 때 올리고,
        /// 온보딩으로 돌려보낼 때 내린다.</summary>
        [ObservableProperty] private bool _everHadSession;

        /// <summary>현재 어느 <c>LoginManager.LoginAsync</c> 호출 소유인지 — 재진입 판정 기준.
        /// 화면 뷰모델(LoginViewModel)이 시작·끝을 기록하고, AppState는 읽기만 한다.</summary>
        [ObservableProperty] private Guid? _currentLoginAttemptId;

        /// <summary>
        /// Set by Present for Modal surfaces and cleared by DismissModal; each change also raises
        /// BlockingModal, which is rebuilt from this value.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(BlockingModal))]
        private ErrorUIPresentation? _modalPresentation;

        /// <summary>차단형 모달의 표시용 껍질 — 제목·본문과 닫기 단추.</summary>
        public BlockingModalViewModel? BlockingModal
        {
            get
            {
                // A new BlockingModalViewModel is built on every read, carrying the presentation
                // Id so DismissModal can reject a close that targets an older modal.
                var p = ModalPresentation;
                if (p is null) return null;
                var loc = _services.GetService<LocalizationManager>();
                // Without a LocalizationManager the button label falls back to the key itself,
                // e.g. "common.close".
                string close = loc?.L("common.close") ?? "common.close";
                // 제목은 있을 때만 싣고, 없으면 표시용에서 떼어 낸다.
                return new BlockingModalViewModel(
                    p.Id,
                    string.IsNullOrWhiteSpace(p.Title) ? null : p.Title,
                    p.Message,
                    close);
            }
        }

        /// <summary>계정 재확인 중인지 — 참일 때만 "계정 확인 중" 배너(서버 배너)를 올린다.</summary>
        internal void OnAccountCheckPending(bool pending)
        {
            // 내려감은 이 경로가 올린 배너가 서버 배너일 때만 끈다(남의 상태를 끄지 않는다).
            if (pending)
            {
                // 켜짐: 남의 배너(오프라인 등)가 이미 표시 중이면 그대로 둔다.
                if (!_accountCheckBanner && OfflineBanner != OfflineBannerKind.None) return;
                // Records that this path owns the Server banner. Example: an Offline banner is
                // showing and this flag is false, so the early return above leaves Offline in
                // place and nothing is recorded.
                _accountCheckBanner = true;
                SetOfflineBanner(OfflineBannerKind.Server, "account_check_unknown");
            }
            else
            {
                if (_accountCheckBanner)
                {
                    _accountCheckBanner = false;
                    // The flag is cleared even when the banner was replaced (e.g. by Offline)
                    // after it was raised; in that case the newer banner is left alone.
                    if (OfflineBanner == OfflineBannerKind.Server)
                        SetOfflineBanner(OfflineBannerKind.None, "account_check_done");
                }
            }
        }

        /// <summary>
        /// Three-valued banner state; any change raises the visibility, kind, title and message
        /// properties listed above so the banner re-renders as a unit.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(
             nameof(IsOfflineBannerVisible),
             nameof(IsServerUnavailableBanner),
             nameof(OfflineBannerTitle),
             nameof(OfflineBannerMessage))]
        private OfflineBannerKind _offlineBanner;

        public bool IsOfflineBannerVisible => OfflineBanner != OfflineBannerKind.None;
        public bool IsServerUnavailableBanner => OfflineBanner == OfflineBannerKind.Server;

        /// <summary>
        /// Only the Server kind gets the server title; Offline (and None, which is hidden) use the
        /// offline-mode title.
        /// </summary>
        public string OfflineBannerTitle
            => Loc(IsServerUnavailableBanner ? "app.serverUnavailable" : "app.offlineMode");

        public string OfflineBannerMessage
            => OfflineBanner switch
            {
                OfflineBannerKind.Offline => Loc("app.offlineBannerMessage"),
                OfflineBannerKind.Server => Loc("app.serverUnavailableBannerMessage"),
                _ => string.Empty,
            };

        /// <summary>
        /// Re-entrancy guard for RetrySessionValidationAsync; it is also bindable, so the retry
        /// button can reflect an in-flight check.
        /// </summary>
        [ObservableProperty] private bool _isOfflineRetrying;

        /// <summary>
        /// True while the Server banner on screen was raised by OnAccountCheckPending, so only that
        /// path turns it back off.
        /// </summary>
        private bool _accountCheckBanner;
        /// <summary>
        /// An int so Interlocked.Exchange can flip it atomically: 0 means no deletion-pending
        /// prompt is open, 1 means one is running.
        /// </summary>
        private int _accountDeletionPromptOpen;

        public string OfflineRetryLabel => Loc("common.retry");

        // 배너 문구는 표시할 때 번역한다.
        private string Loc(string key)
            => _services.GetService<LocalizationManager>()?.L(key) ?? key;
        /// <summary>
        /// The alert currently on screen; further alerts wait in _rootAlertQueue, which is created
        /// on the first PresentRootAlert call.
        /// </summary>
        [ObservableProperty] private RootAlertViewModel? _rootAlert;
        // 떠 있는 루트 알림 뒤에 기다리는 알림들.
        private Queue<RootAlertViewModel>? _rootAlertQueue;

        /// <summary>
        /// Holds the message of the last Toast or Overlay passed to Present.
        /// </summary>
        [ObservableProperty] private string? _globalAlert;
        [ObservableProperty] private bool _isIntegrationPopUpVisible;

        /// <summary>
        /// Raises IsTitlebarFeedbackVisible because that property is false while the
        /// additional-account sync view is shown.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(IsTitlebarFeedbackVisible))]
        private bool _isAdditionalAccountSyncVisible;
        [ObservableProperty] private string? _additionalAccountSyncTargetEmail;

        [ObservableProperty] private bool _isComposeVisible;

        /// <summary>메일 워크스페이스를 어디서 열었는지 — 열기 직전 CurrentScreen을 보관하고, 닫을 때 그 화면으로 돌아간다(없으면 메인).</summary>
        private object? _emailDetailOrigin;

        /// <summary>
        /// The settings view model whose CategoryChosen event this class is subscribed to; kept so
        /// MarkScreen can detach the handler before marking the next screen and avoid stacking
        /// subscriptions.
        /// </summary>
        private SettingsViewModel? _markedSettings;

        private readonly DiagnosticAutoBundler _autoBundler;

        /// <summary>
        /// Per-thread value set only for the duration of the ToastRequested invocation in Present,
        /// so a handler running synchronously on that thread can read PresentingReportCode; other
        /// threads and later reads see null.
        /// </summary>
        [ThreadStatic]
        private static string? t_presentingReportCode;

        /// <summary>
        /// Created in the constructor with callbacks into this class; it is null during the first
        /// CurrentScreen assignment, which happens earlier in the constructor.
        /// </summary>
        private readonly MailNotificationRouter _mailRouter;

        /// <summary>삭제 대기 중인 계정의 안내 겹창 — 한 번에 하나만 띄운다.</summary>
        private async Task ShowAccountDeletionPendingAsync(DateTimeOffset? purgeAfter)
        {
            // Exchange returns the previous value: 1 means a prompt is already open, so this call
            // returns without touching the flag.
            if (Interlocked.Exchange(ref _accountDeletionPromptOpen, 1) == 1)
            {
                Log.Information("[AppState] 삭제 대기 겹창 — 이미 떠 있어 건너뜀");
                return;
            }
            try
            {
                // GetRequiredService throws if AuthManager is missing; that lands in the catch
                // below and the finally still reopens the gate.
                var auth = _services.GetRequiredService<AuthManager>();
                var loc = _services.GetService<LocalizationManager>();
                // The two delegates are passed unevaluated, so restore or end-session runs only
                // for the choice made inside the prompt.
                await AccountDeletionPendingPrompt.RunAsync(
                    purgeAfter,
                    loc,
                    () => auth.RestoreAccountDeletionAsync(),
                    () => auth.EndDeletionPendingSessionAsync());
            }
            catch (Exception ex)
            {
                Log.Error("[AppState] 삭제 대기 겹창 실패 kind={Kind}", ex.GetType().Name);
            }
            finally
            {
                // Resetting to 0 lets the next AccountDeletionPending event open a new prompt.
                Interlocked.Exchange(ref _accountDeletionPromptOpen, 0);
            }
        }

        internal void SetOfflineBanner(OfflineBannerKind kind, string reason)
        {
            // Setting the same kind again returns here, so repeated events neither log nor raise
            // property changes.
            if (OfflineBanner == kind) return;
            Log.Information("[AppState] 오프라인 배너 {From} → {To} reason={Reason}", OfflineBanner, kind, reason);
            OfflineBanner = kind;
        }

        /// <summary>
        /// RelayCommand generates RetrySessionValidationCommand for the banner's retry button;
        /// OnIsOfflineChanged also calls this method directly.
        /// </summary>
        [RelayCommand]
        private async Task RetrySessionValidationAsync()
        {
            if (IsOfflineRetrying)
            {
                Log.Debug("[AppState] 세션 재검증 건너뜀 reason=in_flight");
                return;
            }
            // Without a registered SessionTokenManager there is nothing to refresh, so the banner
            // stays as it is.
            var tokens = _services.GetService<SessionTokenManager>();
            if (tokens == null)
            {
                Log.Warning("[AppState] 세션 재검증 건너뜀 reason=no_session_manager");
                return;
            }
            IsOfflineRetrying = true;
            Log.Information("[AppState] 세션 재검증(배너 재시도) banner={Banner}", OfflineBanner);
            try
            {
                // This method does not change the banner itself; it is cleared by the
                // LoginCompleted, SessionExpired or AccountCheckPending handlers subscribed in the
                // constructor.
                await tokens.RefreshSessionAsync();
            }
            catch (Exception ex)
            {
                Log.Warning("[AppState] 세션 재검증 실패 code={Code}", ex.GetType().Name);
            }
            finally
            {
                // Cleared in finally so a failed refresh still re-enables retry.
                IsOfflineRetrying = false;
            }
        }

        /// <summary>루트 알림을 띄운다 — 같은 종류·본문의 알림이 이미 떠 있거나 기다리면 건너뛰고, 떠 있는 알림이 있으면 줄에 세운다.</summary>
        internal void PresentRootAlert(string kind, string title, string message, string buttonLabel, Action? onAcknowledge = null)
        {
            // Created on first use and kept afterwards; AcknowledgeRootAlert handles the case
            // where it is still null.
            var queue = _rootAlertQueue ??= new Queue<RootAlertViewModel>();
            // Duplicates are detected by kind and message only; title, button label and callback
            // are ignored. Example: a second "all_mail" alert with the same text is dropped while
            // the first is shown or queued.
            bool IsSame(RootAlertViewModel alert) => alert.Kind == kind && alert.Message == message;

            var current = RootAlert;
            if ((current != null && IsSame(current)) || queue.Any(IsSame))
            {
                Log.Debug("[AppState] 루트 알림 건너뜀 — 같은 알림이 이미 있음 kind={Kind}", kind);
                return;
            }

            var alert = new RootAlertViewModel(Guid.NewGuid(), kind, title, message, buttonLabel, onAcknowledge);
            // The first alert is shown at once; later ones queue in arrival order and are promoted
            // one by one by AcknowledgeRootAlert.
            if (RootAlert == null)
                RootAlert = alert;
            else
                queue.Enqueue(alert);
            Log.Information("[AppState] 루트 알림 kind={Kind} queued={Queued}", kind, queue.Count);
        }

        [RelayCommand]
        private void AcknowledgeRootAlert(Guid? id)
        {
            var current = RootAlert;
            // A null id acknowledges whatever is showing; a non-null id that no longer matches,
            // such as a click on an alert already replaced, is ignored.
            if (current is null || (id.HasValue && current.Id != id.Value)) return;

            var queue = _rootAlertQueue;
            // The next queued alert is shown before the acknowledged alert's callback runs, so an
            // alert raised from that callback queues behind the remaining ones.
            RootAlert = queue is { Count: > 0 } ? queue.Dequeue() : null;
            Log.Information("[AppState] 루트 알림 확인 kind={Kind} next={Next}", current.Kind, RootAlert?.Kind ?? "-");
            try
            {
                // A throwing callback is logged only; the alert stays dismissed and the next one
                // stays shown.
                current.OnAcknowledge?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Warning("[AppState] 루트 알림 확인 동작 실패 kind={Kind} code={Code}", current.Kind, ex.GetType().Name);
            }
        }

        internal void PresentUnreflectedMailOps(MailOpsUnreflected evt)
        {
            // An empty id list shows no alert.
            int count = evt.EmailIds.Count;
            if (count == 0) return;

            var loc = _services.GetService<LocalizationManager>();
            // Example: three ids select the plural key with 3 as its format argument; one id
            // selects the singular key with no argument.
            string message = count == 1
                ? loc?.L("imap.ghost.alert.message.singular") ?? "imap.ghost.alert.message.singular"
                : loc?.L("imap.ghost.alert.message.plural", count) ?? "imap.ghost.alert.message.plural";

            PresentRootAlert(
                "mail_ghost",
                Loc("imap.ghost.alert.title"),
                message,
                Loc("common.ok"),
                () => Log.Information("[AppState] 메일 처리 보류 알림 확인 count={N} user={User}",
                    count, LogPrivacy.MaskEmails(evt.User)));
        }

        [RelayCommand]
        private void DismissModal(Guid? id)
        {
            if (ModalPresentation == null) return;
            // A stale id, e.g. from a close click on a modal Present has since replaced, leaves
            // the newer modal open.
            if (id.HasValue && ModalPresentation.Id != id.Value)
            {
                Log.Debug("[UI] 차단 모달 닫기 건너뜀 — 그 사이 새 모달 reason=replaced");
                return;
            }
            Log.Information("[UI] 차단 모달 닫음 code={Code}", ModalPresentation.Code?.ToString() ?? "-");
            ModalPresentation = null;
        }

        /// <summary>
        /// Raised by Present for Toast and Overlay surfaces; during the invocation
        /// PresentingReportCode carries the report code for reportable models.
        /// </summary>
        public event EventHandler<ErrorUIPresentation>? ToastRequested;

        public void ShowIntegrationPopUp()
        {
            IsIntegrationPopUpVisible = true;
        }

        public void DismissIntegrationPopUp()
        {
            IsIntegrationPopUpVisible = false;
        }

        public void ShowAdditionalAccountSync(string targetEmail)
        {
            AdditionalAccountSyncTargetEmail = targetEmail;
            IsAdditionalAccountSyncVisible = true;
        }

        public void DismissAdditionalAccountSync()
        {
            IsAdditionalAccountSyncVisible = false;
        }

        /// <summary>
        /// Set by RequestCompose before the overlay opens; ReturnFromCompose hides the overlay
        /// without clearing it.
        /// </summary>
        public ComposeRequested? PendingComposeRequest { get; private set; }

        public event EventHandler<ComposeRequested?>? ComposeOpenRequested;

        public void RequestCompose(ComposeRequested? request = null)
        {
            // No compose entry is allowed while onboarding is current, since there is no signed-in
            // session there.
            if (CurrentScreen is OnboardingViewModel)
            {
                Log.Information("[AppState] 작성 진입 무시 — 세션 없음(온보딩/로그인 화면)");
                return;
            }

            // 원본 메일이 있는 답장·전달은 워크스페이스 읽기 화면에서 연다.
            bool opensInWorkspace = request?.Source != null
                && request.Mode is ComposeMode.Reply or ComposeMode.ReplyAll or ComposeMode.Forward;
            // Example: Reply, ReplyAll or Forward with a Source mail opens the workspace read
            // view; New, Draft, a null request, or a Reply without Source falls through to the
            // overlay.
            if (opensInWorkspace)
            {
                OpenWorkspaceRead(request!);
                return;
            }

            // The request is stored and the event raised before IsComposeVisible flips, so
            // listeners see the request before the visibility change re-marks the route as
            // "compose".
            PendingComposeRequest = request;
            ComposeOpenRequested?.Invoke(this, request);
            IsComposeVisible = true;
        }

        public void ReturnFromCompose()
        {
            IsComposeVisible = false;
        }

        internal void OpenCompose(string? userEmail, EmailEntity draft)
        {
            Log.Information("[AppState] 작성 화면 열기 — 초안 draft={Draft} account={Account}",
                LogPrivacy.MailTag(draft.Id), LogPrivacy.MaskEmails(userEmail ?? string.Empty));
            // A null account becomes an empty string, and the draft is wrapped in Draft mode,
            // which RequestCompose sends to the overlay.
            RequestCompose(new ComposeRequested(userEmail ?? string.Empty, draft, ComposeMode.Draft));
        }

        public async Task<bool> OpenWorkflowDraftAsync(string runId, string fallbackAccount)
        {
            // Without the approval manager no draft can be resolved, so the caller receives false.
            var approvals = _services.GetService<Lanrera.Windows.WorkflowEngine.Core.WorkflowApprovalManager>();
            if (approvals == null)
            {
                Log.Warning("[AppState] 초안 확인 건너뜀 — 승인 매니저 미해석 runId={RunId}", runId);
                return false;
            }

            var found = await approvals.ResolveReviewDraftAsync(runId, fallbackAccount);
            if (found is null) return false;

            // The draft's own account wins; the account returned by the resolver is used only when
            // the draft's is blank.
            string account = string.IsNullOrWhiteSpace(found.Draft.AccountEmail) ? found.Account : found.Draft.AccountEmail;
            // The true result means a draft was found and handed to UiThread.RunOrPost, not that
            // the compose surface has finished opening.
            UiThread.RunOrPost(() => OpenCompose(account, found.Draft));
            return true;
        }

        public void OpenWorkspaceCompose(string account = "")
        {
            if (CurrentScreen is OnboardingViewModel)
            {
                Log.Information("[AppState] 워크스페이스 작성 진입 무시 — 세션 없음(온보딩/로그인 화면)");
                return;
            }

            string target = (account ?? string.Empty).Trim().ToLowerInvariant();
            if (target.Length == 0)
                target = _services.GetService<MainUIViewModel>()?.ComposeDefaultAccount ?? string.Empty;

            // With no account from either source, a toast is shown and the workspace is not
            // opened.
            if (string.IsNullOrEmpty(target))
            {
                var loc = _services.GetService<LocalizationManager>();
                Present(new ErrorUIPresentation(ErrorUISurface.Toast,
                    loc?.L("error.cannotVerifyAccount") ?? "error.cannotVerifyAccount", null));
                return;
            }

            var emailControl = _services.GetRequiredService<EmailControlViewModel>();
            // The mode is set and the origin recorded before CurrentScreen changes, so
            // CloseEmailDetail can return to the screen the user came from; the ComposeRequested
            // is published after the workspace is current.
            emailControl.WorkspaceMode = WorkspaceMode.Compose;
            RecordEmailDetailOrigin();
            CurrentScreen = emailControl;
            _bus.Publish(new ComposeRequested(target, null, ComposeMode.New));
            Log.Information("[AppState] 워크스페이스 Compose 진입 (account={Account})", LogPrivacy.MaskEmails(target));
        }

        /// <summary>
        /// Unlike the GoTo* methods, this and the other workspace entry points assign CurrentScreen
        /// directly and are not subject to the FlowGate check in RouteTo.
        /// </summary>
        private void OpenWorkspaceRead(ComposeRequested request)
        {
            var emailControl = _services.GetRequiredService<EmailControlViewModel>();
            emailControl.WorkspaceMode = WorkspaceMode.Read;
            // The reply/forward request is published before the source mail is selected and the
            // screen switched.
            _bus.Publish(request);

            var source = request.Source;
            if (source != null)
            {
                var mainUi = _services.GetRequiredService<MainUIViewModel>();
                // Assignment is skipped when the same instance is already selected, leaving the
                // current selection untouched.
                if (!ReferenceEquals(mainUi.SelectedEmail, source))
                    mainUi.SelectedEmail = source;
            }

            RecordEmailDetailOrigin();
            CurrentScreen = emailControl;
            Log.Information("[AppState] 워크스페이스 Read 진입 (mode={Mode})", request.Mode);
        }

        public void OpenEmailDetail(EmailEntity email, string source = "unknown")
        {
            if (CurrentScreen is OnboardingViewModel)
            {
                Log.Information("[AppState] 워크스페이스 진입 무시 — 세션 없음(온보딩/로그인 화면)");
                return;
            }

            var emailControl = _services.GetRequiredService<EmailControlViewModel>();
            emailControl.WorkspaceMode = WorkspaceMode.Read;
            var mainUi = _services.GetRequiredService<MainUIViewModel>();
            if (!ReferenceEquals(mainUi.SelectedEmail, email))
                mainUi.SelectedEmail = email;

            RecordEmailDetailOrigin();
            CurrentScreen = emailControl;
            Log.Information("[AppState] 워크스페이스 Read 진입 (source={Source}, mail={Mail})", source, LogPrivacy.MailTag(email.Id));
        }

        /// <summary>
        /// When the workspace is already current the earlier origin is kept. Example: Main, open
        /// mail, then reply from the workspace; the origin stays Main.
        /// </summary>
        private void RecordEmailDetailOrigin()
        {
            if (CurrentScreen is EmailControlViewModel) return;
            _emailDetailOrigin = CurrentScreen;
        }

        public bool CloseEmailDetail()
        {
            if (CurrentScreen is not EmailControlViewModel workspace)
            {
                Log.Information("[AppState] CloseEmailDetail 무동작 — 워크스페이스가 현재 라우트가 아님(screen={Screen})", CurrentScreenName);
                return false;
            }

            // The origin is read and cleared so a later close without a fresh entry falls to Main.
            var origin = _emailDetailOrigin;
            _emailDetailOrigin = null;
            workspace.WorkspaceMode = WorkspaceMode.Read;

            // Network goes through the gated GoToNetworkCanvas, and null, workspace or onboarding
            // origins go through the gated GoToMain; a blocked gate leaves the workspace current,
            // and the method still returns true.
            switch (origin)
            {
                case NetworkCanvasViewModel:
                    GoToNetworkCanvas();
                    break;
                case null or EmailControlViewModel or OnboardingViewModel:
                    GoToMain();
                    break;
                default:
                    // Any other origin is restored by direct assignment, without the gate check.
                    CurrentScreen = origin;
                    break;
            }

            Log.Information("[AppState] 워크스페이스 이탈 → 출발 화면 복귀 (origin={Origin})", CurrentScreenName);
            return true;
        }

        /// <summary>
        /// Hiding the overlay triggers OnIsComposeVisibleChanged, which re-marks the current screen
        /// instead of "compose".
        /// </summary>
        private void DismissComposeOverlay()
        {
            if (!IsComposeVisible) return;
            IsComposeVisible = false;
            Log.Information("[AppState] 세션 소실/라우팅 전환 → 작성 오버레이 강제 해제");
        }

        internal void EnterScreen(object? screen)
        {
            if (screen is SettingsViewModel settings)
            {
                // PrepareForEntry runs before MarkScreen so the category marked below is the one
                // after preparation; if it throws, the previous category is marked.
                try { settings.PrepareForEntry(); }
                catch (Exception ex)
                {
                    Log.Warning("[AppState] 설정 진입 되돌림 실패 — 지난 분류 그대로 code={Code}", ex.GetType().Name);
                }
            }
            MarkScreen(screen);
        }

        /// <summary>
        /// These are route marks for RoutingUISensor and differ from CurrentScreenName; unknown
        /// view models map to null and are not marked.
        /// </summary>
        internal static string? ScreenMarkName(object? screen) => screen switch
        {
            OnboardingViewModel => "Onboarding:0",
            MainUIViewModel => "MainUI",
            EmailControlViewModel => "emailDetail",
            WorkflowContainerViewModel => "workflow",
            NetworkCanvasViewModel => "network",
            InsightsViewModel => "insights",
            CalendarViewModel => "calendar",
            PlanViewModel => "plan",
            LogoutProcessingViewModel => "logoutProcessing",
            SettingsViewModel => "settings",
            AIPersonaViewModel => "aiPersona",
            PriorityStackViewModel => "priorityStack",
            CrewViewModel => "crew",
            _ => null,
        };

        /// <summary>
        /// Any category other than Account, Ai or General is marked as "settings.touring".
        /// </summary>
        internal static string SettingsMarkName(SettingsCategory category) => category switch
        {
            SettingsCategory.Account => "settings.accounts",
            SettingsCategory.Ai => "settings.ai",
            SettingsCategory.General => "settings.general",
            _ => "settings.touring",
        };

        /// <summary>
        /// The previous settings subscription is detached first on every call, so at most one
        /// settings view model is subscribed at a time.
        /// </summary>
        private void MarkScreen(object? screen)
        {
            try
            {
                if (_markedSettings != null)
                    _markedSettings.CategoryChosen -= OnSettingsCategoryChosen;
                _markedSettings = null;

                // While the compose overlay is up it takes precedence: only "compose" is marked
                // and no settings subscription is made.
                if (IsComposeVisible)
                {
                    RoutingUISensor.Shared.Mark("compose");
                    return;
                }

                var name = ScreenMarkName(screen);
                if (name == null) return;
                RoutingUISensor.Shared.Mark(name);

                // Settings produces two marks, "settings" then its category, and subscribes so
                // later category picks are marked as well.
                if (screen is SettingsViewModel settings)
                {
                    RoutingUISensor.Shared.Mark(SettingsMarkName(settings.SelectedCategory));
                    _markedSettings = settings;
                    settings.CategoryChosen += OnSettingsCategoryChosen;
                }
            }
            catch (Exception ex)
            {
                // Marking failures are swallowed so a sensor error cannot block the screen change
                // that triggered it.
                Log.Debug("[AppState] 화면 진입 기록 실패 — 화면 전환은 그대로 code={Code}", ex.GetType().Name);
            }
        }

        private void OnSettingsCategoryChosen(object? sender, SettingsCategory category)
        {
            // Category picks made while the compose overlay is visible are not marked, matching
            // MarkScreen.
            if (IsComposeVisible) return;
            try { RoutingUISensor.Shared.Mark(SettingsMarkName(category)); }
            catch (Exception ex)
            {
                Log.Debug("[AppState] 설정 분류 기록 실패 code={Code}", ex.GetType().Name);
            }
        }

        private void RememberScreen()
        {
            // History uses CurrentScreenName, so unknown view models and null both record as
            // "Launch".
            var name = CurrentScreenName;
            lock (_screenGate)
            {
                // Consecutive duplicates collapse. Example: Main, Settings, Settings records as
                // Main, Settings.
                if (_screenHistory.Count > 0 && _screenHistory[^1].Screen == name) return;
                _screenHistory.Add(new ScreenVisit(name, DateTimeOffset.Now));
                // At most one entry is removed because each call adds one, keeping the count at
                // ScreenHistoryMax.
                if (_screenHistory.Count > ScreenHistoryMax)
                    _screenHistory.RemoveAt(0);
            }
        }

        private async Task AutoBundleThenScanAsync()
        {
            // The tag provider is passed as a delegate so both callees evaluate the current user
            // tag themselves.
            Func<string> tag = DiagnosticBundleBuilder.CurrentUserTag;
            try
            {
                // Task.Run moves the bundling off the calling thread; a failure is logged and the
                // pending-report scan still runs.
                await Task.Run(() => _autoBundler.OnLoginCompletedAsync(tag)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warning("[문제 보고] 자동 묶음 판정 실패 — {Error} (보내지 못한 보고 찾기는 계속)", ex.GetType().Name);
            }
            // Exceptions from the scan propagate to the task, which the LoginCompleted subscriber
            // discards.
            await PendingReports.ScanAsync(tag).ConfigureAwait(false);
        }

        private IReadOnlyList<ScreenVisit> ScreenHistorySnapshot()
        {
            lock (_screenGate)
            {
                // Returns a copy taken under the lock, so the telemetry reader cannot observe the
                // list mid-update.
                return _screenHistory.ToArray();
            }
        }

        public PendingProblemReportsViewModel PendingReports { get; }

        public static string? PresentingReportCode => t_presentingReportCode;

        public bool IsOnline => !IsOffline;

        /// <summary>
        /// Order matters: mail notifications and the stall monitor follow the new screen, the
        /// compose overlay is dropped on onboarding, history is recorded, then the route is marked.
        /// The constructor's first assignment runs this with _mailRouter still null, so the
        /// pending-mail check does nothing then.
        /// </summary>
        partial void OnCurrentScreenChanged(object? value)
        {
            // 메일함(MainUI)으로 들어오면 보류된 메일 알림을 처리한다.
            if (value is MainUIViewModel && _mailRouter is { HasPending: true } pending)
                _ = pending.ConsumePendingAsync();

            // The stall monitor runs only while MainUI is current and is stopped on any other
            // screen.
            if (value is MainUIViewModel) _stallMonitor?.Start("MainUI entry");
            else _stallMonitor?.Stop();

            if (value is OnboardingViewModel)
                DismissComposeOverlay();

            RememberScreen();
            EnterScreen(value);

            // Consent is re-asked only on screens that have a session; the call is posted, so it
            // runs after this change handler returns.
            if (value is not (null or OnboardingViewModel or Lanrera.Windows.Views.Onboarding.LogoutProcessingViewModel))
                UiThread.Post(() => ConsentPrompt.AskOnceIfChangedAsync());
        }

        /// <summary>
        /// Fires only on the transition back online while a banner is shown;
        /// RetrySessionValidationAsync's own guard prevents overlap with a manual retry.
        /// </summary>
        partial void OnIsOfflineChanged(bool value)
        {
            // 온라인으로 돌아왔는데 배너가 남아 있으면 세션을 다시 확인한다.
            if (!value && IsOfflineBannerVisible)
                _ = RetrySessionValidationAsync();
        }

        partial void OnIsComposeVisibleChanged(bool value)
        {
            // Showing or hiding the overlay re-marks the route, switching between "compose" and
            // the current screen's mark.
            MarkScreen(CurrentScreen);
        }

        public string CurrentScreenName => CurrentScreen switch
        {
            OnboardingViewModel => "Onboarding",
            MainUIViewModel => "MainUIView",
            AIPersonaViewModel => "AIPersonaView",
            WorkflowContainerViewModel => "WorkflowContainerView",
            NetworkCanvasViewModel => "NetworkCanvasView",
            CalendarViewModel => "CalendarFullScreenView",
            EmailControlViewModel => "EmailControlView",
            SettingsViewModel => "SettingsView",
            InsightsViewModel => "InsightsView",
            PlanViewModel => "PlanView",
            PriorityStackViewModel => "PriorityStackView",
            CrewViewModel => "CrewView",
            LogoutProcessingViewModel => "LogoutProcessingView",
            null => "Launch",
            _ => "Launch"
        };

        /// <summary>
        /// Hidden before a session exists (launch, onboarding, logout processing) and while the
        /// additional-account sync view is up.
        /// </summary>
        public bool IsTitlebarFeedbackVisible
            => CurrentScreen is not (null or
                OnboardingViewModel or
                Lanrera.Windows.Views.Onboarding.LogoutProcessingViewModel)
               && !IsAdditionalAccountSyncVisible;

        public bool IsRailAgentActive => CurrentScreen is WorkflowContainerViewModel;

        public bool IsRailCalendarActive => CurrentScreen is CalendarViewModel;

        public bool IsRailNetworkActive => CurrentScreen is NetworkCanvasViewModel;

        public bool IsRailSettingsActive => CurrentScreen is SettingsViewModel;

        public bool IsRailInsightsActive => CurrentScreen is InsightsViewModel;

        public bool IsRailPlanActive => CurrentScreen is PlanViewModel;

        public bool IsRailPriorityStackActive => CurrentScreen is PriorityStackViewModel;

        public bool IsRailCrewActive => CurrentScreen is CrewViewModel;

        /// <summary>
        /// True for every screen without its own rail flag, e.g. MainUI, the mail workspace, AI
        /// persona, onboarding and null.
        /// </summary>
        public bool IsRailMailActive => !IsRailSettingsActive && !IsRailAgentActive && !IsRailCalendarActive && !IsRailNetworkActive
            && !IsRailInsightsActive && !IsRailPlanActive && !IsRailPriorityStackActive && !IsRailCrewActive;

        public AppStateViewModel(SessionManager session, EventBus bus, IServiceProvider services)
        {
            _session = session;
            _services = services;
            _bus = bus;

            // The uploader factory resolves ApiClient on each call and yields null when it is not
            // registered, leaving upload handling to PendingProblemReportsViewModel.
            PendingReports = new PendingProblemReportsViewModel(
                new DiagnosticPendingReports(),
                () =>
                {
                    var api = services.GetService<ApiClient>();
                    return api is null ? null : new DiagnosticReportUploader(api);
                });
            _autoBundler = new DiagnosticAutoBundler(services);

            // A static hook; the most recently constructed instance supplies the history that
            // telemetry reads.
            TelemetryRuntime.ScreenHistoryProvider = ScreenHistorySnapshot;

            var onboardState = OnboardingStateManager.Shared;
            // The starting screen follows the stored onboarding flag; the direct assignment runs
            // OnCurrentScreenChanged before the bus subscriptions below exist.
            CurrentScreen = onboardState.IsOnboardingCompleted
                ? services.GetRequiredService<MainUIViewModel>()
                : services.GetRequiredService<OnboardingViewModel>();

            onboardState.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(OnboardingStateManager.CurrentPage)
                    or nameof(OnboardingStateManager.HasReachedAIPersona))
                {
                    // Example: page 5 or above with the AI persona reached routes to Main through
                    // the gate; otherwise a user on onboarding (or no screen) is kept on
                    // onboarding and other screens are left alone.
                    if (onboardState.CurrentPage >= 5 &&
                        onboardState.HasReachedAIPersona)
                    {
                        GoToMain();
                        return;
                    }

                    if (CurrentScreen is null or OnboardingViewModel)
                        GoToOnboarding();
                }
            };

            // LoginCompleted has four subscribers in this constructor: this gated route to Main,
            // the session flag and profile refresh, the banner clear, and the diagnostic bundle
            // scan.
            bus.On<LoginCompleted>().Subscribe(_ =>
            {
                if (!onboardState.HasReachedAIPersona) return;
                UiThread.Run(GoToMain);
            });

            // 동의 상태가 바뀌면 세션이 있는 화면에서만 다시 묻는다.
            ConsentPrompt.Changed += () => UiThread.RunOrPost(() =>
            {
                // Consent changes are ignored before a session exists; on any other screen the
                // prompt is asked again.
                switch (CurrentScreen)
                {
                    case OnboardingViewModel or null: return;
                    default: ConsentPrompt.AskOnceIfChangedAsync(); break;
                }
            });

            // SessionExpired has a second subscriber further down that clears the banner; this one
            // performs the routing to onboarding.
            bus.On<SessionExpired>().Subscribe(OnSessionExpired);

            // 메일 알림 라우팅 — 종류 판정·신원·라우팅은 라우터에 둔다(MailNotificationRouter).
            _mailRouter = new MailNotificationRouter(
                // 곁 화면에서 메일함으로 되돌린다 — 작성 창이 열려 있으면 먼저 닫는다.
                enterMain: () =>
                {
                    // Returns whether Main is actually current afterwards, since GoToMain can be
                    // blocked by the gate.
                    if (IsComposeVisible) ReturnFromCompose();
                    GoToMain();
                    return CurrentScreen is MainUIViewModel;
                },
                // 연결된 계정인지 가른다.
                isLinked: async account =>
                {
                    var users = services.GetService<UserManager>();
                    if (users == null) return false;

                    return (await users.GetLinkedEmailsAsync())
                        .Any(u => string.Equals(u.Email?.Trim(), account.Trim(), StringComparison.OrdinalIgnoreCase));
                },
                selectInbox: account => services.GetRequiredService<MainUIViewModel>().Navigator.SelectAccountAndInbox(account, "Received"),
                reload: () => services.GetRequiredService<MainUIViewModel>().ReloadEmailsAsync("mail_notification"),
                find: async (account, mailId) =>
                {
                    // Returns null when the repository is missing, as well as when the mail is not
                    // stored.
                    var emails = services.GetService<IEmailRepository>();
                    return emails != null ? await emails.GetByIdAsync(account, mailId) : null;
                },
                // 목록에 같은 메일이 있으면 그 객체를 선택하고, 없으면 불러온 메일을 선택한다.
                select: mail => UiThread.PostBackgroundAsync(() =>
                {
                    // Prefers the instance already in the list, matched by
                    // MainUIViewModel.MailKey, so the selection is the same object as the visible
                    // row; the fetched mail is used only when no row matches.
                    var detailShell = services.GetRequiredService<MainUIViewModel>();
                    var key = MainUIViewModel.MailKey(mail);
                    detailShell.SelectedEmail = detailShell.Emails.FirstOrDefault(e => MainUIViewModel.MailKey(e) == key) ?? mail;
                }));

            // 알림의 '읽기' → 해당 메일로 라우팅한다.
            bus.On<OpenMailFromNotification>().Subscribe(evt => UiThread.RunOrPost(() => _mailRouter.RouteAsync(evt.MailId, evt.Account)));

            bus.On<SharedAccountLinked>().Subscribe(evt =>
            {
                UiThread.RunOrPost(() =>
                {
                    var loc = _services.GetService<LocalizationManager>();
                    Present(new ErrorUIPresentation(
                        ErrorUISurface.Toast,
                        loc?.L("warning.sharedLinkedAccount", evt.AccountEmail)
                        ?? "warning.sharedLinkedAccount",
                        null));
                    Log.Information(
                        "[AppState] 공유 계정 경고 표시 account={Account} provider={Provider}",
                        LogPrivacy.MaskEmails(evt.AccountEmail), evt.Provider);
                });
            });
            bus.On<MailboxLoginExplained>().Subscribe(evt =>
            {
                UiThread.RunOrPost(() =>
                {
                    var loc = _services.GetService<LocalizationManager>();
                    // The toast wording depends only on LoginAllowed; the account email is the
                    // format argument for both keys.
                    string key = evt.LoginAllowed
                        ? "account.mailboxLogin.linkedAllowed"
                        : "account.mailboxLogin.linkedBlocked";

                    Present(new ErrorUIPresentation(
                        ErrorUISurface.Toast,
                        loc?.L(key, evt.AccountEmail) ?? key,
                        null));
                });
            });
            bus.On<AccountSecurityNotice>().Subscribe(evt =>
            {
                UiThread.RunOrPost(() =>
                {
                    string? key = AccountNoticeKey(evt.Kind);
                    if (key is null)
                    {
                        // 모르는 kind는 알림을 보여 주기보다 숨긴다 — 서버 코드가 그대로 화면에 찍히지 않게.
                        Log.Warning("[AppState] 계정 알림 버림 reason=unknown_kind");
                        return;
                    }
                    var loc = _services.GetService<LocalizationManager>();
                    Present(new ErrorUIPresentation(ErrorUISurface.Toast, loc?.L(key) ?? key, null));
                    Log.Information("[AppState] 계정 알림 표시 kind={Kind}", evt.Kind);
                });
            });
            bus.On<EmailLinkFailed>().Subscribe(evt =>
            {
                UiThread.RunOrPost(() =>
                {
                    var loc = _services.GetService<LocalizationManager>();
                    // The adapter chooses the localization overload by argument count and returns
                    // the raw key when no LocalizationManager is registered.
                    string? message = LinkFailedMessage(evt.Reason, evt.TargetEmail, evt.ActualEmail,
                        (key, args) => loc == null ? key : (args.Length == 0 ? loc.L(key) : loc.L(key, args)));
                    if (message is null)
                    {
                        Log.Information("[AppState] 연동 실패 알림 생략 — 미지원 도메인 알림이 대신한다 reason={Reason}", evt.Reason);
                        return;
                    }
                    Present(new ErrorUIPresentation(ErrorUISurface.Toast, message, null));
                    Log.Information("[AppState] 연동 실패 알림 표시 reason={Reason} target={Target} actual={Actual}",
                        evt.Reason, LogPrivacy.MaskEmails(evt.TargetEmail), LogPrivacy.MaskEmails(evt.ActualEmail));
                });
            });
            bus.On<UnsupportedEmailDomain>().Subscribe(evt =>
            {
                // 알림 + 세션 무효 — 지원하지 않는 도메인의 세션은 쥔 채 두지 않는다.
                UiThread.RunOrPost(() =>
                {
                    var loc = _services.GetService<LocalizationManager>();
                    Present(new ErrorUIPresentation(ErrorUISurface.Toast,
                        loc?.L("error.unsupportedEmailDomain", evt.Email) ?? "error.unsupportedEmailDomain", null));
                    Log.Warning("[AppState] 미지원 도메인 — 알림 + 세션 무효(정본 handleUnsupportedEmailDomain) account={Account}",
                        LogPrivacy.MaskEmails(evt.Email));
                    // The toast is shown first, then the session is invalidated; a failure there
                    // is logged and the toast stays.
                    try { AuthFlowManager.Shared.HandleSessionInvalidated(); }
                    catch (Exception ex) { Log.Warning("[AppState] 미지원 도메인 — 세션 무효 통지 실패 code={Code}", ex.GetType().Name); }
                });
            });
            bus.On<EmailLinkCompleted>().Subscribe(evt =>
            {
                // Checked on the publishing thread before posting; see
                // ShouldShowAdditionalAccountSync for the rule.
                var phase = AuthFlowManager.Shared.CurrentPhase;
                if (!ShouldShowAdditionalAccountSync(evt.IsNewAccount, phase))
                {
                    Log.Debug(
                        "[AppState] 추가 계정 동기화 화면 생략 new={New} phase={Phase} account={Account}",
                        evt.IsNewAccount, phase, LogPrivacy.MaskEmails(evt.AccountEmail));
                    return;
                }

                // Post, not RunOrPost, so the sync view is shown on a later UI-thread turn even
                // when the event arrives on the UI thread.
                UiThread.Post(() =>
                {
                    ShowAdditionalAccountSync(evt.AccountEmail);
                    Log.Information(
                        "[AppState] 추가 계정 동기화 화면 표시 account={Account}",
                        LogPrivacy.MaskEmails(evt.AccountEmail));
                });
            });

            // 인증 성공: 세션 표식을 올리고 프로필을 다시 읽는다.
            bus.On<LoginCompleted>().Subscribe(login =>
            {
                // Cleared again in RouteToOnboarding, so it reflects a successful login since the
                // last return to onboarding.
                EverHadSession = true;
                _ = RefreshCurrentUserAsync();
            });

            // 세션 검증이 미뤄지면 오프라인 배너를 올린다.
            bus.On<SessionValidationDeferred>().Subscribe(_ =>
                UiThread.RunOrPost(() => SetOfflineBanner(OfflineBannerKind.Offline, "session_deferred")));

            // 서버 장애(상태 코드)는 서버 배너로 알린다.
            bus.On<ServerUnavailable>().Subscribe(evt => UiThread.RunOrPost(() =>
                SetOfflineBanner(
                    OfflineBannerKind.Server,
                    $"server_{evt.StatusCode}")));
            // A successful login clears any Offline or Server banner, including one raised by the
            // account check.
            bus.On<LoginCompleted>().Subscribe(_ => UiThread.RunOrPost(() => SetOfflineBanner(OfflineBannerKind.None, "session_validated")));
            // 계정 재확인 중이면 배너, 끝나면 원래 표시로.
            bus.On<AccountCheckPending>().Subscribe(evt => UiThread.RunOrPost(() => OnAccountCheckPending(evt.Pending)));
            // Clearing the banner on expiry keeps an Offline or Server banner from carrying over
            // to the next sign-in.
            bus.On<SessionExpired>().Subscribe(_ => UiThread.RunOrPost(() => SetOfflineBanner(OfflineBannerKind.None, "logout")));
            bus.On<AllMailNotInImap>().Subscribe(_ => UiThread.RunOrPost(() =>
                PresentRootAlert(
                    "all_mail",
                    Loc("app.setupGuide"),
                    Loc("app.allMailNotice"),
                    Loc("common.ok"))));

            bus.On<MailOpsUnreflected>().Subscribe(evt =>
                UiThread.RunOrPost(() => PresentUnreflectedMailOps(evt)));
            // Start, failure and completion of account deletion drive the
            // LogoutProcessingViewModel progress screen through the three handlers below.
            bus.On<AccountDeletionStarted>().Subscribe(_ => UiThread.RunOrPost(BeginAccountDeletionScreen));
            bus.On<AccountDeletionFailed>().Subscribe(_ => UiThread.RunOrPost(OnAccountDeletionFailed));
            bus.On<AccountDeletionCompleted>().Subscribe(e => UiThread.RunOrPost(() => OnAccountDeletionCompleted(e.LeftoverItems, e.RetryLost)));
            // 화면은 통지로 뜬다 — 본문이 화면을 그리지는 않는다.
            bus.On<AccountDeletionPending>().Subscribe(evt =>
                UiThread.Post(() => _ = ShowAccountDeletionPendingAsync(evt.PurgeAfter)));
            bus.On<AccountDeletionCancelled>().Subscribe(_ => UiThread.RunOrPost(() =>
            {
                Present(new ErrorUIPresentation(ErrorUISurface.Toast,
                    Loc("account.deletionCancelled"), null));
                Log.Information("[AppState] 계정 삭제 취소 알림 표시");
            }));
            bus.On<SessionEndNotice>().Subscribe(evt =>
                UiThread.RunOrPost(() =>
                {
                    // Unknown or null reasons map to a null key and produce no toast.
                    var key = SessionEndNoticeKey(evt.Reason);
                    if (key is null)
                    {
                        // 모르는 사유는 알림을 보여 주기보다 숨긴다.
                        Log.Information("[AppState] 세션 끝 알림 생략 — 모르는 사유 reason={Reason}", evt.Reason);
                        return;
                    }
                    Present(new ErrorUIPresentation(ErrorUISurface.Toast, Loc(key), null));
                    Log.Information("[AppState] 세션 끝 알림 표시 reason={Reason}", evt.Reason);
                }));
            // WillRetry selects between the pending and the failed wording for an undelivered
            // server logout.
            bus.On<ServerLogoutNotDelivered>().Subscribe(evt =>
                UiThread.RunOrPost(() => Present(new ErrorUIPresentation(ErrorUISurface.Toast,
                    Loc(evt.WillRetry ? "session.logoutServerPending" : "session.logoutServerFailed"), null))));
            bus.On<LoginHeldForOwnerCheck>().Subscribe(_ => UiThread.RunOrPost(() =>
                Present(new ErrorUIPresentation(ErrorUISurface.Toast,
                    Loc("session.loginHeldOwnerCheck"), null))));

            // 로그인 성공 시 진단 번들 자동 시도 + 보내지 못한 보고 카드 갱신.
            bus.On<LoginCompleted>().Subscribe(login => _ = AutoBundleThenScanAsync());

            // Starts the initial profile read without awaiting; results arrive later through
            // UiThread.PostAsync.
            RefreshCurrentUserAsync();

            // 캔버스 튜토리얼의 다음 단계 요청은 워크플로우 화면으로 이어진다.
            CanvasTutorialStateManager.Shared.NextTutorialRequested += () => UiThread.Run(GoToWorkflow);

            // A wiring failure is logged and the constructor completes; AuthFlowManager then runs
            // without these handlers.
            try { WireAuthFlow(); }
            catch (Exception ex) { Log.Warning(ex, "[AppState] AuthFlow 배선 실패 — 기본 미러링 폴백"); }
        }

        /// <summary>인증 전환 원장(AuthFlowManager)을 UI에 배선한다.
        /// 전환 로직은 원장이 소유하고, 이 뷰모델은 원장이 요청한 화면 전환을 UI 스레드에서 수행한다.</summary>
        private void WireAuthFlow()
        {
            var tutorial = CanvasTutorialStateManager.Shared;

            // Every route request is applied on the UI thread; exceptions are logged so one bad
            // route cannot break later ones.
            AuthFlowManager.Shared.RouteHandler = route =>
                UiThread.Run(() =>
                {
                    try
                    {
                        if (route.IsMainUI)
                        {
                            // Onboarding is marked complete before routing so the stored state
                            // agrees with the Main screen; the route bypasses FlowGate because the
                            // auth flow requested it.
                            OnboardingStateManager.Shared.MarkOnboardingCompleted();
                            RouteBypassingGate(GoToMain);
                        }
                        else
                        {
                            // The page is updated first; the screen is switched only when
                            // onboarding is not already current.
                            OnboardingStateManager.Shared.CurrentPage = route.Step;
                            if (CurrentScreen is not OnboardingViewModel)
                                GoToOnboarding();
                        }
                    }
                    catch (Exception ex) { Log.Warning(ex, "[AppState] AuthRoute 적용 실패: {Route}", route); }
                });

            // The tutorial's canvas request also bypasses the gate; a routing failure is logged.
            tutorial.RouteHandler = () => UiThread.Run(() =>
            {
                try { RouteBypassingGate(GoToNetworkCanvas); }
                catch (Exception ex) { Log.Warning(ex, "[AppState] 캔버스 라우팅 실패"); }
            });

            AuthFlowManager.Shared.TutorialStartHandler = fresh =>
            {
                try { tutorial.Start(fresh); }
                catch (Exception ex) { Log.Warning(ex, "[AppState] TutorialStartHandler 실패 (fresh={Fresh})", fresh); }
            };
            AuthFlowManager.Shared.TutorialIsCompletedProvider = () =>
            {
                // A read failure reports the tutorial as not completed.
                try { return tutorial.Phase == CanvasTutorialPhase.Completed; }
                catch (Exception ex) { Log.Debug("[AppState] 튜토리얼 완료 여부 못 읽음 — 미완료로 code={Code}", ex.GetType().Name); return false; }
            };
        }

        /// <summary>로그인 사용자의 이메일·이름·프로필 이미지를 로컬 저장소에서 다시 읽는다. 실패하면 표시는 그대로 둔다.</summary>
        private async Task RefreshCurrentUserAsync()
        {
            try
            {
                string? email = _session.CurrentUserEmail;
                // With no signed-in email the displayed profile is cleared and the compose overlay
                // is closed on the UI thread.
                if (string.IsNullOrEmpty(email))
                {
                    // 감시 중인 속성은 UI 스레드에서만 건드린다.
                    await UiThread.PostAsync(() =>
                    {
                        CurrentUserEmail = null;
                        CurrentUserName = null;
                        CurrentUserProfileImageBytes = null;
                        // 세션이 없으면 열린 작성 창도 닫는다.
                        DismissComposeOverlay();
                    });
                    return;
                }
                var users = _services.GetService<IUserRepository>();
                // A missing repository or record yields null, so the session email is shown with
                // no name and no avatar.
                var user = users != null ? await users.GetAsync(email) : null;
                await UiThread.PostAsync(() =>
                {
                    CurrentUserEmail = user?.Email ?? email;
                    CurrentUserName = user?.Name;
                    var bytes = user?.ProfileImage;
                    // Example: a stored image of zero bytes becomes null, same as no image.
                    CurrentUserProfileImageBytes = bytes is { Length: > 0 } ? bytes : null;
                });
            }
            catch (Exception ex)
            {
                // 읽기 오류는 표시를 바꾸지 않는다.
                Log.Debug("[AppState] 프로필 아바타 갱신 실패 — 그대로 code={Code}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Derived from the current screen: the progress screen is a LogoutProcessingViewModel.
        /// </summary>
        public bool IsAccountDeletionInProgress => CurrentScreen is LogoutProcessingViewModel;

        /// <summary>계정 삭제 중의 진행 화면을 띄운다.</summary>
        internal void BeginAccountDeletionScreen()
        {
            // A repeated start event while the progress screen is up does not replace it.
            if (IsAccountDeletionInProgress) return;
            var vm = new LogoutProcessingViewModel();
            CurrentScreen = vm;
            // Start is called after the screen is current, so the view is bound to this instance
            // when progress begins.
            vm.Start();
            Log.Information("[AppState] 계정 삭제 진행 화면");
        }

        /// <summary>삭제 실패 통지 — 진행 화면을 닫고 메인으로, 메인으로 갈 수 없으면 온보딩으로 보낸다.</summary>
        internal void OnAccountDeletionFailed()
        {
            if (CurrentScreen is not LogoutProcessingViewModel vm) return;
            // The failure is reported to the progress screen as Complete with zero leftovers and
            // no lost retry before leaving it.
            vm.Complete(0, false);
            // 메인부터 시도한다. 메인이 화면으로 서지 못하면 온보딩으로 폴백한다(진행 화면에 갇히지 않게).
            try { GoToMain(); }
            catch (Exception ex)
            {
                Log.Warning("[AppState] 삭제 실패 — 메인으로 못 감({Kind})", ex.GetType().Name);
            }

            // Checked after GoToMain because the gate or an exception can leave the progress
            // screen current; onboarding is reached without the gate.
            if (IsAccountDeletionInProgress)
            {
                Log.Warning("[AppState] 삭제 실패 — 메인이 막혀 온보딩으로(진행 화면에 갇히지 않게)");
                GoToOnboarding();
            }
            Log.Information("[AppState] 계정 삭제 실패 — 진행 화면 닫음 screen={Screen}", CurrentScreenName);
        }

        /// <summary>삭제 완료 통지 — 진행 화면이 떠 있으면 결과로 바꾼다. 갈 곳은 재기동이 맡는다.</summary>
        internal void OnAccountDeletionCompleted(int leftoverItems = 0, bool retryLost = false)
        {
            // Only updates the progress screen; no navigation happens here.
            if (CurrentScreen is LogoutProcessingViewModel vm) { vm.Complete(leftoverItems, retryLost); return; }
            Log.Information("[AppState] 계정 삭제 완료 신호 — 진행 화면 없음 screen={Screen}(재기동은 엔진이 한다)", CurrentScreenName);
        }

        private void OnSessionExpired(SessionExpired evt)
        {
            // FullReset from the event selects between the full reset and the session-ended paths
            // in RouteToOnboarding.
            UiThread.Run(() => RouteToOnboarding(evt.FullReset));
        }

        /// <summary>세션 끝 알림의 사유별 안내 문구 키. null = 알림을 생략한다(알 수 없는 사유).</summary>
        internal static string? SessionEndNoticeKey(string? reason) => reason switch
        {
            "SESSION_IDLE" => "session.end.idle",
            "SESSION_MAX_AGE" => "session.end.maxAge",
            "SESSION_REUSED" or "WS_TAKEN_OVER" => "session.end.usedElsewhere",
            _ => null,
        };

        /// <summary>
        /// Order: close compose, clear pending reports, reset onboarding, drop the session flag,
        /// update tutorial state, then either keep the deletion screen or notify AuthFlowManager
        /// and route to onboarding.
        /// </summary>
        private void RouteToOnboarding(bool fullReset)
        {
            // 세션이 끝나면 열린 작성 창을 강제로 닫는다 — 다음 사용자가 이전 사용자의 작성 창에 남지 않게.
            DismissComposeOverlay();

            // 보내지 못한 보고 카드는 다른 계정의 이력이다 — 비운다.
            try { PendingReports.Reset(); }
            catch (Exception ex) { Log.Warning("[AppState] 보내지 못한 보고 카드 정리 실패 — {Error}", ex.GetType().Name); }

            // Receives the inverse of fullReset.
            OnboardingStateManager.Shared.Reset(!fullReset);
            // 다음 인증 성공 전까지 내려 둔다 — 인증 성공 시 LoginCompleted가 다시 올린다.
            EverHadSession = false;

            // 튜토리얼 진행: 전체 초기화면 단계를 되돌리고, 그 밖의 만료는 이력을 보존한다.
            try
            {
                var tutorial = CanvasTutorialStateManager.Shared;
                // A full reset resets the tutorial phase without keeping completion; other
                // expiries call MarkSessionEnded.
                if (fullReset) tutorial.ResetTutorialPhase(preserveCompletion: false);
                else tutorial.MarkSessionEnded();
            }
            catch (Exception ex) { Log.Warning(ex, "[AppState] 캔버스 튜토리얼 세션 정리 실패"); }

            // During account deletion the progress screen stays; only the logging-out suppression
            // is released.
            if (IsAccountDeletionInProgress)
            {
                // 계정 삭제 중의 세션 종료는 진행 화면을 지우지 않고 로그아웃 억제만 푼다 — 재기동이 마무리한다.
                try { AppErrorSender.IsLoggingOut = false; }
                catch (Exception ex) { Log.Debug("[AppState] 로그아웃 억제 해제 실패 — {Kind}", ex.GetType().Name); }
                Log.Information("[AppState] 계정 삭제 진행 중 — 화면 전환 생략(재기동까지 진행 화면 유지) fullReset={Reset}", fullReset);
                return;
            }

            try
            {
                // A full reset is reported as a server-forced logout; any other expiry is reported
                // as session invalidation.
                if (fullReset) AuthFlowManager.Shared.HandleLogoutRequested(LogoutTrigger.ServerForced);
                else AuthFlowManager.Shared.HandleSessionInvalidated();
            }
            catch (Exception ex) { Log.Warning(ex, "[AppState] AuthFlow 세션 무효/로그아웃 통지 실패"); }

            try { AppErrorSender.IsLoggingOut = false; } catch (Exception ex) { Log.Debug("[AppState] 로그아웃 억제 플래그 해제 실패 code={Code}", ex.GetType().Name); }
            // Onboarding is entered directly, without the gate, unless it is already current.
            if (CurrentScreen is not OnboardingViewModel)
                GoToOnboarding();
            Log.Information("[AppState] Session expired → onboarding (fullReset={Reset}, page={Page})",
                fullReset, OnboardingStateManager.Shared.CurrentPage);
        }

        /// <summary>
        /// After initialization, Main is requested only when the session already has a user email;
        /// the request still passes the gate.
        /// </summary>
        public void MarkInitialized()
        {
            Initialized = true;
            if (!string.IsNullOrEmpty(_session.CurrentUserEmail))
                GoToMain();
        }

        /// <summary>
        /// Ungated: onboarding is a fallback and reset target, so FlowGate cannot hold the user on
        /// another screen.
        /// </summary>
        public void GoToOnboarding()
        {
            CurrentScreen = _services.GetRequiredService<OnboardingViewModel>();
        }

        public void GoToMain()
        {
            // Each GoTo* method names the gate action it needs; several screens share OpenOther,
            // so one allowance opens all of them.
            RouteTo(TutorialUIAction.OpenMainUI, () => { CurrentScreen = _services.GetRequiredService<MainUIViewModel>(); });
        }

        public void GoToAIPersona()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<AIPersonaViewModel>(); });
        }

        public void GoToWorkflow()
        {
            RouteTo(TutorialUIAction.OpenAgent, () => { CurrentScreen = _services.GetRequiredService<WorkflowContainerViewModel>(); });
        }

        public void GoToNetworkCanvas()
        {
            RouteTo(TutorialUIAction.OpenNetwork, () => { CurrentScreen = _services.GetRequiredService<NetworkCanvasViewModel>(); });
        }

        public void GoToCalendar()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<CalendarViewModel>(); });
        }

        /// <summary>
        /// Ungated and does not record an origin, so CloseEmailDetail after this entry falls back
        /// to Main unless an earlier origin remains.
        /// </summary>
        public void GoToEmailControl()
        {
            var emailControl = _services.GetRequiredService<EmailControlViewModel>();
            emailControl.WorkspaceMode = WorkspaceMode.Read;
            CurrentScreen = emailControl;
        }

        public void GoToSettings()
        {
            RouteTo(TutorialUIAction.OpenSettings, () => { CurrentScreen = _services.GetRequiredService<SettingsViewModel>(); });
        }

        public void GoToInsights()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<InsightsViewModel>(); });
        }

        public void GoToPlan()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<PlanViewModel>(); });
        }

        public void GoToPriorityStack()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<PriorityStackViewModel>(); });
        }

        public void GoToCrew()
        {
            RouteTo(TutorialUIAction.OpenOther, () => { CurrentScreen = _services.GetRequiredService<CrewViewModel>(); });
        }

        /// <summary>허용 동작에 따른 라우팅 관문. FlowGate가 허용하지 않는 동작이면 화면을 바꾸지 않는다.
        /// 게이트를 읽지 못하면 그대로 통과한다(fail-open).</summary>
        private void RouteTo(TutorialUIAction action, Action apply, [System.Runtime.CompilerServices.CallerMemberName] string go = "")
        {
            // Skipped entirely while RouteBypassingGate is on the stack; go holds the calling
            // GoTo* name from CallerMemberName for the logs.
            if (!_bypassFlowGate)
            {
            try
            {
                var allowed = FlowGate.CurrentAllowedActions;
                // A disallowed action leaves CurrentScreen unchanged and only logs the phase
                // description.
                if (!allowed.Contains(action))
                {
                    Log.Information("[Route] 차단 {Go} action={Action} — {Phase}",
                        go, action, FlowGate.CurrentPhaseDescription);
                    return;
                }

                Log.Information(
                    "[Route] 통과 {Go} action={Action} — {Phase} allowed=[{Allowed}]",
                    go, action, FlowGate.CurrentPhaseDescription, string.Join(",", allowed));
            }
            catch (Exception ex) // fail-open
            {
                // Any exception while reading the gate lets the route through.
                Log.Warning("[Route] 게이트 조회 실패 — 그대로 통과 {Go} action={Action} ({Kind})",
                    go, action, ex.GetType().Name);
            }
            }
            else Log.Debug("[Route] 게이트 우회(온보딩 · 튜토리얼 라우팅) {Go} action={Action}", go, action);

            // Runs when allowed, when the gate read failed, or when bypassed.
            apply();
        }

        /// <summary>온보딩·튜토리얼 라우팅처럼 원장이 요청한 전환에서만 게이트를 건너뛴다.</summary>
        private void RouteBypassingGate(Action go)
        {
            // The flag is restored in finally even if go throws; RouteTo calls made synchronously
            // inside go are bypassed as well.
            _bypassFlowGate = true;
            try { go(); }
            finally { _bypassFlowGate = false; }
        }

        /// <summary>
        /// Set and cleared only by RouteBypassingGate.
        /// </summary>
        private bool _bypassFlowGate;

        /// <summary>계정 보안 알림의 종류별 안내 문구 키. null은 알림을 생략한다(모르는 종류).</summary>
        internal static string? AccountNoticeKey(string? kind) => kind switch
        {
            "login_linked_mailbox" => "account.notice.loginLinkedMailbox",
            "login_linked_mailbox_refused" => "account.notice.loginRefused",
            "identity_attached" => "account.notice.identityAttached",
            "new_login" => "account.notice.newLogin",
            _ => null
        };

        /// <summary>계정 연동 실패 사유를 안내로 번역한다. null은 알림을 생략한다:
        /// 미지원 도메인 사유는 UnsupportedEmailDomain 알림이 대신한다.</summary>
        internal static string? LinkFailedMessage(string? reason, string targetEmail, string actualEmail, Func<string, object[], string> l)
        {
            // An empty reason counts as "email_mismatch". Example: mismatch with target a@x and
            // actual b@x gives the accountMismatch text with (b@x, a@x); if either email is empty
            // it falls to the generic accountLinkFailed text.
            var key = string.IsNullOrEmpty(reason) ? "email_mismatch" : reason;
            // A null return tells the caller to skip the toast because UnsupportedEmailDomain
            // shows its own.
            if (key == "unsupported_domain") return null;
            if (key == "email_mismatch" && !string.IsNullOrEmpty(targetEmail) && !string.IsNullOrEmpty(actualEmail))
                return l("warning.accountMismatch", new object[] { actualEmail, targetEmail });
            // The remaining known reasons map to their own keys; any unrecognized reason uses the
            // generic failure text.
            if (key == "access_denied") return l("warning.accountLinkCanceled", Array.Empty<object>());
            if (key == "invalid_state") return l("warning.accountLinkExpired", Array.Empty<object>());
            if (key == "session_expired") return l("warning.accountLinkSessionExpired", Array.Empty<object>());
            return l("warning.accountLinkFailed", Array.Empty<object>());
        }

        /// <summary>
        /// Filtered messages change nothing, not even ErrorMessage.
        /// </summary>
        public void Present(ErrorUIPresentation model)
        {
            // 이미 처리된 삭제·이동 같은 무동작 겹침은 표면에 닿기 전에 거른다.
            if (IsIdempotentNoopCollision(model))
            {
                Log.Verbose("[UI] Suppressed idempotent/no-op alert: {Msg}", model.Message);
                return;
            }

            // Modal replaces any current modal; Toast and Overlay update GlobalAlert and raise
            // ToastRequested; any other surface only updates ErrorMessage below.
            switch (model.Surface)
            {
                case ErrorUISurface.Modal:
                    ModalPresentation = model;
                    break;
                case ErrorUISurface.Toast:
                case ErrorUISurface.Overlay:
                    GlobalAlert = model.Message;
                    // Set only when the model is reportable and has a code; finally clears it even
                    // if a handler throws.
                    t_presentingReportCode = (model.Reportable && model.Code is { } mc) ? ErrorCodes.Wire(mc) : null;
                    try { ToastRequested?.Invoke(this, model); }
                    finally { t_presentingReportCode = null; }
                    break;
            }

            // The tooltip wins over the message, so the error text can differ from what the toast
            // showed.
            ErrorMessage = model.Tooltip ?? model.Message;
        }

        /// <summary>삭제·이동이 겹쳐 서비스가 돌려준 "이미 처리"·"못 찾음"·무동작 문구는 표면에 올리지 않는다.
        /// 메시지는 서비스가 내려준 문구라 어구로만 가른다.</summary>
        private static bool IsIdempotentNoopCollision(ErrorUIPresentation model)
        {
            // Matching is case-insensitive on fixed phrases. Example: "Message already in trash"
            // and "UID not found during move" are suppressed; "not found" alone without trash,
            // delete or move is shown.
            var msg = model.Message.ToLowerInvariant();
            { // 이미 삭제됨
                if (msg.Contains("already")
                    && (msg.Contains("deleted") || msg.Contains("trashed") || msg.Contains("in trash")))
                    return true;
            }
            { // 못 찾음
                if ((msg.Contains("not found") || msg.Contains("no such message") || msg.Contains("uid"))
                    && (msg.Contains("trash") || msg.Contains("delete") || msg.Contains("move")))
                    return true;
            }
            { // 무동작 겹침
                if (msg.Contains("noop")
                    && (msg.Contains("collision") || msg.Contains("idempot")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The sync view is shown only for a newly linked account after authentication has reached
        /// Completed; links during sign-in or re-links of known accounts skip it.
        /// </summary>
        internal static bool ShouldShowAdditionalAccountSync(bool isNewAccount, AuthPhase phase)
            => isNewAccount && phase == AuthPhase.Completed;
    }
}

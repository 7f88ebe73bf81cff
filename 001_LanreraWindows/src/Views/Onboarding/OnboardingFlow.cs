using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>
/// OnboardingFlow — onboarding/device-check page branching (Swift parity, port of
/// Lanrera-macOS Application/OnboardingFlow.swift). It decides which Setup page to enter given
/// the [AuthState] persisted by [OnboardingDB.Shared] (a single owner).
///
/// Flow:
///   LaunchView
///     ├ NOT_READY        → (pre-install) → if the page record exists, resume that page / otherwise WelcomeView
///     ├ READY_FOR_VERIFY → Setup.EmailIntegrationView
///     ├ VERIFIED         → Setup.DeviceCheckView → HeaderSyncView → (main)
///     └ ACTIVE           → (main)
///
/// On Windows it also notifies a phase-change event via [AuthFlowManager] (the Window shell
/// re-resolves the page — the port of the Swift active-phase withObservationTracking).
/// The setup pages are in the desktop project (which references this library), so the navigation
/// targets broker the control through DI — the same pattern as the rest of the presentation layer.
/// </summary>
public static class OnboardingFlow
{
    #region Service broker / event

    private static T? Service<T>() where T : class
    {
        // Null Provider or an unregistered type gives null; a throwing resolve is logged at debug
        // level and also gives null, so every caller must handle a missing service.
        try { return AppServices.Provider?.GetService(typeof(T)) as T; }
        catch (Exception ex)
        {
            Log.Debug(ex, "[OnboardingFlow] 서비스 해석 실패 type={Type} — 무동작", typeof(T).Name);
            return null;
        }
    }

    /// <summary>
    /// Delivers an onboarding/device-check lifecycle event from the presentation layer to the native shell.
    /// </summary>
    /// <param name="ev">Lifecycle event.</param>
    /// <remarks>
    /// The shell runs the matching transition (set the auth phase, notify completion) in
    /// its own layer. A failure is swallowed — a notification glitch must not block the user.
    /// </remarks>
    private static void Notify(AuthFlowEvent ev)
    {
        // Notification failures are logged only and never reach the caller.
        try { AuthFlowManager.Shared.Notify(ev); }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] Notify({Event}) 실패", ev);
        }
    }

    /// <summary>
    /// Notifies the shell that login completed.
    /// </summary>
    public static void NotifyLoginCompleted() => Notify(AuthFlowEvent.DidCompleteLogin);

    /// <summary>
    /// Notifies the setup phase that an additional account was added — the setup shell then
    /// opens the email-integration page again to collect that account's mail consent. Unlike
    /// <see cref="NotifyLoginCompleted"/> this doesn't advance the flow, it only re-opens it.
    /// </summary>
    public static void NotifyIntegratedAccount() => Notify(AuthFlowEvent.DidIntegrateAccount);

    /// <summary>
    /// Notifies the shell that the current unified policy was accepted from onboarding.
    /// </summary>
    public static void NotifyPolicyAccepted() => Notify(AuthFlowEvent.DidAcceptPolicy);

    #endregion

    #region MAC consent (§1.1 parity)

    public static string ConsentHeaderText => AppCopy.L("consent.onboardingHeader");

    public static string ConsentNoteText => AppCopy.L("consent.onboardingNote");

    /// <summary>The AI mail drafting consent copy (title + body text).</summary>
    public static (string Title, string Body) AiMailConsentCopy => (
        ConsentPrompt.TitleOf(ConsentItem.AiMail),
        ConsentPrompt.SummaryOf(ConsentItem.AiMail));

    /// <summary>The org suggestion consent copy.</summary>
    public static (string Title, string Body) OrgSuggestConsentCopy => (
        ConsentPrompt.TitleOf(ConsentItem.OrgSuggest),
        ConsentPrompt.SummaryOf(ConsentItem.OrgSuggest));

    /// <summary>The writing style consent copy.</summary>
    public static (string Title, string Body) WritingStyleConsentCopy => (
        ConsentPrompt.TitleOf(ConsentItem.WritingStyle),
        ConsentPrompt.SummaryOf(ConsentItem.WritingStyle));

    /// <summary>Declaratory consent states → the three toggles (default false).</summary>
    public static (bool AiMail, bool OrgSuggest, bool WritingStyle) ConsentsGranted => (
        ConsentPrompt.IsGranted(ConsentItem.AiMail),
        ConsentPrompt.IsGranted(ConsentItem.OrgSuggest),
        ConsentPrompt.IsGranted(ConsentItem.WritingStyle));

    /// <summary>Stores all three consents as declaratory at once (from the login screen).</summary>
    /// <remarks>
    /// Best-effort: an unauthenticated state only keeps the local record and no server write;
    /// never blocks the pass-to-main flow.
    /// </remarks>
    public static Task<bool> SaveConsentsAsync(bool aiMail, bool orgSuggest, bool writingStyle) =>
        ConsentPrompt.GrantFromOnboardingAsync(aiMail, orgSuggest, writingStyle);

    /// <summary>
    /// Copy for the required connected-service retention notice on the guide page — shown
    /// every time, re-shown on the next run until agreed (server <c>retention_period</c>).
    /// </summary>
    public static (string Title, string Body) RetentionConsentCopy => (
        ConsentPrompt.TitleOf(ConsentItem.AccountRetention),
        ConsentPrompt.SummaryOf(ConsentItem.AccountRetention));

    /// <summary>
    /// Required consent for those aged 14 or over. The state is restored in the
    /// account-integration step after the user signs in again.
    /// </summary>
    public static (string Title, string Body) Age14ConsentCopy => (
        ConsentPrompt.TitleOf(ConsentItem.Age14),
        ConsentPrompt.SummaryOf(ConsentItem.Age14));

    /// <summary>Both required consent states after restore; the guide stays closed until both are true.</summary>
    public static (bool Retention, bool Age14) RequiredConsentsGranted => (
        ConsentPrompt.IsGranted(ConsentItem.AccountRetention),
        ConsentPrompt.IsGranted(ConsentItem.Age14));

    /// <summary>
    /// Whether to enable the guide page continue action: continuation only when both required
    /// checkboxes (retention notice + age 14 or over) are checked.
    /// </summary>
    public static bool CanContinue(bool retentionChecked, bool age14Checked) =>
        ConsentPrompt.CanContinueOnboarding(retentionChecked, age14Checked);

    /// <summary>
    /// Stores both required consents at once on the guide page continue and keeps passing only
    /// when the server receipt succeeds; does not cross the recipient gate.
    /// </summary>
    public static Task<bool> PassRequiredConsentsAsync(
        bool retentionChecked, bool age14Checked) =>
        ConsentPrompt.PassRequiredFromOnboardingAsync(retentionChecked, age14Checked);

    #endregion

    #region First-sync wait

    /// <summary>Notifies the Native shell that the initial mail sync has completed (phase → active).</summary>
    /// <remarks>
    /// The shell switches to the active phase and, in the shell layer, the onboarding
    /// watcher opens the main window. The presentation layer passes the event only —
    /// no window control.
    /// </remarks>
    public static void NotifyInitialSyncCompleted() => Notify(AuthFlowEvent.DidCompleteInitialSync);

    /// <summary>
    /// Calls <paramref name="onChanged"/> whenever the auth phase changes.
    /// </summary>
    /// <returns>
    /// An unsubscriber (disposing it removes the handler).
    /// </returns>
    public static IDisposable WatchPhase(Action onChanged)
    {
        // The delegate is kept in a local so that the same instance is removed on dispose; a fresh
        // lambda would not match and would stay subscribed.
        Action<AuthPhase> handler = _ => onChanged();
        AuthFlowManager.Shared.PhaseChanged += handler;
        return new Unsubscriber(() => AuthFlowManager.Shared.PhaseChanged -= handler);
    }

    #endregion

    #region Device-check state / entry decision (charter §7.2)
    // Device-check state / entry decision. The state lives in OnboardingStateManager.

    /// <summary>
    /// The device-check page number — to resume here if closed mid-check.
    /// </summary>
    public static int CurrentPage
    {
        get => OnboardingStateManager.Shared.CurrentPage;
        set => OnboardingStateManager.Shared.CurrentPage = value;
    }

    /// <summary>Whether this is the first device (from the latest check result). Consumed with <see cref="NeedsEmailIntegration" />.</summary>
    public static bool IsFirstDevice => OnboardingStateManager.Shared.IsFirstDevice;

    /// <summary>
    /// Whether this device still needs an email integration page (from the latest check result).
    /// </summary>
    public static bool NeedsEmailIntegration => OnboardingStateManager.Shared.NeedsEmailIntegration;

    /// <summary>
    /// Marks the first-setup completion state. Called by the main-entry action.
    /// </summary>
    public static void MarkCompleted()
    {
        // Logs the page before marking, so the line shows where the user was when setup ended.
        Log.Information("[OnboardingFlow] 온보딩 완료 기록 page={Page}", OnboardingStateManager.Shared.CurrentPage);
        OnboardingStateManager.Shared.MarkOnboardingCompleted();
    }

    /// <summary>
    /// Watches a change in the device-check resume page. Transitions requested on the device-check
    /// page (email integration add / error recovery) don't call <see cref="MarkCompleted"/> but
    /// update <see cref="CurrentPage"/> → the origin page must respond, else an orphan page
    /// remains.
    /// </summary>
    public static IDisposable WatchPage(Action onChanged)
    {
        var state = OnboardingStateManager.Shared;
        // Stored in a local for the same reason: removal needs the exact delegate that was added.
        System.ComponentModel.PropertyChangedEventHandler handler = (_, e) =>
        {
            // Every other property change on the state manager is ignored.
            if (IsPageChange(e.PropertyName)) onChanged();
        };
        state.PropertyChanged += handler;
        // Detaches from the instance captured at subscribe time, even if Shared is replaced later.
        return new Unsubscriber(() => state.PropertyChanged -= handler);
    }

    /// <summary>
    /// Whether the <see cref="OnboardingStateManager"/> change is <see cref="CurrentPage"/>
    /// (the origin page watches only this).
    /// </summary>
    public static bool IsPageChange(string? propertyName) => propertyName == nameof(OnboardingStateManager.CurrentPage);

    /// <summary>
    /// Records the device-check result (the source of truth for <see cref="IsFirstDevice"/> and
    /// <see cref="NeedsEmailIntegration"/>).
    /// </summary>
    public static void RecordDeviceCheck(bool isFirstDevice, bool needsEmailIntegration)
    {
        var state = OnboardingStateManager.Shared;
        state.IsFirstDevice = isFirstDevice;
        state.NeedsEmailIntegration = needsEmailIntegration;
    }

    /// <summary>
    /// Notifies that the device check succeeded, as a first or an existing device.
    /// </summary>
    public static void NotifyDeviceChecked(bool isFirstDevice) =>
        Notify(isFirstDevice ? AuthFlowEvent.DidCheckDeviceFirst : AuthFlowEvent.DidCheckDeviceReturning);

    /// <summary>Subtitle after the device check succeeds (first vs existing).</summary>
    public static string DeviceCheckSuccessSubtitle(bool? isFirst) =>
        AppCopy.L(DeviceCheckSubtitleKey(isFirst));

    /// <summary>Key for the localized device-check subtitle.</summary>
    internal static string DeviceCheckSubtitleKey(bool? isFirst) =>
        isFirst == true ? "device.startingLanrera" : "device.loadingExisting";

    /// <summary>
    /// Runs once after the device-check side effects: fixes the result then notifies the
    /// phase-change event (first device → <c>DidCheckFirstDevice</c>, existing →
    /// <c>DidCheckExistingDevice</c>). Routes to the mail integration page only for an existing
    /// device without integrated accounts (else <c>NeedsEmailIntegration==false</c> and there's
    /// no redirect).
    /// </summary>
    /// <param name="isFirst">First-device judgment (null = undetermined).</param>
    /// <remarks>
    /// On an undetermined result this is labeled as a first device.
    /// </remarks>
    public static async Task FinishDeviceCheckAsync(bool? isFirst)
    {
        // Reported before the branch turns null into true, so the log and sensor still see that
        // the server gave no answer.
        if (isFirst == null) ReportDeviceCheckUndetermined();

        // Null falls to the first-device path — a safe stop (thorough integration) rather than a lost landing.
        var isFirstDevice = IsFirstDeviceBranch(isFirst);
        // Integration is asked only of an existing device; a first device always records
        // needs=false here. A null count (no UserManager or lookup failure) counts as zero, so an
        // existing device with an unknown count still gets the integration page.
        bool needs = !isFirstDevice && NeedsEmailIntegrationFor(await LinkedCountAsync());

        // Recorded before notifying, so a shell that re-resolves the page on the event reads the
        // new IsFirstDevice and NeedsEmailIntegration values.
        RecordDeviceCheck(isFirstDevice, needs);
        Log.Information("[OnboardingFlow] 기기 확인 끝 firstDevice={First} needsIntegration={Needs} undetermined={Undetermined}",
            isFirstDevice, needs, isFirst == null);

        // Exactly one of the two device-check events is sent per call; a null result sends
        // DidCheckFirstDevice.
        NotifyDeviceChecked(isFirstDevice);
    }

    /// <summary>
    /// Whether the first-device branch is taken given the device-check result.
    /// Null (undetermined) follows the first-device path. Only <see langword="false"/>
    /// (verified as an existing device) goes to the existing-device landing.
    /// </summary>
    internal static bool IsFirstDeviceBranch(bool? isFirst) => isFirst is not false;

    /// <summary>
    /// Whether integration setup is added given the integrated-account count: true for
    /// 0 accounts or an unknown count (null, treated like 0).
    /// </summary>
    internal static bool NeedsEmailIntegrationFor(int? linkedCount) =>
        linkedCount is null or 0;

    /// <summary>
    /// Reports that the server first-device judgment was null (undetermined) and the flow
    /// continues as a first device. Meant to be called only on the null branch. Wrapped so a
    /// reporting hiccup never blocks the screen.
    /// </summary>
    public static void ReportDeviceCheckUndetermined()
    {
        Log.Warning("[OnboardingFlow] 기기 확인 판정 공백(null) — 최초 기기 길(메일 연동)로 진행");
        try
        {
            // The sensor is given empty or null detail fields; only the reason tag says the device
            // check gave no answer.
            SensorHub.Escalate(
                ErrorCode.Onboarding_DeviceCheckError,
                "Onboarding:DeviceCheck",
                "DeviceCheckView",
                "",
                ErrorLevel.Warn,
                null,
                null,
                null,
                new Dictionary<string, string> { ["reason"] = "최초 사용 여부 확인 실패" });
        }
        catch (Exception ex) { Log.Debug(ex, "[OnboardingFlow] 기기 확인 판정 공백 보고 실패 — 무시(진단 실패가 화면을 막지 않는다)"); }
    }

    /// <summary>Records wizard screen entry (parity to Swift <c>RoutingUISensor.mark(.Onboarding, step)</c>).</summary>
    /// <param name="step">Step name (Welcome/Connect/Consent).</param>
    /// <remarks>
    /// Never throws. The <c>Onboarding:</c> prefix disambiguates the name, e.g.
    /// <c>Onboarding:Consent</c>.
    /// </remarks>
    public static void MarkOnboardingScreen(string step)
    {
        // The "Onboarding:" prefix is always added here, so callers pass only the step name, for
        // example "Consent".
        try { RoutingUISensor.Shared.Mark($"Onboarding:{step}"); }
        catch (Exception ex) { Log.Debug(ex, "[OnboardingFlow] 화면 진입 기록 실패 — 무시 step={Step}", step); }
    }

    /// <summary>First-device check (the server device result). On failure logs and returns null.</summary>
    public static async Task<bool?> IsFirstDeviceAsync()
    {
        try
        {
            // A missing AuthManager gives null, which FinishDeviceCheckAsync treats as the
            // first-device path.
            if (Service<AuthManager>() is not { } auth) return null;
            return await auth.CheckDeviceAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 기기 확인 실패 — 최초로 가정");
            return null;
        }
    }
    #endregion

    #region Header sync completion

    /// <summary>
    /// Whether header sync is complete for *all* integrated accounts. If any account is
    /// unsynced, there are no accounts, or the lookup fails, this conservatively says incomplete.
    /// </summary>
    public static async Task<bool> AllHeaderSyncCompletedAsync()
    {
        try
        {
            if (Service<UserManager>() is not { } users || Service<SyncStateManager>() is not { } sync)
                return false;
            var accounts = await users.GetLinkedEmailsAsync();
            // Zero linked accounts counts as incomplete, so the sync page stays up until at least
            // one account exists.
            if (accounts.Count == 0) return false;
            foreach (var acc in accounts)
            {
                // Accounts with an empty email are skipped, so they never hold back completion.
                if (!string.IsNullOrEmpty(acc.Email) && !sync.HasHeaderSyncCompleted(acc.Email))
                    return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 헤더 동기화 완료 판정 실패 code={Code} — 동기화 화면을 보인다", ActionLog.Code(ex));
            return false;
        }
    }

    /// <summary>Whether header sync has completed for the given account.</summary>
    public static bool HasHeaderSyncCompleted(string email)
    {
        try { return Service<SyncStateManager>() is { } s && s.HasHeaderSyncCompleted(email); }
        catch (Exception ex)
        {
            Log.Debug(ex, "[OnboardingFlow] 헤더 동기화 확인 실패 — false");
            return false;
        }
    }

    /// <summary>
    /// Creates a tracker of a newly added account's sync progress for the sync UI.
    /// </summary>
    public static AdditionalAccountSyncTracker CreateAdditionalAccountSyncTracker(string email)
    {
        var sync = Service<SyncStateManager>();
        var emails = Service<IEmailRepository>();
        return new AdditionalAccountSyncTracker(
            email,
            headerDone: sync is null
                ? _ => false
                : e => sync.HasAllMailHeaderSyncCompleted(e),
            count: emails is null
                ? (_, _) => Task.FromResult<int?>(null)
                : async (e, ct) => await emails.CountForAccountAsync(e, ct)
        );
    }

    #endregion

    #region First sync wait

    /// <summary>
    /// Whether the first sync has completed. Null = sync not wired
    /// (<see cref="IMAPSyncCoordinator"/> absent, or the read failed).
    /// </summary>
    public static bool? DidCompleteInitialSync()
    {
        // Null is kept apart from false so callers can tell "sync not wired" from "not finished".
        try { return Service<IMAPSyncCoordinator>() is { } s ? s.DidCompleteInitialSync : null; }
        catch (Exception ex)
        {
            Log.Debug(ex, "[OnboardingFlow] 최초 동기화 확인 실패 — null(폴링 안 함)");
            return null;
        }
    }

    /// <summary>First-sync waiter (the completion source judgment shared with main-window auto-open).</summary>
    public static InitialSyncWaiter CreateInitialSyncWaiter() => new(
        isComplete: async _ =>
        {
            // Either source is enough: the coordinator flag, or every linked account reporting
            // header sync done. A null coordinator answer counts as not done, and the header check
            // decides.
            bool coordDone = DidCompleteInitialSync() == true;
            return coordDone || await AllHeaderSyncCompletedAsync();
        },
        linkedCount: async ct =>
        {
            // null count = unknown (user gone / lookup failed) = isComplete decides, not wait.
            if (Service<UserManager>() is not { } users) return null;
            // Returns the raw count, so zero stays zero; only a missing UserManager or a failed
            // lookup gives null.
            try { return (await users.GetLinkedEmailsAsync(ct)).Count; }
            catch (Exception ex)
            {
                Log.Warning("[OnboardingFlow] 연동 계정 수 조회 실패 code={Code} — 모름(실패로 보지 않는다)", ActionLog.Code(ex));
                return null;
            }
        });

    /// <summary>
    /// Asks for a first-sync re-trigger (the sync page's failure button): starts a new initial
    /// sync round via the sync coordinator; if the coordinator is absent nothing is started.
    /// Fire-and-forget.
    /// </summary>
    public static void RequestInitialSync()
    {
        var coord = Service<IMAPSyncCoordinator>();
        // With no coordinator nothing is started; the caller's next completion check decides.
        if (coord is null)
        {
            Log.Warning("[OnboardingFlow] 첫 동기화 재요청 — 코디네이터 없음, 판정만 다시 본다");
            return;
        }
        // The result is discarded; failures inside are only logged, so nothing from the retry
        // reaches the caller.
        _ = Task.Run(async () =>
        {
            try
            {
                var started = await coord.StartInitialSyncAsync();
                Log.Information("[OnboardingFlow] 첫 동기화 재요청 started={Started}", started);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[OnboardingFlow] 첫 동기화 재요청 실패 code={Code}", ActionLog.Code(ex));
            }
        });
    }

    /// <summary>
    /// Records a login failure with the auth-session sensor. A reporting failure is swallowed.
    /// </summary>
    public static void ReportLoginFailure(string where, string area, Exception ex)
    {
        try { AuthSessionSensor.LoginFailure(where, area, ex); }
        catch (Exception e) { Log.Debug(e, "[OnboardingFlow] 로그인 실패 센서 기록 실패 — 무시(진단 실패가 화면을 막지 않는다) where={Where}", where); }
    }
    #endregion

    #region Telemetry consent

    /// <summary>
    /// "No crash-report collection" intent, in line with the setup screen: besides not sending
    /// <i>new</i> reports, discard reports <i>already accumulated</i> in the buffer so they
    /// can't be sent after already declining.
    /// </summary>
    /// <remarks>
    /// Called only on the decline (false) path of <see cref="SetTelemetryConsent"/>.
    /// Errors are swallowed best-effort and don't block the decline flow.
    /// </remarks>
    public static void PurgeTelemetryBuffers()
    {
        try
        {
            AppErrorSender.PurgeAllBuffers();
            Log.Information("[OnboardingFlow] 텔레메트리 동의 해제 → 버퍼 폐기");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 텔레메트리 버퍼 폐기 실패 code={Code} — 쌓인 버퍼가 남을 수 있다", ActionLog.Code(ex));
        }
    }

    /// <summary>
    /// The settings file that carries the crash-report stance.
    /// </summary>
    private static string ConsentPath => TelemetryRuntime.ConsentFilePath;

    /// <summary>
    /// The on-screen toggle for the crash-report-collection stance. Null = undetermined
    /// (no setup yet → default ON).
    /// </summary>
    /// <remarks>
    /// The screen's toggle must show what the runtime does: absent = undetermined,
    /// a number = the stance (&gt;0 on), <b>anything else = off</b>; a read failure is off too.
    /// </remarks>
    public static bool? ReadTelemetryConsentForScreen()
    {
        var path = ConsentPath;
        try
        {
            // No file means no choice has been made yet; the screen shows that as null, not as
            // off.
            if (!File.Exists(path)) return null;
            var raw = File.ReadAllText(path).Trim();
            // TryParse uses the current culture, so "1" reads as 1 and "0" as 0. Any parsed value
            // above zero (for example 0.5) means on; zero or a negative value means off.
            if (double.TryParse(raw, out var d)) return d > 0;   // runtime grammar: >0 on, 0 off
            Log.Warning("[OnboardingFlow] 텔레메트리 동의 기록 손상 len={Len} — 런타임과 같이 거절(화면도 꺼짐)", raw.Length);
            // Text that does not parse is shown as off and is never rewritten here; only
            // SetTelemetryConsent changes the file.
            return false;                                        // unreadable stance = OFF, as runtime
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 텔레메트리 동의 기록 읽기 실패 code={Code} — 런타임과 같이 거절(화면도 꺼짐)", ActionLog.Code(ex));
            return false;                                        // unreadable stance = OFF, as runtime
        }
    }

    /// <summary>
    /// The setup-screen telemetry consent record (crash-report collection).
    /// </summary>
    /// <param name="granted">Consent.</param>
    /// <param name="where">Call site (only for log disambiguation).</param>
    /// <returns>Whether the state value was recorded.</returns>
    /// <remarks>
    /// Wrapped in try: if the write fails, the result is false, the caller keeps the previous
    /// screen state, and the failure is logged. On decline the buffers are purged regardless.
    /// </remarks>
    public static bool SetTelemetryConsent(bool granted, string where)
    {
        bool saved = false;
        try
        {
            // Any exception from the write skips saved = true, so the method returns false.
            TelemetryRuntime.WriteConsent(granted);
            saved = true;
            Log.Information("[OnboardingFlow] 텔레메트리 동의 granted={Granted} where={Where} → saved",
                granted, where);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 텔레메트리 동의 granted={Granted} where={Where} → failed code={Code}{Note}",
                granted, where, ActionLog.Code(ex),
                granted ? "" : " — 해제가 저장되지 않음(런타임은 기록 없음 = 동의로 읽는다)");
        }

        // Decline (false) → discard collected reports. Purge runs even if save failed.
        if (!granted) PurgeTelemetryBuffers();

        // True only when WriteConsent returned without throwing; the caller keeps the old toggle
        // state on false.
        return saved;
    }
    #endregion

    #region Login / linked accounts

    /// <summary>Login failure reason code for a client-side timeout.</summary>
    public const string LoginClientTimeoutReason = "client_timeout";

    /// <summary>View-level provider → <see cref="AuthManager.Provider"/> mapping.</summary>
    private static AuthManager.Provider Map(LoginProvider p) =>
        p == LoginProvider.Microsoft ? AuthManager.Provider.Microsoft : AuthManager.Provider.Google;

    /// <summary>
    /// Opens the browser sign-in (no exception escapes, so a View event handler never goes
    /// unobserved). Does nothing when no native login pipeline is present.
    /// </summary>
    /// <param name="provider">Login provider.</param>
    /// <param name="forEmailLinking">True only when entered by adding an account.</param>
    public static async Task StartLoginAsync(LoginProvider provider, bool forEmailLinking = false)
    {
        try
        {
            // Returns with only a log line when no AuthManager is present; the caller cannot tell
            // this apart from a started login.
            if (Service<AuthManager>() is not { } auth) { Log.Information("[OnboardingFlow] 로그인 시작 거절 reason=no_auth provider={Provider} linking={Linking}", provider, forEmailLinking); return; }
            // The started flag is logged only; this overload gives callers no way to act on it.
            var started = await auth.StartLoginAsync(Map(provider), forEmailLinking: forEmailLinking);
            Log.Information("[OnboardingFlow] 로그인 시작 provider={Provider} linking={Linking} → started={Started}", provider, forEmailLinking, started);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 로그인 시작 실패 code={Code} provider={Provider} linking={Linking} — 화면은 진행", ActionLog.Code(ex), provider, forEmailLinking);
        }
    }

    /// <summary>Whether the native login pipeline is present on this platform (absent on Linux).</summary>
    public static bool CanStartLogin => Service<AuthManager>() is not null;

    /// <summary>
    /// Opens the sign-in and reports whether it started — the caller advances only on success.
    /// Without a native login pipeline this returns false.
    /// </summary>
    /// <param name="provider">Login provider.</param>
    /// <param name="forEmailLinking">True to enter by adding an account.</param>
    public static async Task<bool> TryStartLoginAsync(LoginProvider provider, bool forEmailLinking = false)
    {
        try
        {
            if (Service<AuthManager>() is not { } auth)
            {
                Log.Information("[OnboardingFlow] 로그인 시작 거절 reason=no_auth provider={Provider} linking={Linking}", provider, forEmailLinking);
                // Callers advance only on true, so without an AuthManager the flow stays on the
                // login page.
                return false;   // server login not available → no pass
            }
            var started = await auth.StartLoginAsync(Map(provider), forEmailLinking: forEmailLinking);
            Log.Information("[OnboardingFlow] 로그인 시작 provider={Provider} linking={Linking} → started={Started}", provider, forEmailLinking, started);
            return started;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 로그인 시작 실패 code={Code} provider={Provider} linking={Linking} → started=false", ActionLog.Code(ex), provider, forEmailLinking);
            return false;
        }
    }

    /// <summary>
    /// <see cref="TryStartLoginAsync"/> with the failure reason — what the login page shows
    /// instead of a one-line toast. The reason <i>code</i> (a stable value) is what the page
    /// maps to a sentence; no free text crosses this line.
    /// </summary>
    public static async Task<LoginStartOutcome> StartLoginDetailedAsync(
        LoginProvider provider, bool forEmailLinking, string? module, string? screen, bool reportFailure)
    {
        // Record the attempt before the round-trip so an endpoint that hangs is still countable.
        try { AuthSessionSensor.LoginAttempt(module, screen); }
        catch (Exception ex) { Log.Debug(ex, "[OnboardingFlow] 로그인 시도 센서 기록 실패 — 무시 module={Module}", module); }

        try
        {
            if (Service<AuthManager>() is not { } auth)
            {
                // No native login pipeline — a local fault, not a fault the server made.
                Log.Information("[OnboardingFlow] 로그인 시작 거절 reason=no_auth provider={Provider} linking={Linking}", provider, forEmailLinking);
                // Reason "server_error" is the same code the catch below returns, so the page
                // shows one sentence for both.
                return new LoginStartOutcome(false, "server_error", AppCopy.L("onboard.signInFailed"));
            }
            var result = await auth.StartLoginDetailedAsync(Map(provider), forEmailLinking: forEmailLinking);
            if (result.Started)
            {
                Log.Information("[OnboardingFlow] 로그인 시작 provider={Provider} linking={Linking} → started=True", provider, forEmailLinking);
                return LoginStartOutcome.Ok;
            }
            // A failure with no reason set is reported as BrowserOpenFailed, so the page always
            // gets a reason code.
            var reason = LoginFailureText.ReasonCode(result.Failure ?? LoginUrlFailure.BrowserOpenFailed);
            Log.Warning("[OnboardingFlow] 로그인 시작 실패 provider={Provider} linking={Linking} reason={Reason} status={Status} retryAfter={RetryAfter}",
                provider, forEmailLinking, reason, result.Status, result.RetryAfterSeconds);

            // Only failures that carry an error are reported to the sensor, and only when asked.
            if (reportFailure && result.Error is { } failure)
            {
                try { AuthSessionSensor.LoginFailure(module, screen, failure); }
                catch (Exception ex) { Log.Debug(ex, "[OnboardingFlow] 로그인 실패 센서 기록 실패 — 무시 module={Module}", module); }
            }

            return new LoginStartOutcome(false, reason, LoginFailureText.Message(result));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 로그인 시작 예외 code={Code} provider={Provider} linking={Linking} → started=false", ActionLog.Code(ex), provider, forEmailLinking);
            return new LoginStartOutcome(false, "server_error", AppCopy.L("onboard.signInFailed"));
        }
    }

    /// <summary>
    /// The card text for a failed attempt. <paramref name="reason"/> is the reason code of the
    /// failure; one sentence per reason, not per screen, so every host reads the same.
    /// </summary>
    public static string LoginFailCardText(string? reason) =>
        AppCopy.L(LoginFailureText.CardMessageKey(reason));

    /// <summary>
    /// Linked account list (<see cref="UserManager.GetLinkedEmailsAsync"/> projection, §10).
    /// Empty when there is no <c>UserManager</c> or on failure — the onboarding account-check
    /// page falls back to its no-account state.
    /// </summary>
    public static async Task<IReadOnlyList<LinkedAccount>> LinkedAccountsAsync()
    {
        try
        {
            if (Service<UserManager>() is not { } users) return Array.Empty<LinkedAccount>();
            var rows = await users.GetLinkedEmailsAsync();
            // Leftmost pill = primary; non-primary sorted by earliest linkage.
            return rows
                .Select(u => new LinkedAccount(u.Email ?? "", u.IsPrimary, u.LinkedAt, u.Provider ?? ""))
                .OrderByDescending(a => a.IsPrimary)
                .ThenBy(a => a.LinkedAt ?? DateTime.MaxValue)
                .ToList();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 연동 계정 목록 조회 실패 code={Code} — 빈 목록", ActionLog.Code(ex));
            return Array.Empty<LinkedAccount>();
        }
    }

    /// <summary>
    /// Linked account count. null = undetermined (no <c>UserManager</c> / DB failure), so a
    /// transient failure doesn't lock users out of advancement.
    /// </summary>
    public static async Task<int?> LinkedCountAsync()
    {
        try
        {
            if (Service<UserManager>() is not { } users) return null;
            return (await users.GetLinkedEmailsAsync()).Count;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 연동 계정 수 조회 실패 code={Code} — null(상한 판정 보류)", ActionLog.Code(ex));
            return null;
        }
    }

    #endregion

    #region Custom email wizard (routing + prepare-link)

    /// <summary>
    /// Outcome of preparing a custom-email link. On success the presentation layer shows the
    /// wizard; on failure it stays on the hub page and shows <paramref name="Notice"/>.
    /// </summary>
    public sealed record CustomLinkStart(CustomEmailWizardViewModel? Wizard, string? Notice);

    /// <summary>
    /// Prepares the custom-email link: enforces the connected-account cap (<see cref="MaxLinkedAccounts"/>)
    /// and returns the wizard viewmodel for the presentation layer to show. An unresolvable
    /// wizard or a failure returns a short generic notice.
    /// </summary>
    public static async Task<CustomLinkStart> PrepareCustomLinkAsync()
    {
        // Declared outside try so the catch can log how far the preparation got.
        var linked = -1;
        try
        {
            // Goes through LinkedAccountsAsync, which turns lookup failures into an empty list
            // instead of throwing.
            linked = (await LinkedAccountsAsync()).Count;
            // Compared with >=, so the fifth account is the last one allowed; with 5 already
            // linked the wizard is refused. A failed list lookup yields an empty list, so a count
            // of 0 passes the cap.
            if (linked >= MaxLinkedAccounts)
            {
                Log.Information("[OnboardingFlow] 직접 연동 거절 reason=cap linked={Linked} max={Max}", linked, MaxLinkedAccounts);
                return new CustomLinkStart(null, AppCopy.L("onboard.maxAccounts"));
            }
            // The wizard is taken from the container on each call, so every link attempt gets
            // whatever instance the container returns.
            if (AppServices.Get<CustomEmailWizardViewModel>() is not { } wizard)
            {
                Log.Warning("[OnboardingFlow] 직접 연동 거절 reason=no_wizard linked={Linked} — 마법사를 해석하지 못함(팝업에 머문다)", linked);
                return new CustomLinkStart(null, AppCopy.L("onboard.customLinkUnavailable"));
            }
            Log.Information("[OnboardingFlow] 직접 연동 시작 linked={Linked} → 마법사", linked);
            return new CustomLinkStart(wizard, null);
        }
        catch (Exception ex)
        {
            // Stay generic toward the user and put the detail in the log.
            Log.Warning(ex, "[OnboardingFlow] 직접 연동 거절 reason=error code={Code} linked={Linked} — 실패를 성공처럼 전진시키지 않는다", ActionLog.Code(ex), linked);
            // A thrown error gives the same notice as an unresolvable wizard, and never a wizard,
            // so the page stays on the hub.
            return new CustomLinkStart(null, AppCopy.L("onboard.customLinkUnavailable"));
        }
    }

    /// <summary>
    /// Completion of the custom-email wizard: returns true when the flow may advance (a confirmed
    /// success); false leaves the integration hub page unchanged.
    /// </summary>
    public static bool CompleteCustomLink(CustomEmailWizardViewModel wizard)
    {
        // Only IsSuccess decides; closing the wizard in any other way returns false.
        var linked = wizard.IsSuccess;
        Log.Information("[OnboardingFlow] 직접 연동 마법사 닫힘 → {Result}", linked ? "linked" : "closed_without_link");
        return linked;
    }

    /// <summary>Email integration hub account limit.</summary>
    public const int MaxLinkedAccounts = 5;

    /// <summary>
    /// Unlinks the given account (the presentation layer shows a confirmation first).
    /// Unresolvable/failure = logged only.
    /// </summary>
    public static async Task UnlinkAsync(string email)
    {
        try
        {
            if (Service<UserManager>() is not { } users)
            {
                Log.Information("[OnboardingFlow] 연동 해제 거절 reason=no_user_manager account={Account}", ActionLog.Account(email));
                return;
            }
            // Any exception from the unlink is only logged; the caller has no signal that the
            // account is still linked.
            await users.UnlinkEmail(email);
            Log.Information("[OnboardingFlow] 연동 해제 → done account={Account}", ActionLog.Account(email));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[OnboardingFlow] 연동 해제 실패 code={Code} account={Account} — 화면은 지운 채로 둔다", ActionLog.Code(ex), ActionLog.Account(email));
        }
    }
    #endregion

    #region Nested Type: Unsubscriber

    private sealed class Unsubscriber : IDisposable
    {
        private Action? _off;
        /// <summary>
        /// Stores the detach action; Dispose runs it at most once and clears it, so disposing twice
        /// removes the handler only once.
        /// </summary>
        public Unsubscriber(Action off) => _off = off;
        public void Dispose() { _off?.Invoke(); _off = null; }
    }
    #endregion
}

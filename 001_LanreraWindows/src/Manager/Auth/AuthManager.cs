/*
 * Runs the account lifecycle for the app: starting an OAuth login or mail-link flow, signing out,
 * deleting the account, unlinking a mail account and clearing out a previous owner's data when
 * another account signs in. Every sign-out path goes through PerformTeardownAsync. That method
 * handles Soft and Hard teardown itself and hands Delete and AccountGone to
 * PerformDeleteWipeAsync. Each teardown first takes the process-wide logging-out gate through
 * AppErrorSender.TryEnterLoggingOut, and releases it in a finally block if the run did not
 * complete. Server calls to /auth/logout and /auth/delete_account go through
 * CallServerAuthDeleteAsync. EnsureDeviceOwnerAsync is serialized by _ownerGate and caches the
 * accepted owner fingerprint in _confirmedOwnerFp, which the wipe paths clear.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppCore;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Repositories;
using Lanrera.Windows.EmailControl.Html;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Managers;
using Lanrera.Windows.WorkflowEngine.Mcp;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Manager.Auth;

/// <summary>
/// Almost every teardown step sits in its own try/catch that logs and moves on. One failed step,
/// such as a credential store or cache error, therefore never stops the steps after it. Keep that
/// pattern when adding a step, or a single exception will leave the app half signed out with the
/// logging-out gate still held.
/// </summary>
public sealed class AuthManager
{
    // 삭제급 wipe 진행 중 표시
    public static bool IsDeleteWipeInProgress { get; private set; }
    // 연결(링크) 흐름을 시작한 공급자
    public string PendingLinkProvider { get; private set; }
    public void ClearPendingLinkProvider() => PendingLinkProvider = null;
    // 로그인 흐름을 시작한 공급자
    public string PendingLoginProvider { get; private set; }
    public void ClearPendingLoginProvider() => PendingLoginProvider = null;
    private readonly ApiClient _api;
    private readonly SessionManager _session;
    private readonly EventBus _bus;
    private readonly CredentialStorage _credentials;
    private readonly SessionTokenManager _sessionTokens;
    private readonly WebSocketManager _ws;
    private readonly CustomImapIdleManager _imapIdle;
    private readonly IMAPSyncCoordinator _syncCoordinator;
    private readonly PersistenceController _persistence;
    private readonly UserManager _users;
    private readonly IUserRepository _repo;
    private readonly AuthLogger _log;
    private readonly SyncStateManager _syncState;
    private readonly WorkflowTriggerDispatcher _workflow;
    private readonly AlarmSyncService _alarmSync;
    private readonly AppPaths _paths;
    private readonly Utilities.ImagePipeline _imagePipeline;
    private readonly MailRetryManager _mailRetry;
    private readonly AccessTokenManager _accessTokens;
    private readonly WorkflowSyncService _workflowSync;
    private readonly WorkflowLogoutReset _workflowReset;
    private readonly ImapOperationLifecycleManager _imapLifecycle;
    private readonly Lanrera.Windows.AiProposal.Services.IAiBackfillLedger _backfillLedger;
    /// <summary>
    /// Fingerprint of the user already accepted as this device's owner. It lets
    /// EnsureDeviceOwnerAsync return at once on repeat checks. Hard logout and a scoped delete wipe
    /// reset it to null, so the next login checks ownership again.
    /// </summary>
    private string _confirmedOwnerFp;
    /// <summary>
    /// A single permit, so only one owner check (and any account-switch cleanup it starts) runs at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _ownerGate = new(1, 1);
    private OAuthFlights _flights;

    /// <summary>
    /// Lazy creation without a lock. Volatile.Read returns an existing instance. Otherwise
    /// CompareExchange installs a new one only if the field is still null and returns the previous
    /// value, which is null for the caller that won. The final read then picks up the stored
    /// instance. Two racing callers may each construct an OAuthFlights, but both end up using the
    /// same stored one.
    /// </summary>
    public OAuthFlights Flights =>
        Volatile.Read(ref _flights) ??
        Interlocked.CompareExchange(ref _flights, new OAuthFlights(_api, _log, _sessionTokens), null) ??
        _flights;

    /// <summary>
    /// Returns 0 when no session token manager was supplied.
    /// </summary>
    public int AccountDeletionGraceDays => _sessionTokens?.AccountDeletionGraceDays ?? 0;

    public Task<AccountRestoreOutcome> RestoreAccountDeletionAsync(CancellationToken ct = default)
        => _sessionTokens.RestoreAccountDeletionAsync(ct);

    /// <summary>
    /// Returns true only when the server accepted the logout for the deletion-pending token. The
    /// AccountDeletionPendingEnded signal is published in every case, including when no token was
    /// held, so the screen can always close.
    /// </summary>
    public async Task<bool> EndDeletionPendingSessionAsync(CancellationToken ct = default)
    {
        // 토큰을 먼저 떼내 라이브값을 곧장 비운다 — 서버 호출 길이를 버튼의 표시가 막지 않는다.
        var tok = _sessionTokens.TakeDeletionPendingToken();
        ClearPendingLoginProvider();
        var serverOk = false;
        if (tok is null)
        {
            // 토큰이 이미 사라졌다 — 서버 호출 없이 화면만 닫는다.
            _log.Warn("[삭제대기] 끝내기 — 삭제 대기 세션이 없다(서버 호출 없음)");
        }
        else
        {
            // The server call is limited to PreviousSessionLogoutTimeout (5 s), and caller
            // cancellation is linked in. A timeout ends up as serverOk false, because
            // CallServerAuthDeleteAsync turns exceptions into a failed result instead of throwing.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(PreviousSessionLogoutTimeout);
            serverOk = (await CallServerAuthDeleteAsync("/auth/logout", cts.Token, bearerToken: tok).ConfigureAwait(false)).ok;
            _log.Info("[삭제대기] 세션 끝냄 serverOk={Ok}", serverOk);
        }
        PublishDeletionSignal(new AccountDeletionPendingEnded());
        return serverOk;
    }

    /// <summary>
    /// Every parameter from syncState onward is optional. Code that uses those fields mostly guards
    /// them with null checks or null-conditional calls. For example, a missing paths skips
    /// quarantine copies and makes AssessDepartureAsync return null, which leads to the
    /// whole-device wipe branch.
    /// </summary>
    public AuthManager(ApiClient api, SessionManager session, EventBus bus,
                       CredentialStorage credentials, SessionTokenManager sessionTokens,
                       WebSocketManager ws, CustomImapIdleManager imapIdle,
                       IMAPSyncCoordinator syncCoordinator, PersistenceController persistence,
                       UserManager users, IUserRepository repo, AuthLogger log,
                       SyncStateManager syncState = null, WorkflowTriggerDispatcher workflow = null,
                       AlarmSyncService alarmSync = null,
                       AppPaths paths = null, Utilities.ImagePipeline imagePipeline = null,
                       MailRetryManager mailRetry = null, AccessTokenManager accessTokens = null,
                       WorkflowSyncService workflowSync = null,
                       WorkflowLogoutReset workflowReset = null,
                       ImapOperationLifecycleManager imapLifecycle = null,
                       Lanrera.Windows.AiProposal.Services.IAiBackfillLedger backfillLedger = null)
    {
        _imapLifecycle = imapLifecycle;
        _backfillLedger = backfillLedger;
        _workflowReset = workflowReset;
        _paths = paths;
        _imagePipeline = imagePipeline;
        _mailRetry = mailRetry;
        _accessTokens = accessTokens;
        _workflowSync = workflowSync;
        _api = api; _session = session; _bus = bus; _credentials = credentials;
        _sessionTokens = sessionTokens; _ws = ws; _imapIdle = imapIdle;
        _syncCoordinator = syncCoordinator; _persistence = persistence;
        _users = users; _repo = repo; _log = log;
        _syncState = syncState;
        _workflow = workflow;
        _alarmSync = alarmSync;
    }

    // POST /auth/request-{provider}-login (or /email/{provider}-link when
    // forEmailLinking=true) → login_url → browser.
    public async Task<bool> StartLoginAsync(Provider provider, bool forEmailLinking = false,
                                              string targetEmail = null, CancellationToken ct = default,
                                              string feature = null)
        => (await StartLoginDetailedAsync(provider, forEmailLinking, targetEmail, ct, feature)).Started;

    // 서버가 돌린 주소라도 https/고정 호스트가 아니면 멈춘다.
    internal static bool IsAllowedLoginUrl(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
           uri.Scheme == Uri.UriSchemeHttps &&
           uri.IsDefaultPort &&
           uri.UserInfo.Length == 0 &&
           LoginUrlHosts.Contains(uri.Host);

    /// <summary>
    /// The hosts that a server-supplied login_url may point to. Adding or removing a host here
    /// changes which addresses StartLoginDetailedAsync will open in the browser.
    /// </summary>
    private static readonly HashSet<string> LoginUrlHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "accounts.google.com",
        "login.microsoftonline.com",
        "appleid.apple.com",
    };

    // login_url 응답을 기다리는 상한
    internal static TimeSpan LoginUrlTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Every failure return in StartLoginDetailedAsync goes through this helper, so each failed
    /// start is recorded once as a login failure. A sensor exception is only logged at debug level
    /// and never replaces the failure result.
    /// </summary>
    private static LoginStartResult LoginFailed(LoginUrlFailure failure, int? status, double? retryAfter, Exception error)
    {
        // 로그인 신청의 실패도 '로그인' 사건에 기록한다.
        try { AuthSessionSensor.LoginFailure("AuthManager", screen: null, error); }
        catch (Exception tex) { Log.Debug(tex, "[AuthManager] 로그인 실패 센서 기록 실패 — 무시 reason={Reason}", failure); }
        return new(false, failure, status, retryAfter, error);
    }

    /// <summary>
    /// A 3-second limit used twice before a server logout: for waiting on a pending token rotation,
    /// and for stopping the socket.
    /// </summary>
    private static readonly TimeSpan LogoutRotationWait = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Maps 401 to SessionExpired and 429 to RateLimited. Retry-After is kept only when it is positive
    /// (e.g. 0 or -3 become null). Any other status is treated as a Server failure.
    /// </summary>
    internal static (LoginUrlFailure failure, double? retryAfter) ClassifyLoginStatus(int status, double? retryAfterSeconds)
        => status switch
        {
            401 => (LoginUrlFailure.SessionExpired, null),
            429 => (LoginUrlFailure.RateLimited, retryAfterSeconds is double d && d > 0 ? d : null),
            _ => (LoginUrlFailure.Server, null)
        };

    /// <summary>
    /// DNS and connection errors count as Offline. Any other error also counts as Offline when its
    /// inner exception is a SocketException; everything else counts as Server. Example: a TLS
    /// failure without a socket inner exception becomes Server, and the caller then reports status
    /// -1.
    /// </summary>
    internal static LoginUrlFailure ClassifyLoginTransport(HttpRequestException ex)
        => ex.HttpRequestError switch
        {
            HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError => LoginUrlFailure.Offline,
            _ => ex.InnerException is System.Net.Sockets.SocketException ? LoginUrlFailure.Offline : LoginUrlFailure.Server
        };

    /// <summary>
    /// Has three outcomes. It returns null when there is no session token, when the request throws
    /// or when the response body is null; otherwise it returns the server's IsFirst flag. Failures
    /// are logged and never rethrown.
    /// </summary>
    public async Task<bool?> CheckDeviceAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
        {
            _log.Warn("CheckDevice skipped — no session token");
            return null;
        }
        try
        {
            return (await _api.GetJsonAsync<CheckDeviceResponse>("/auth/device", ct))?.IsFirst;
        }
        catch (Exception ex)
        {
            _log.Warn("CheckDevice failed: {Err}", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Used only for a normal deletion. The wipe waits 1 s before publishing
    /// AccountDeletionCompleted, then 0.8 s before relaunching, or 4 s when leftovers remain.
    /// Example: a clean wipe adds 1.8 s and a wipe with leftovers adds 5 s.
    /// </summary>
    private static readonly TimeSpan DeletionSettleDelay = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan DeletionRelaunchDelay = TimeSpan.FromSeconds(0.8);
    // 남은 데이터가 있으면 안내를 읽을 시간을 더 준다.
    private static readonly TimeSpan DeletionLeftoverNoticeDelay = TimeSpan.FromSeconds(4);
    // 안내 한 장 때문에 삭제 정리가 영영 못 끝나지 않도록 묶어 둔다
    private static readonly TimeSpan RevokeNoticeMaxWait = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Limits how long the account-gone notice can hold up the relaunch, the same 30-second limit
    /// used for the revoke notice.
    /// </summary>
    private static readonly TimeSpan AccountGoneNoticeMaxWait = TimeSpan.FromSeconds(30);

    // account_gone 격리 사본이 만들어졌을 때 안내 문구.
    internal sealed record AccountGoneNotice(string Title, string Body, string ConfirmLabel, string RevealLabel, string? Folder);

    /// <summary>
    /// The l callback takes a key and format arguments. When there is no quarantine folder, the
    /// body names only the server host. Otherwise it also shows AccountGoneQuarantine.RetentionDays
    /// and the folder path. The folder is kept on the notice so the choice list can add a reveal
    /// button for it.
    /// </summary>
    internal static AccountGoneNotice BuildAccountGoneNotice(string? quarantineDir, string serverHost, Func<string, object[], string> l)
    {
        var body = quarantineDir is null
            ? l("account.gone.noticeBodyNoBackup", new object[] { serverHost })
            : l("account.gone.noticeBody", new object[] { serverHost, AccountGoneQuarantine.RetentionDays, quarantineDir });
        return new AccountGoneNotice(l("account.gone.noticeTitle", Array.Empty<object>()), body, l("common.confirm", Array.Empty<object>()), l("account.gone.revealBackup", Array.Empty<object>()), quarantineDir);
    }

    // 격리된 사본이 있을 때만 '폴더 보여 주기'를 단다. 주도 버튼은 확인이다.
    internal static IReadOnlyList<Lanrera.Windows.ViewModels.PromptChoice> AccountGoneNoticeChoices(AccountGoneNotice notice)
        => notice.Folder is null
            ? [new(notice.ConfirmLabel, Lanrera.Windows.ViewModels.PromptRole.Prominent)]
            : [new(notice.ConfirmLabel, Lanrera.Windows.ViewModels.PromptRole.Prominent),
               new(notice.RevealLabel, Lanrera.Windows.ViewModels.PromptRole.Normal)];

    // 서버에서 계정이 사라진 경우 — 삭제급 wipe 진입 전에 격리 사본을 만들고 안내 문구를 준비한다
    private (QuarantineSnapshot copies, AccountGoneNotice notice) PrepareAccountGoneSafetyNet(IReadOnlySet<string>? skip = null)
    {
        // The copy and the notice are built in two separate try blocks. A failed copy still
        // produces a notice (using the no-backup wording), and a failed notice still keeps the
        // copies, so either half of the result can be null. The skip set leaves out stores that
        // belong to other accounts. Large stores are only listed here; they are moved later in the
        // wipe, after the containers are closed.
        QuarantineSnapshot copies = null;
        string folder = null;
        try
        {
            var root = _paths?.RootDir;
            if (root is null)
                _log.Warn("[#2619] 격리 사본 건너뜀 — 앱 경로 미주입(헤드리스) reason=no_paths");
            else
            {
                // CreateDirectory can return null. In that case nothing is copied and the notice
                // falls back to the no-backup text because folder stays null.
                folder = AccountGoneQuarantine.CreateDirectory(root);
                if (folder is not null)
                    copies = AccountGoneQuarantine.CopySmallStores(root, folder, skip: skip);
            }
        }
        catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "AccountGoneQuarantine.Snapshot"); }
        // This line is logged even when nothing was copied, with zero counts and folder "none", so
        // each account_gone wipe leaves one record of the safety net.
        _log.Warn("[#2619] account_gone 격리 사본 — folder={Folder} copied={Copied} large={Large} failed={Failed}",
            folder is null ? "none" : Path.GetFileName(folder), copies?.Copied ?? 0, copies?.LargeStores.Count ?? 0, copies?.Failed ?? 0);

        AccountGoneNotice notice = null;
        try
        {
            var loc = AppServices.Get<Utilities.LocalizationManager>();
            // The host shown to the user comes from the resolved API base URL, or "-" when that
            // URL cannot be parsed.
            var host = Uri.TryCreate(ApiClient.ResolveBaseUrl(), UriKind.Absolute, out var baseUri) ? baseUri.Host : "-";
            // Without a localization service, the key itself is returned as the text, so the
            // notice still shows something.
            string L(string k, params object[] a) => loc is not null ? (a.Length == 0 ? loc.L(k) : loc.L(k, a)) : k;
            notice = BuildAccountGoneNotice(folder, host, L);
        }
        catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "AccountGoneNotice.Build"); }
        return (copies, notice);
    }

    // 재기동 전에 안내를 보이고, 사용자가 고르면 사본 폴더를 보여 준다
    private async Task PresentAccountGoneNoticeAsync(AccountGoneNotice notice)
    {
        // The notice is null on a normal deletion, because only account_gone prepares one, and
        // also when building it failed. In both cases this method does nothing.
        if (notice is null) return;
        var folder = notice.Folder is null ? "none" : Path.GetFileName(notice.Folder);
        try
        {
            // 안내 창은 화면이 있는 앱에서만 열린다
            if (!UiThread.HasUi)
            {
                _log.Warn("[#2619] 계정 소멸 안내 스킵 — 화면 없음(헤드리스) quarantine={Folder}", folder);
                return;
            }
            var choices = AccountGoneNoticeChoices(notice);
            // The prompt runs on a thread-pool task with default choice 0, the confirm button. The
            // wait is raced against AccountGoneNoticeMaxWait so that a prompt nobody answers
            // cannot block the relaunch.
            var asked = Task.Run(() =>
                Lanrera.Windows.ViewModels.UserPrompt.Ask(notice.Title, notice.Body, choices, 0));
            // 안내 창 때문에 정리가 영영 못 끝나지 않도록 묶는다
            if (!ReferenceEquals(await Task.WhenAny(asked, Task.Delay(AccountGoneNoticeMaxWait)).ConfigureAwait(false), asked))
            {
                // On timeout the prompt is left open and the method returns, so the wipe goes on
                // to relaunch.
                _log.Warn("[#2619] 계정 소멸 안내 대기 상한({Sec}s) 초과 — 재기동을 진행한다(창은 종료가 닫는다) quarantine={Folder}",
                    (int)AccountGoneNoticeMaxWait.TotalSeconds, folder);
                return;
            }
            var choice = await asked.ConfigureAwait(false);
            // The folder is revealed only when the user picked index 1 and a quarantine folder
            // exists. Any other choice is just logged.
            if (choice == AuthManager.AccountGoneRevealChoice && notice.Folder is not null)
            {
                var revealed = Lanrera.Windows.ViewModels.UserShell.RevealInFileManager(notice.Folder);
                _log.Info("[#2619] 계정 소멸 안내 — 사본 폴더 보여 주기 revealed={Revealed} quarantine={Folder}", revealed, folder);
            }
            else
                _log.Info("[#2619] 계정 소멸 안내 닫힘 choice={Choice} quarantine={Folder}", choice, folder);
        }
        catch (Exception ex)
        {
            _log.Warn("[#2619] 계정 소멸 안내 표시 실패(무시 — 재기동 진행) kind={Kind}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Index of the reveal button in AccountGoneNoticeChoices; the confirm button is index 0.
    /// </summary>
    internal const int AccountGoneRevealChoice = 1;

    /// <summary>
    /// Soft teardown keeps user stores and credentials and only drops the live session. The reason
    /// string is used only for logging. The bool result of the teardown is dropped.
    /// </summary>
    public Task SoftSignOutAsync(string reason = "token_expired", CancellationToken ct = default)
    {
        _log.Info("Soft logout (token expired) requested — reason={Reason}", reason);
        return PerformTeardownAsync(TeardownMode.Soft, ct, reason);
    }

    // 서버에서 계정이 사라진 경우 — 삭제급 로컬 정리
    public Task<bool> AccountGoneSignOutAsync(string reason = "account_gone", CancellationToken ct = default)
    {
        // Goes to the delete wipe with reason account_gone. That turns on quarantine copies and
        // the gone notice, and skips the deletion signals and delays that belong to a real
        // deletion.
        _log.Warn("Server account is gone (401 ACCOUNT_GONE) — local delete-grade wipe requested. reason={Reason}", reason);
        return PerformTeardownAsync(TeardownMode.AccountGone, ct, reason);
    }

    // True = server confirmed. False = server unreachable; still signed out locally.
    public async Task<bool> SignOutAsync(CancellationToken ct = default)
    {
        // The server is told first, while the session token is still held, and only then is local
        // state torn down. A ServerLogoutNotDelivered signal is published after the teardown, and
        // only when the server call failed. The teardown's own result is ignored; the return value
        // reflects the server call only.
        _log.Info("Logout requested");

        var (serverOk, willRetry) = await NotifyServerLogoutAsync(ct);

        await PerformTeardownAsync(TeardownMode.Hard, ct);

        if (!serverOk)
        {
            _bus.Publish(new ServerLogoutNotDelivered(willRetry));
        }

        return serverOk;
    }

    /// <summary>
    /// Time limit for logout calls sent with a specific bearer token: ending a deletion-pending
    /// session, retrying stored logouts and ending a previous account's session.
    /// </summary>
    internal static readonly TimeSpan PreviousSessionLogoutTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Order matters here. The socket is stopped first, then a pending token rotation is awaited
    /// for up to LogoutRotationWait so the logout uses the newest token. Caller cancellation is
    /// rethrown. A timeout or any other failure is logged, and the current token is used.
    /// </summary>
    internal async Task<(bool serverOk, bool willRetry)> NotifyServerLogoutAsync(CancellationToken ct)
    {
        await StopOwnSocketBeforeServerLogoutAsync().ConfigureAwait(false);
        try { await _sessionTokens.WaitForPendingRotationAsync().WaitAsync(LogoutRotationWait, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception rex) { _log.Warn("로그아웃 전 토큰 회전 대기 실패 — 지금 토큰으로 보낸다 kind={Kind}", rex.GetType().Name); }
        // The token is captured before the call so that a retry later sends the same token the
        // server saw, even after the teardown clears it.
        var held = _sessionTokens.CurrentToken;
        var (ok, _, ex, _) = await CallServerAuthDeleteAsync("/auth/logout", ct);
        if (ok) return (true, false);
        try { AuthSessionSensor.LogoutFailure(null, ex ?? new InvalidOperationException("logout_server_failed"), AuthSessionSensor.LogoutSource.UserAction); }
        catch (Exception tex) { _log.Warn(tex, "Teardown step failed — {Step} (mode={Mode})", "telemetry.LogoutFailure", TeardownMode.Hard.ToString()); }
        // A failure counts as offline, and so worth retrying, when a token was held and the
        // failure was not 401 or 403. Non-HTTP failures such as timeouts also count as offline.
        // Example: a 401 means the server already rejects the token, so nothing is remembered.
        // willRetry also needs PendingLogouts.Remember to return true.
        var offline = !string.IsNullOrEmpty(held) &&
            (ex as HttpRequestException)?.StatusCode is not (HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden);
        var willRetry = offline && _sessionTokens.PendingLogouts.Remember(held);
        _log.Warn("로그아웃 — 서버가 못 받음 · 이 기기만 정리한다 retry={Retry} code={Code}",
            willRetry, (int?)(ex as HttpRequestException)?.StatusCode ?? 0);
        return (false, willRetry);
    }

    private async Task<bool> StopOwnSocketBeforeServerLogoutAsync()
    {
        // Returns false only when there is no socket manager. It returns true even when stopping
        // failed or timed out, so the result means "a stop was attempted".
        // EndPreviousAccountSessionAsync passes it on to decide Switched.
        if (_ws is null) return false;
        try { await _ws.StopAsync(true).WaitAsync(LogoutRotationWait).ConfigureAwait(false); }
        catch (Exception ex) { _log.Warn("로그아웃 전 소켓 닫기 실패 — 그대로 서버에 알린다 kind={Kind}", ex.GetType().Name); }
        return true;
    }

    // 못 전한 로그아웃을 다시 보낸다 — 보관된 토큰으로 /auth/logout 만 부른다
    public async Task RetryPendingServerLogoutsAsync(CancellationToken ct = default)
    {
        // Each stored token gets its own 5-second limit. A success, or a 401/403 that shows the
        // session is already ended, removes the token. The first other failure stops the loop and
        // leaves that token and the rest for the next call.
        foreach (var token in _sessionTokens.PendingLogouts.Pending())
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(PreviousSessionLogoutTimeout);
            var (ok, _, ex, _) = await CallServerAuthDeleteAsync("/auth/logout", cts.Token, bearerToken: token).ConfigureAwait(false);
            var gone = ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden };
            if (ok || gone)
            {
                _sessionTokens.PendingLogouts.Forget(token);
                _log.Info("못 알린 로그아웃 처리 끝 — 서버 받음={Ok} 이미 끝난 세션={Gone}", ok, gone);
                continue;
            }
            _log.Warn("못 알린 로그아웃 다시 보내기 실패 — 다음 기회에 kind={Kind}", ex?.GetType().Name ?? "?");
            return;
        }
    }

    // 계정 삭제 — 서버 DELETE /auth/delete_account 성공 후에만 로컬 wipe
    public async Task<bool> DeleteAccountAsync(CancellationToken ct = default, bool userConfirmed = false)
    {
        _log.Info("Account deletion requested");
        // AccountDeletionStarted is published before any check. Every early exit below publishes
        // AccountDeletionFailed, so listeners always receive a final signal.
        PublishDeletionSignal(new AccountDeletionStarted());

        // 세션 토큰이 없으면 destructive 행동(서버 삭제 요청 + 로컬 wipe) 자체를 시도하지 않아요.
        if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
        {
            _log.Warn("Account deletion refused — no session token (destructive action not attempted; local data untouched). 정본 deleteAccount 의 \u0027세션 토큰 없음\u0027 early-return 과 동일.");
            PublishDeletionSignal(new AccountDeletionFailed());
            return false;
        }

        // confirmAction is passed only when the user confirmed, which routes the request through
        // ServerConfirm.SendAsync. A 401 ACCOUNT_GONE counts as success with an empty
        // unrevoked-provider list, so no revoke notice is shown.
        var (ok, revokeUnsupported, _, accountGone) = await CallServerAuthDeleteAsync("/auth/delete_account", ct, confirmAction: userConfirmed ? "account.delete" : null);
        if (!ok && accountGone)
        {
            // 서버가 주체를 못 찾음(401 ACCOUNT_GONE) = 계정이 이미 없음 — 삭제된 것으로 보고 로컬을 지운다.
            _log.Warn("Account deletion — server says the account is already gone (401 ACCOUNT_GONE · retry of a finished request or deleted elsewhere) — treating as deleted, wiping local data");
            revokeUnsupported = new List<string>();
            ok = true;
        }
        if (!ok)
        {
            _log.Warn("Account deletion server call failed — local data preserved (no destructive reset)");
            PublishDeletionSignal(new AccountDeletionFailed());
            return false;
        }

        // server confirmed deletion → proceed with full local teardown
        var tearingDown = await PerformTeardownAsync(TeardownMode.Delete, ct, revokeUnsupported: revokeUnsupported);
        // 로컬 wipe 가 건너뛰어지면 실패 신호로 푼다
        if (!tearingDown) { _log.Warn("Account deleted on server but local wipe was skipped — 로컬 데이터가 남았다"); PublishDeletionSignal(new AccountDeletionFailed()); }
        // Returns false when the wipe was skipped because another teardown holds the logging-out
        // gate. On success, AccountDeletionCompleted is published from inside the wipe, not here.
        return tearingDown;
    }

    // 삭제 사건은 신호로 낸다
    private void PublishDeletionSignal(AppEvent signal)
    {
        // Bus failures are swallowed so that a broken subscriber cannot interrupt a deletion
        // already under way.
        try { _bus.Publish(signal); }
        catch (Exception ex) { _log.Warn("Account deletion signal failed — {Signal} {Kind}", signal.GetType().Name, ex.GetType().Name); }
    }

    // 연결된 메일 계정을 분리한다. 계정 줄이 사라졌으면 IMAP·저장소·자격증명도 정리한다.
    public async Task<UnlinkResult> UnlinkEmailAsync(string email, CancellationToken ct = default, bool force = false)
    {
        // A null or blank email returns Skipped without calling the server or touching local
        // state.
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return UnlinkResult.Skipped;

        _log.Info("Unlink requested: {Email}", trimmed);

        // UnlinkEmail decides whether the server accepted the unlink. On Skipped or ServerFailed,
        // nothing local is touched.
        var result = await _users.UnlinkEmail(trimmed, ct, force);
        if (result is UnlinkResult.Skipped or UnlinkResult.ServerFailed)
            return result;

        // Re-lookup post-unlink: linked users keep their row; local-only users keep theirs
        var row = await _repo.GetAsync(trimmed, ct);
        // A missing row after a successful unlink means the account is gone from this device, so
        // its IMAP session, store, sync state and credentials are removed here.
        if (row == null)
        {
            // Server-confirmed: tear down IMAP, delete the per-user store, and wipe
            // this account's credentials.
            try { await _imapIdle.StopAsync(trimmed); }
            catch (Exception ex) { _log.Warn(ex, "Unlink IMAP stop failed for {Email}: {Err}", trimmed, ex.Message); }

            // 잠긴 파일은 pending-delete 마커로 약속되므로 약속의 성립으로 기록한다
            var storeCleared = _persistence.DeleteStoreFor(trimmed, "unlink");
            // The per-account sync state is reset only when a SyncStateManager was supplied.
            if (_syncState is not null) await _syncState.ResetAsync(trimmed);
            // Plus adds up the removed, attempted and failed counts of the two removals, so
            // unlinkCreds.Ok covers both the token bundle and the secret.
            var unlinkCreds = _credentials.RemoveTokenBundle(trimmed).Plus(_credentials.RemoveSecret(trimmed));
            if (storeCleared && unlinkCreds.Ok)
                _log.Info("Linked account fully unlinked + store/credentials removed: {Email} (credentials {CredRemoved}/{CredTotal})", trimmed, unlinkCreds.Removed, unlinkCreds.Total);
            else if (storeCleared)
                _log.Warn("Linked account unlinked + store removed; credentials 폐기 {CredRemoved}/{CredTotal} · 실패 {CredFailed}(첫 kind={CredKind}) — OS 저장소에 비밀이 남았을 수 있다: {Email}", unlinkCreds.Removed, unlinkCreds.Total, unlinkCreds.Failed, unlinkCreds.FirstFailKind ?? "?", trimmed);
            else
                _log.Warn("Linked account unlinked; credentials {CredRemoved}/{CredTotal} · 실패 {CredFailed} but store delete FAILED (locked) — pending-delete 마커 기록, 다음 부팅에 정리: {Email}", unlinkCreds.Removed, unlinkCreds.Total, unlinkCreds.Failed, trimmed);
            // A locked store or any failed credential removal turns the result into LocalPartial.
            // Otherwise the result from UnlinkEmail is returned unchanged.
            if (!storeCleared || !unlinkCreds.Ok)
                result = UnlinkResult.LocalPartial;
        }
        else
        {
            _log.Warn("Unlink: account row still present after UnlinkEmail — IMAP/store/credentials kept: {Email} (provider={Provider})",
                trimmed, row.Provider ?? "?");
            // A row that still exists after the unlink always gives LocalPartial, and that
            // account's IMAP, store and credentials are kept.
            result = UnlinkResult.LocalPartial;
        }

        return result;
    }

    /// <summary>
    /// Returns (ok, unrevoked providers, failure, accountGone) and never throws; every exception
    /// becomes a failed tuple. A session token is required only when no explicit bearer is passed.
    /// Without a bearer, this method sets no Authorization header itself.
    /// </summary>
    private async Task<(bool ok, List<string> revokeUnsupported, Exception failure, bool accountGone)> CallServerAuthDeleteAsync(
        string path, CancellationToken ct, string confirmAction = null, string bearerToken = null)
    {
        // The failure returns share this empty list, so callers never get a null
        // revokeUnsupported.
        var none = new List<string>();
        if (bearerToken is null && string.IsNullOrEmpty(_sessionTokens.CurrentToken))
        {
            _log.Warn("{Path} skipped — no session token", path);
            return (false, none, new InvalidOperationException("no_session_token"), false);
        }
        try
        {
            using var http = _api.CreateClient();
            // success carries {revoke_unsupported_providers:[…]}
            HttpRequestMessage Start()
            {
                var message = new HttpRequestMessage(HttpMethod.Delete, path);
                if (bearerToken is not null)
                    message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
                return message;
            }
            // Without a confirmAction, the plain send is wrapped in a ConfirmedResponse so both
            // branches are disposed the same way. With one, ServerConfirm.SendAsync receives the
            // Start factory instead of a single prebuilt message.
            var response = confirmAction is null
                ? new ServerConfirm.ConfirmedResponse(await http.SendAsync(Start(), ct), false)
                : await ServerConfirm.SendAsync(http, Start, confirmAction, allowPromptReply: true, ct: ct);
            using var sent = response;
            var resp = sent.Response;
            if (resp.IsSuccessStatusCode)
            {
                _log.Info("{Path} OK ({Code})", path, (int)resp.StatusCode);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return (true, ParseRevokeUnsupported(body), null, false);
            }
            // 401 이면 서버가 보낸 에러 코드(body)로 계정이 사라졌는지 본다. body 읽기 실패는 계정 없음으로 보지 않는다.
            bool gone = false;
            // Only a 401 body is read, to spot ACCOUNT_GONE. Example: 401 with an account-gone
            // body gives (false, [], HttpRequestException(401), true); a 403 gives accountGone
            // false. If the body cannot be read, accountGone stays false.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                try
                {
                    var errBody = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                    gone = IsAlreadyGoneResponse((int)resp.StatusCode, errBody);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch (Exception ex)
                {
                    _log.Debug("서버 401 몸통 읽기 실패 — 계정 없음으로 보지 않는다 kind={Kind}", ex.GetType().Name);
                }
            }
            _log.Warn("{Path} returned {Code} accountGone={Gone}", path, (int)resp.StatusCode, gone);
            // The HttpRequestException carries the StatusCode, so callers can tell 401/403 apart
            // from other failures.
            return (false, none, new HttpRequestException($"{path} returned {(int)resp.StatusCode}", null, resp.StatusCode), gone);
        }
        catch (Exception ex)
        {
            // This catch also takes timeouts from linked cancellation tokens, so a timed-out
            // logout returns a failure instead of throwing.
            _log.Warn("{Path} failed: {Err}", path, ex.Message);
            return (false, none, ex, false);
        }
    }

    /// <summary>
    /// Requires both the 401 status and a body that SessionTokenManager.IsAccountGone recognizes.
    /// </summary>
    internal static bool IsAlreadyGoneResponse(int status, string body)
        => status == 401 && SessionTokenManager.IsAccountGone(body);

    private List<string> ParseRevokeUnsupported(string body)
    {
        // Never returns null. It returns an empty list for a blank body, a non-object root, a
        // missing or non-array property, or a parse error. Example:
        // {"revoke_unsupported_providers":["microsoft", 3, " "]} gives ["microsoft"], because
        // non-strings and blank strings are skipped.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(body)) return result;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object) return result;
            if (!doc.RootElement.TryGetProperty("revoke_unsupported_providers", out var arr)) return result;
            if (arr.ValueKind != System.Text.Json.JsonValueKind.Array) return result;
            foreach (var item in arr.EnumerateArray())
            {
                var s = item.ValueKind == System.Text.Json.JsonValueKind.String ? item.GetString() : null;
                if (!string.IsNullOrWhiteSpace(s)) result.Add(s);
            }
        }
        catch (Exception ex)
        {
            _log.Warn("revoke_unsupported_providers 파싱 실패(무시): {Err}", ex.Message);
        }
        return result;
    }

    private async Task PresentRevokeNoticeAsync(IReadOnlyList<string> providers)
    {
        // A null or empty list shows nothing. This is the usual case for account_gone and for
        // deletions with nothing left unrevoked.
        if (providers is null || providers.Count == 0) return;
        try
        {
            var loc = AppServices.Get<Utilities.LocalizationManager>();
            string l(string k, params object[] a) => loc is not null ? (a.Length == 0 ? loc.L(k) : loc.L(k, a)) : k;

            var nice = new List<string>();
            foreach (var p in providers)
            {
                // Entries are trimmed and blank ones dropped. "microsoft" in any case becomes
                // "Microsoft"; any other name only has its first letter upper-cased. Example: ["
                // google", "MICROSOFT"] gives "Google, Microsoft".
                var t = p.Trim();
                if (t.Length == 0) continue;
                nice.Add(string.Equals(t, "microsoft", StringComparison.OrdinalIgnoreCase) ? "Microsoft" : char.ToUpperInvariant(t[0]) + t.Substring(1));
            }
            if (nice.Count == 0) return;
            var names = string.Join(", ", nice);

            _log.Warn("Account deleted but provider permission not revoked server-side: {Providers} — 사용자 안내 표시", names);

            // 안내 창은 화면이 있는 앱에서만 열린다
            if (!UiThread.HasUi)
            {
                _log.Warn("revoke 안내 스킵 — 화면 없음(헤드리스)");
                return;
            }
            var title = l("settings.deleteAccountRevokeNoticeTitle");
            // The joined names are passed twice because the body text takes them as two format
            // arguments.
            var message = l("settings.deleteAccountRevokeNoticeBody", names, names);
            var confirm = l("common.confirm");
            // The notice is posted to the UI thread and raced against RevokeNoticeMaxWait. On
            // timeout the method returns and the wipe goes on to relaunch.
            var shown = UiThread.PostAsync(() => Lanrera.Windows.ViewModels.UserPrompt.Notify(title, message, confirm));
            // 안내 창 때문에 삭제 정리가 영영 못 끝나지 않도록 묶는다
            if (!ReferenceEquals(await Task.WhenAny(shown, Task.Delay(RevokeNoticeMaxWait)).ConfigureAwait(false), shown))
                _log.Warn("revoke 안내 대기 상한({Sec}s) 초과 — 재기동을 진행한다(창은 종료가 닫는다)", (int)RevokeNoticeMaxWait.TotalSeconds);
        }
        catch (Exception ex)
        {
            _log.Warn("revoke 안내 표시 실패(무시): {Err}", ex.Message);
        }
    }

    /// <summary>
    /// Only Soft keeps stores and credentials. Hard, Delete and AccountGone all remove them.
    /// </summary>
    internal static bool PreservesUserData(TeardownMode mode) => mode == TeardownMode.Soft;

    // 모드별 초기화 범위
    internal static LogoutResetScope ResetScopeFor(TeardownMode mode) => mode switch
    {
        TeardownMode.Soft => LogoutResetScope.Soft,
        TeardownMode.Delete => LogoutResetScope.Delete,
        TeardownMode.AccountGone => LogoutResetScope.Delete,
        _ => LogoutResetScope.Hard,
    };

    /// <summary>
    /// Only AccountGone maps to account_gone. Delete, and any other mode passed in, maps to
    /// account_deleted.
    /// </summary>
    internal static string WipeReasonFor(TeardownMode mode)
        => mode == TeardownMode.AccountGone ? AccountGoneWipeReason : AccountDeletedWipeReason;

    internal const string AccountGoneWipeReason = "account_gone";
    internal const string AccountDeletedWipeReason = "account_deleted";

    /// <summary>
    /// An exact ordinal match, so only the account_gone reason takes quarantine copies before the
    /// wipe.
    /// </summary>
    internal static bool QuarantinesBeforeWipe(string reason)
        => string.Equals(reason, AccountGoneWipeReason, StringComparison.Ordinal);

    // 계정 삭제급 초기화의 단일 자리 — 정상 삭제와 서버에서 계정이 사라진 경우(account_gone)가 같이 쓴다.
    // 다른 계정이 남는 기기에서는 떠나는 계정의 것만 치운다.
    private async Task<bool> PerformDeleteWipeAsync(
        CancellationToken ct, string reason = AccountDeletedWipeReason, IReadOnlyList<string> revokeUnsupported = null)
    {
        // If another teardown already holds the logging-out gate, the method returns false before
        // changing anything. Callers then report the deletion as failed.
        if (!AppErrorSender.TryEnterLoggingOut())
        {
            _log.Warn("Delete wipe skipped — already logging out");
            return false;
        }
        IsDeleteWipeInProgress = true;
        // completed becomes true only after the relaunch step. Any exception before that makes the
        // finally block release the logging-out flag and the persistence gate, and clear
        // AccountDeparture.Current.
        var completed = false;
        try
        {
            _log.Info("Delete wipe started (reason={Reason}, revokeUnsupported={Revoke})", reason, revokeUnsupported?.Count ?? 0);
            // The departing account is judged before anything is stopped or deleted, and the
            // result is published in AccountDeparture.Current for other components during the
            // wipe. A null departure means nobody else remains, so the whole device is wiped.
            var departure = await AssessDepartureAsync(ct);
            AccountDeparture.Current = departure;
            QuarantineSnapshot quarantine = null;
            AccountGoneNotice goneNotice = null;
            // Quarantine copies are taken only for account_gone, and stores belonging to other
            // accounts are skipped.
            if (QuarantinesBeforeWipe(reason))
                (quarantine, goneNotice) = PrepareAccountGoneSafetyNet(departure?.ForeignStoreNames);
            try { AuthSessionSensor.LogoutStarted(null, AuthSessionSensor.LogoutSource.AccountDeleted); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "telemetry.LogoutStarted"); }

            if (_workflowReset is not null)
            {
                try { await _workflowReset.ResetAllAsync(ct, departure); }
                catch (Exception ex) { _log.Warn("WorkflowLogoutReset failed: {Err}", ex.Message); }
            }

            // Accounts are listed before any connection is stopped or data deleted. If listing
            // fails, the wipe continues with an empty list, so no per-account IMAP stop, row
            // delete or scoped credential removal takes place.
            IReadOnlyList<UserEntity> accounts;
            try { accounts = await _repo.ListAllAsync(ct); }
            catch (Exception ex)
            {
                _log.Warn(ex, "Delete wipe step failed — {Step} (계정 0개로 진행)", "UserRepository.ListAllAsync");
                accounts = Array.Empty<UserEntity>();
            }

            try { _accessTokens?.StopAutoRefresh(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "AccessToken.StopAutoRefresh"); }

            // Live connections are closed before state and storage are cleared, so no IMAP, socket
            // or sync work writes into stores that are being removed.
            await StopLiveConnectionsAsync(accounts);

            try { AutoAiTriggerService.Shared.Stop(); }
            catch (Exception ex) { _log.Warn("AutoAI trigger stop failed: {Err}", ex.Message); }
            try { MailArrivalAlarmService.Shared.Stop(); }
            catch (Exception ex) { _log.Warn("Mail alarm service stop failed: {Err}", ex.Message); }
            try { _workflow?.StopListening(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "Workflow.StopListening"); }
            try { _workflow?.ClearAllForLogout(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "Workflow.ClearAllForLogout"); }

            // When other accounts remain, the listed rows are deleted here one by one and the user
            // store files are kept. When nobody remains, the rows go with the whole-device wipe
            // below.
            if (departure?.OthersRemain ?? false)
            {
                var rowsRemoved = 0;
                foreach (var u in accounts)
                {
                    try
                    {
                        await _repo.DeleteAsync(u.Email, CancellationToken.None);
                        rowsRemoved++;
                    }
                    catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "UserRepository.DeleteAsync"); }
                }
                _log.Info("Delete wipe — 이 계정 계정 줄 {Rows}/{Total} 지움(다른 계정이 남는 기기 — 사용자 저장소 파일은 남김)", rowsRemoved, accounts.Count);
            }

            // The order matters. First runtime state is quiesced, then in-flight saves are drained
            // for up to 2000 ms and the local-state wipe begins, then containers are closed, and
            // then the code waits for SQLite handles before deleting anything. Skipping a step
            // leaves files open that the wipe would fail to delete.
            try { Core.RuntimeStateRegistry.Shared.PrepareForStoreTeardown(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "RuntimeState.PrepareForStoreTeardown"); }

            try
            {
                // A timed-out drain only logs a warning; the wipe goes ahead anyway.
                if (!PersistenceTeardownGate.BeginTeardownAndDrain(2000))
                    _log.Warn("Delete wipe — in-flight save drain timeout(2s), wipe 강행");
                PersistenceTeardownGate.BeginLocalStateWipe();
            }
            catch (Exception ex) { _log.Warn("Teardown gate drain failed: {Err}", ex.Message); }

            try { _persistence.CloseAllContainers(); }
            catch (Exception ex) { _log.Warn("CloseAllContainers failed: {Err}", ex.Message); }

            // Allow SQLite handles to release before wiping the directory.
            await Task.Delay(SqliteTeardownDelayMs).ConfigureAwait(false);

            // The mail retry cache is cleaned only when a MailRetryManager was supplied.
            try { _mailRetry?.Cleanup(); }
            catch (Exception ex) { _log.Warn("FailedUIDCache cleanup failed: {Err}", ex.Message); }

            // account_gone 격리의 큰 스토어 이동 — wipe 가 지우기 전에 옮긴다
            if (quarantine is { LargeStores.Count: > 0 })
            {
                // Large stores are moved after the containers are closed and before the wipe. A
                // store that fails to move stays in place and is deleted with everything else.
                var (moved, leftBehind) = AccountGoneQuarantine.MoveLargeStores(quarantine);
                if (leftBehind > 0)
                    _log.Warn("[#2619] account_gone 큰 스토어 격리 이동 — moved={Moved} **failed={Failed}**(그 파일은 wipe 가 지운다) folder={Folder}",
                        moved, leftBehind, Path.GetFileName(quarantine.Destination));
                else
                    _log.Info("[#2619] account_gone 큰 스토어 격리 이동 — moved={Moved} failed=0 folder={Folder}",
                        moved, Path.GetFileName(quarantine.Destination));
            }

            // leftover and retryLost are reported in AccountDeletionCompleted. othersRemain also
            // requires _paths, because the scoped wipe needs the app paths.
            var leftover = 0;
            var retryLost = false;
            var othersRemain = (departure?.OthersRemain ?? false) && _paths is not null;
            try
            {
                // Auto-created document-folder entries are purged only when both the app paths and
                // a non-empty departure primary key exist; otherwise the counts are (0, 0).
                var (acd, acf) = _paths is not null && departure?.PrimaryKey is { Length: > 0 } primaryKey
                    ? Core.AutoCreatedFileLedger.PurgeForAccount(_paths.RootDir, primaryKey)
                    : (0, 0);

                // With others remaining, only the departing account is wiped. Otherwise all local
                // state is wiped, and a null _paths gives (0, 0).
                var (wipedDirs, wipeFailed) = othersRemain
                    ? AccountDeparture.WipeDepartingAccount(departure, _paths, _persistence)
                    : _paths?.WipeAllLocalState() ?? (0, 0);
                if (othersRemain)
                {
                    // In the scoped case the cached owner fingerprint and the recorded device
                    // owner are cleared explicitly, so the next login checks ownership again.
                    _confirmedOwnerFp = null;
                    DeviceAccountOwner.Forget(DeviceAccountOwner.FilePath(_paths.RootDir), AccountDeletedWipeReason);
                }
                // Example: wipeFailed 2, acf 0, and neither WipeRetryLost nor PendingMarkerLost
                // set gives leftover 2 and retryLost false, so the next start retries the
                // deletion. Any failure to purge the ledger makes retryLost true.
                leftover = wipeFailed + acf;
                retryLost = acf > 0 || (wipeFailed > 0 && (_paths?.WipeRetryLost == true || _persistence?.PendingMarkerLost == true));
                if (acd > 0 || acf > 0) _log.Info("Delete wipe — 문서 폴더 자동 표 지움 {Deleted} · 실패 {Failed}", acd, acf);
                if (retryLost) _log.Error("Delete wipe — 못 지운 항목 {Failed} · 다음 시작이 지울 표식도 못 남김(사용자에게 알린다)", leftover);
                if (wipeFailed > 0)
                    _log.Warn("Delete wipe — local state 삭제 {Deleted} / **실패 {Failed}** (잔재가 디스크에 남았다 · 다음 시작 때 한 번 더 지운다)", wipedDirs, wipeFailed);
                else
                    _log.Info("Delete wipe — local state 삭제 {Deleted} / 실패 0", wipedDirs);
            }
            catch (Exception ex) { _log.Warn("WipeAllLocalState failed: {Err}", ex.Message); }

            // The departure is passed so conversation cleanup removes only the departing account's
            // entries when others remain.
            ForgetDepartedAccountLocals(_users, _paths?.RootDir, _log, TeardownMode.Delete, departure);

            try { Core.RuntimeStateRegistry.Shared.TeardownForLogout(ResetScopeFor(TeardownMode.Delete)); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "RuntimeState.TeardownForLogout"); }

            try { EmailContentCache.Shared.ClearAllCache(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "EmailContentCache.ClearAllCache"); }
            try { _imagePipeline?.ClearAllCache(); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "ImagePipeline.ClearAllCache"); }

            // The session token is cleared only after the wipe. The server call that needed it has
            // already finished.
            _sessionTokens.ClearToken();

            // 다른 계정이 남으면 떠나는 계정의 자격증명만, 아니면 전부 지운다
            var creds = default(CredentialRemoval);
            // With others remaining, only the departing account's secrets are removed. Otherwise
            // one prefix sweep removes every Lanrera credential. A throw counts as 1 attempted /
            // 1 failed.
            if (departure?.OthersRemain ?? false)
            {
                // Only the listed accounts' token bundles and secrets are removed, so other
                // accounts keep their credentials.
                foreach (var u in accounts)
                {
                    try { creds = creds.Plus(_credentials.RemoveTokenBundle(u.Email)).Plus(_credentials.RemoveSecret(u.Email)); }
                    catch (Exception ex)
                    {
                        _log.Warn("Credential remove failed (scoped): {Err}", ex.GetType().Name);
                        creds = creds.Plus(new CredentialRemoval(0, 1, 1, ex.GetType().Name));
                    }
                }
            }
            else
            {
                try { creds = _credentials.RemoveAllLanreraCredentials(); }
                catch (Exception ex)
                {
                    _log.Warn("Credential prefix sweep failed: {Err}", ex.Message);
                    creds = new CredentialRemoval(0, 1, 1, ex.GetType().Name);
                }
            }

            _session.SignOut(true, false);

            // In a whole-device wipe, a sweep after sign-out adds its failure count to leftover.
            // Those leftovers mark retryLost when the paths report that the retry record could not
            // be kept.
            if (!othersRemain && _paths is not null)
            {
                leftover += _paths.SweepAfterWipe().Item2;
                retryLost |= leftover > 0 && _paths.WipeRetryLost;
            }

            if (creds.Ok)
                _log.Info("Delete wipe complete (accounts={Count}, reason={Reason}, credentials {CredRemoved}/{CredTotal})", accounts.Count, reason, creds.Removed, creds.Total);
            else
                _log.Warn("Delete wipe complete — credentials 폐기 {CredRemoved}/{CredTotal} · 실패 {CredFailed}(첫 kind={CredKind}) (accounts={Count}, reason={Reason}) — OS 저장소에 비밀이 남았을 수 있다", creds.Removed, creds.Total, creds.Failed, creds.FirstFailKind ?? "?", accounts.Count, reason);

            try { AuthSessionSensor.LogoutSuccess(null, AuthSessionSensor.LogoutSource.AccountDeleted); }
            catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "telemetry.LogoutSuccess"); }

            // Shown for both reasons. An account_gone wipe passes no provider list and a
            // gone-during-delete passes an empty one, so in practice only a normal deletion can
            // show this notice.
            await PresentRevokeNoticeAsync(revokeUnsupported);

            // The deletion signal and its delays happen only for account_deleted, which gives the
            // UI time to show the result before the relaunch.
            if (reason == AccountDeletedWipeReason)
            {
                await Task.Delay(DeletionSettleDelay);
                PublishDeletionSignal(new AccountDeletionCompleted(leftover, retryLost));
                await Task.Delay(leftover > 0 ? DeletionLeftoverNoticeDelay : DeletionRelaunchDelay);
            }

            // A no-op for account_deleted, because no gone notice was prepared.
            await PresentAccountGoneNoticeAsync(goneNotice);

            // If scheduling the relaunch throws, the persistence gate and IsDeleteWipeInProgress
            // are released so the running app is not left stuck. The logging-out flag stays set,
            // because completed still becomes true.
            try { AppRelauncher.Shared.Relaunch(null); }
            catch (Exception ex)
            {
                _log.Warn("AppRelauncher schedule failed: {Err} — 영속 게이트 해제(고착 방지)", ex.Message);
                try { PersistenceTeardownGate.Reset(); }
                catch (Exception gex) { _log.Warn(gex, "Delete wipe step failed — {Step}", "PersistenceTeardownGate.Reset"); }
                IsDeleteWipeInProgress = false;
            }
            completed = true;
            return true;
        }
        finally
        {
            if (!completed)
            {
                // 비정상 이탈 — 로그아웃 억제 플래그와 영속 게이트를 푼다
                try { AppErrorSender.IsLoggingOut = false; } catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "IsLoggingOut reset"); }
                try { PersistenceTeardownGate.Reset(); } catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "PersistenceTeardownGate.Reset"); }
                AccountDeparture.Current = null;
                _log.Warn("Delete wipe aborted — logging-out 억제 플래그·영속 게이트 해제(비정상 이탈)");
            }
        }
    }

    // wipe 전에 떠나는 계정을 판정한다 — 부작용 없는 판정이다
    private async Task<AccountDeparture?> AssessDepartureAsync(CancellationToken ct)
    {
        // Without app paths no departure can be judged. The null result leads the wipe to the
        // whole-device branch.
        if (_paths is null) return null;
        try
        {
            var primary = _users.CurrentPrimaryEmail;
            IReadOnlyList<UserEntity> rows;
            try { rows = await _repo.ListAllAsync(ct); }
            catch (Exception ex)
            {
                _log.Warn(ex, "Delete wipe step failed — {Step} (계정 줄 없이 판정)", "UserRepository.ListAllAsync");
                rows = Array.Empty<UserEntity>();
            }
            var emails = rows.Select(u => u.Email).ToList();
            // The current primary is appended even if it is already in the rows, so it is still
            // included when reading the rows failed and the list is empty.
            if (!string.IsNullOrEmpty(primary)) emails.Add(primary);
            return AccountDeparture.Assess(_paths, _persistence, primary, emails);
        }
        catch (Exception ex) { _log.Warn(ex, "Delete wipe step failed — {Step}", "AccountDeparture.Assess"); return null; }
    }

    private async Task<bool> PerformTeardownAsync(TeardownMode mode, CancellationToken ct,
                                                   string reason = "token_expired",
                                                   IReadOnlyList<string> revokeUnsupported = null)
    {
        // Delete/AccountGone: dedicated wipe path
        if (mode == TeardownMode.Delete || mode == TeardownMode.AccountGone)
        {
            // Delete and AccountGone are recorded as an account-deleted logout and then delegated.
            // The wipe takes the logging-out gate itself, so it is not taken here.
            try { AuthLifecycleTracker.Shared.RecordLogout(AuthSessionSensor.LogoutSource.AccountDeleted); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "telemetry.RecordLogout", mode.ToString()); }
            return await PerformDeleteWipeAsync(ct, WipeReasonFor(mode), revokeUnsupported);
        }

        // A second teardown while one is running returns false without doing anything.
        if (!AppErrorSender.TryEnterLoggingOut())
        {
            _log.Warn("Teardown skipped — already logging out");
            return false;
        }
        var completed = false;
        try
        {
            // Soft logout preserves user stores and credentials.
            var preserve = PreservesUserData(mode);
            // For Hard teardown the reason is replaced with user_action. The reason appears only
            // in the completion log.
            if (!preserve)
                reason = "user_action";
            var teardownSource = preserve ? AuthSessionSensor.LogoutSource.TokenExpired : AuthSessionSensor.LogoutSource.UserAction;
            try { AuthSessionSensor.LogoutStarted(null, teardownSource); AuthLifecycleTracker.Shared.RecordLogout(teardownSource); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "telemetry.LogoutStarted", mode.ToString()); }

            // 1. Stop access-token auto-refresh
            try { _accessTokens?.StopAutoRefresh(); }
            catch (Exception ex) { _log.Warn("AccessToken auto-refresh stop failed: {Err}", ex.Message); }

            // 2. List accounts BEFORE any wipe
            IReadOnlyList<UserEntity> accounts;
            // Accounts are listed before anything is deleted, because the credential, store and
            // row removals below all work from this list.
            try { accounts = await _repo.ListAllAsync(ct); }
            catch (Exception ex) { _log.Warn("Teardown account list failed: {Err}", ex.Message); accounts = Array.Empty<UserEntity>(); }

            // 3. Close network-owned access before mutable state/storage cleanup.
            await StopLiveConnectionsAsync(accounts);

            try { _workflow?.StopListening(); } catch (Exception ex) { _log.Warn("Workflow stopListening failed: {Err}", ex.Message); }
            try { _workflow?.ClearAllForLogout(); } catch (Exception ex) { _log.Warn("Workflow clear failed: {Err}", ex.Message); }

            // Workflow runs are stopped after listening stops, so no new run starts in between.
            if (_workflow is not null)
            {
                try { await _workflow.StopRunsForLogoutAsync(); }
                catch (Exception ex) { _log.Warn("Workflow run stop failed: {Err}", ex.Message); }
            }

            // Hard logout flushes queued workflow/alarm changes before the local wipe.
            if (!preserve)
            {
                // Queued workflow and alarm changes are flushed while the token and network state
                // still exist, because the Hard wipe deletes them locally afterwards.
                if (_workflowSync is not null)
                {
                    try { await _workflowSync.FlushBeforeHardLogoutAsync(); }
                    catch (Exception ex) { _log.Warn("Workflow flush failed: {Err}", ex.Message); }
                }
                if (_alarmSync is not null)
                {
                    try { await _alarmSync.FlushPendingBeforeLogoutAsync(); }
                    catch (Exception ex) { _log.Warn("Alarm sync flush failed: {Err}", ex.Message); }
                }
                try { Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.WipeLocal(); }
                catch (Exception ex) { _log.Warn("Alarm history wipe failed: {Err}", ex.Message); }
            }

            // 4. Stop JWT auto-refresh + clear in-memory access token
            try { _sessionTokens.StopAutoRefresh(); }
            catch (Exception ex) { _log.Warn("Session auto-refresh stop failed: {Err}", ex.Message); }
            // The in-memory token is cleared in both modes. In Soft mode the credentials on disk
            // are left in place.
            _sessionTokens.ClearToken();

            var exportsFailed = 0;
            if (!preserve)
            {
                // 5. Remove persisted credentials for every known account.
                var creds = default(CredentialRemoval);
                // Example: two accounts with both removals succeeding give 4 of 4 removed; a
                // single failed removal makes creds.Ok false and logs a warning.
                foreach (var acc in accounts)
                    creds = creds.Plus(_credentials.RemoveTokenBundle(acc.Email)).Plus(_credentials.RemoveSecret(acc.Email));
                if (creds.Ok)
                    _log.Info("Teardown — credentials removed {CredRemoved}/{CredTotal} for {Count} account(s) (mode={Mode})", creds.Removed, creds.Total, accounts.Count, mode.ToString());
                else
                    _log.Warn("Teardown — credentials 폐기 {CredRemoved}/{CredTotal} · 실패 {CredFailed}(첫 kind={CredKind}) for {Count} account(s) (mode={Mode}) — OS 저장소에 비밀이 남았을 수 있다", creds.Removed, creds.Total, creds.Failed, creds.FirstFailKind ?? "?", accounts.Count, mode.ToString());

                // 6. Clear caches (mail content + image pipeline)
                try { EmailContentCache.Shared.ClearAllCache(); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "EmailContentCache.ClearAllCache", mode.ToString()); }
                try { _imagePipeline?.ClearAllCache(); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "ImagePipeline.ClearAllCache", mode.ToString()); }

                // 7. Quiesce remaining mutable state before store teardown.
                try { Core.RuntimeStateRegistry.Shared.PrepareForStoreTeardown(); }
                catch (Exception ex) { _log.Warn("Prepare-for-store-teardown failed: {Err}", ex.Message); }

                // 8. Close containers, then delete the mail stores.
                try { _persistence.CloseAllContainers(); }
                catch (Exception ex) { _log.Warn("CloseAllContainers failed: {Err}", ex.Message); }
                // Mail stores are deleted only after CloseAllContainers. Locked stores are counted
                // as failed and marked for deletion at the next start. The row emails are passed
                // so the AI backfill ledger is unmarked for the same accounts.
                DeleteMailStoresForHardLogout(_persistence, accounts.Select(u => u.Email).ToList(), _backfillLedger, _log);
                _paths?.SweepTempCopies(null, null);
                exportsFailed = _paths?.PurgeDataExports("hard_logout").Item2 ?? 0;

                // 9. Clear user repository
                foreach (var u in accounts)
                {
                    try { await _repo.DeleteAsync(u.Email, ct); }
                    catch (Exception ex) { _log.Warn("User row delete failed for {Email}: {Err}", u.Email, ex.Message); }
                }
                // Hard mode only marks the conversation files as unowned. Afterwards the owner
                // cache and the recorded owner are cleared so the next login checks ownership
                // again.
                ForgetDepartedAccountLocals(_users, _paths?.RootDir, _log, mode);
                _confirmedOwnerFp = null;
                DeviceAccountOwner.Forget(DeviceAccountOwner.FilePath(_paths?.RootDir), "hard_logout");
            }

            // Soft teardown maps to the Soft reset scope and Hard teardown to Hard, via
            // ResetScopeFor.
            try { Core.RuntimeStateRegistry.Shared.TeardownForLogout(ResetScopeFor(mode)); }
            catch (Exception ex) { _log.Warn("Runtime state teardown failed: {Err}", ex.Message); }

            _session.SignOut(false, preserve);

            // Logs are purged only in Hard mode and only after the sign-out, so the teardown's own
            // log lines above are written before the purge.
            if (!preserve && _paths is not null)
            {
                try { _paths.PurgeLogs("hard_logout"); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "AppPaths.PurgeLogs", mode.ToString()); }
                if (exportsFailed > 0)
                    _log.Warn("Teardown — 내려받기 임시 폴더를 다 못 지움 실패 {Failed} (mode={Mode})", exportsFailed, mode.ToString());
            }

            _log.Info("Teardown complete (mode={Mode}, accounts={Count}, reason={Reason})", mode, accounts.Count, reason);
            try { AuthSessionSensor.LogoutSuccess(null, teardownSource); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "telemetry.LogoutSuccess", mode.ToString()); }
            completed = true;
            return true;
        }
        finally
        {
            // On an abnormal exit, both the logging-out flag and the delete-wipe flag are cleared
            // so later sign-outs are not blocked.
            if (!completed)
            {
                try { AppErrorSender.IsLoggingOut = false; } catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step}", "IsLoggingOut reset"); }
                AuthManager.IsDeleteWipeInProgress = false;
                _log.Warn("Teardown aborted — logging-out 억제 플래그 해제(비정상 이탈)");
            }
        }
    }

    private async Task StopLiveConnectionsAsync(IReadOnlyList<UserEntity> accounts)
    {
        // Stops run in a fixed order: each account's IDLE session, the health monitor, a forced
        // disconnect of all IMAP operations, the socket, and finally the sync results and sync
        // state. Each step has its own try/catch. The method then waits StopSettleDelayMs (1000
        // ms) so that stopped work can finish before stores are touched.
        foreach (var u in accounts)
        {
            try { await _imapIdle.StopAsync(u.Email); }
            catch (Exception ex) { _log.Warn("IMAP stop failed for {Email}: {Err}", u.Email, ex.Message); }
        }
        try { await _imapIdle.StopHealthMonitorAsync(); }
        catch (Exception ex) { _log.Warn("IDLE health monitor stop failed: {Err}", ex.Message); }
        if (_imapLifecycle is not null)
        {
            try { await _imapLifecycle.ForceDisconnectAllAsync(); }
            catch (Exception ex) { _log.Warn("IMAP force-disconnect-all failed: {Err}", ex.Message); }
        }
        try { await _ws.StopAsync(true); }
        catch (Exception ex) { _log.Warn("WebSocket stop failed: {Err}", ex.Message); }
        try { _syncCoordinator.ResetIMAPResults(); }
        catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step}", "SyncCoordinator.ResetIMAPResults"); }
        try { _syncState?.ResetAll(); }
        catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step}", "SyncState.ResetAll"); }
        await Task.Delay(StopSettleDelayMs).ConfigureAwait(false);
    }

    private const int SqliteTeardownDelayMs = 500;
    private const int StopSettleDelayMs = 1000;

    /// <summary>
    /// Returns (removed, failed, organized orphans). Blank emails are skipped without counting as
    /// failures, although the log total still includes them. Example: three emails with one store
    /// locked give (2, 1, n) and a warning. The orphan sweep and the ledger unmark run even when
    /// some deletions failed. Both Hard logout and account-switch cleanup use this method.
    /// </summary>
    internal static (int removed, int failed, int organized) DeleteMailStoresForHardLogout(
        PersistenceController persistence,
        IReadOnlyList<string> accountEmails,
        Lanrera.Windows.AiProposal.Services.IAiBackfillLedger ledger,
        AuthLogger log)
    {
        var removed = 0;
        var failed = 0;
        foreach (var email in accountEmails)
        {
            if (string.IsNullOrWhiteSpace(email)) continue;
            try
            {
                // 잠긴 저장소는 pending-delete 마커로 약속된다
                if (persistence.DeleteStoreFor(email, "hard_logout")) removed++;
                else failed++;
            }
            catch (Exception ex)
            {
                failed++;
                log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "PersistenceController.DeleteStoreFor", TeardownMode.Hard.ToString());
            }
        }
        var organized = 0;
        try { organized = persistence.SweepOrphanStoreFiles(); }
        catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "PersistenceController.SweepOrphanStoreFiles", TeardownMode.Hard.ToString()); }

        if (ledger is not null && accountEmails.Count > 0)
        {
            try { ledger.Unmark(accountEmails); }
            catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "AiBackfillLedger.Unmark", TeardownMode.Hard.ToString()); }
        }
        if (failed == 0)
        {
            log.Info("Teardown — mail stores removed {Deleted}/{Total} · orphans {Orphans} (mode={Mode})",
                removed, accountEmails.Count, organized, TeardownMode.Hard.ToString());
        }
        else
        {
            log.Warn("Teardown — mail stores removed {Deleted}/{Total} · 실패 {Failed}(pending-delete 표식 — 다음 부팅에 지운다) · orphans {Orphans} (mode={Mode})",
                removed, accountEmails.Count, failed, organized, TeardownMode.Hard.ToString());
        }
        return (removed, failed, organized);
    }

    // 방금 떠난 계정의 지역 상태를 잊는다
    internal static void ForgetDepartedAccountLocals(UserManager users, string rootDir, AuthLogger log, TeardownMode mode, AccountDeparture? departure = null)
    {
        // The primary email is read before the telemetry cache is cleared. When it is null, the
        // approval memory falls back to AccountDataFolder.CurrentKey.
        string? primaryEmail = null;
        try { primaryEmail = users?.CurrentPrimaryEmail; }
        catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "UserManager.CurrentPrimaryEmail", mode.ToString()); }
        try { users?.ClearTelemetryAccountCache(); }
        catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "UserManager.ClearTelemetryAccountCache", mode.ToString()); }
        AgentApprovalMemory.ForgetAccountFiles(rootDir, primaryEmail ?? Core.AccountDataFolder.CurrentKey);
        // Soft and Hard modes only mark the conversation files as unowned and return. The delete
        // modes remove conversations: only the departing account's entries when others remain,
        // otherwise every conversation file under the data root.
        if (mode is not (TeardownMode.Delete or TeardownMode.AccountGone))
        {
            // 로그아웃 — 대화 파일에 주인 없음 표시만 남긴다
            try { WorkflowConversationStore.StampUnownedForLogout(rootDir, primaryEmail); }
            catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "ConversationStore.StampUnownedForLogout", mode.ToString()); }
            return;
        }
        if (string.IsNullOrEmpty(rootDir))
        {
            log.Debug("Teardown — 워크플로 대화 파일 정리 건너뜀(데이터 루트 없음) (mode={Mode})", mode.ToString());
            return;
        }
        // 다른 계정이 남는 기기 — 떠나는 계정의 대화만 뺀다
        if (departure?.OthersRemain == true)
        {
            try { WorkflowConversationStore.RemoveAccountFromFile(rootDir, departure.PrimaryKey ?? primaryEmail); }
            catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "ConversationStore.RemoveAccountFromFile", mode.ToString()); }
            return;
        }
        // 삭제 이탈은 데이터 루트의 대화 파일을 비운다 (다음 계정에 개인 대화가 남지 않게)
        try
        {
            var removed = WorkflowConversationStore.WipeLocalFiles(rootDir);
            if (removed > 0) log.Info("Teardown — 워크플로 대화 파일 {Removed}개 지움 (mode={Mode})", removed, mode.ToString());
        }
        catch (Exception ex) { log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "ConversationStore.WipeLocalFiles", mode.ToString()); }
    }

    // 로그인한 계정이 이 기기의 기록된 주인과 다르면 앞 계정의 데이터를 먼저 치운다.
    public async Task<LoginOwnerOutcome> EnsureDeviceOwnerAsync(string userId, string sessionEmail)
    {
        // An empty fingerprint, which means no user id, skips the check and continues without
        // recording an owner.
        var fp = DeviceAccountOwner.Fingerprint(userId);
        if (fp.Length == 0) { _log.Warn("[기기주인] user_id 비어 있음 — 확인 건너뜀"); return LoginOwnerOutcome.Continue; }
        // A lock-free fast path for repeat checks by the same user. The check is repeated under
        // the gate, because another caller may have confirmed the same user while this one waited.
        if (string.Equals(fp, System.Threading.Volatile.Read(ref _confirmedOwnerFp), StringComparison.Ordinal)) return LoginOwnerOutcome.Continue;
        var cleanupRan = false;
        await _ownerGate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (string.Equals(fp, _confirmedOwnerFp, StringComparison.Ordinal)) return LoginOwnerOutcome.Continue;
            // While a logout is in progress, the check continues without writing an owner record,
            // so a teardown in progress is not followed by a stale owner.
            if (AppErrorSender.IsLoggingOut)
            {
                _log.Info("[기기주인] 확인 건너뜀 — 로그아웃 진행 중(기록 안 씀)");
                return LoginOwnerOutcome.Continue;
            }
            // 들고 있는 세션 토큰의 계정이 지금 들어온 계정과 다를 때만 앞 계정의 서버 세션을 끝낸다.
            var socketStopped = await EndPreviousAccountSessionAsync(userId).ConfigureAwait(false);
            string host = null;
            try { host = new Uri(ApiClient.ResolveBaseUrl()).Host; }
            catch (Exception ex) { _log.Warn("[기기주인] 서버 호스트 읽기 실패 — 호스트 없음으로 판정 kind={Kind}", ex.GetType().Name); }
            var path = DeviceAccountOwner.FilePath(_paths?.RootDir);
            var recorded = DeviceAccountOwner.Read(path);
            IReadOnlyList<UserEntity> rows;
            // A failed row read must not look like an empty device. The result is Hold unless the
            // recorded owner matches this fingerprint and host (host compared ignoring case, null
            // treated as empty), and nothing is deleted or written. Example: recorded owner is the
            // same user on the same host gives Continue; a different user gives Hold.
            try { rows = await _repo.ListAllAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // 못 읽은 게 비어 있는 것으로 둔갑하지 않게 — 보류한다(지우지 않음·기록하지 않음)
                var sameByRecord = recorded is not null &&
                                   string.Equals(recorded.User, fp, StringComparison.Ordinal) &&
                                   string.Equals(recorded.Host ?? string.Empty, host ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                _log.Warn("[기기주인] 계정 줄 읽기 실패 — 판정 보류(지우지 않음 · 기록 안 씀) sameByRecord={Same} kind={Kind}",
                    sameByRecord, ex.GetType().Name);
                return sameByRecord ? LoginOwnerOutcome.Continue : LoginOwnerOutcome.Hold;
            }
            var emails = rows.Select(r => r.Email).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
            var (verdict, basis) = DeviceAccountOwner.Decide(recorded, host, fp, emails, sessionEmail);
            if (verdict == DeviceAccountOwner.Verdict.DifferentAccount)
            {
                // 주인이 바뀌었다 — 앞 계정의 데이터를 먼저 치운 뒤 바뀜을 적는다
                _log.Warn("[기기주인] 다른 Lanrera 계정 로그인 — 앞 계정 데이터 정리부터 (근거={Basis}, 계정 줄 {Rows}개)", basis, rows.Count);
                cleanupRan = true;
                // Cleanup runs while the gate is held. If it reports false, the result is Hold and
                // no owner is recorded, so a later session check decides again.
                if (!await RunAccountSwitchCleanupAsync(rows).ConfigureAwait(false))
                {
                    _log.Warn("[기기주인] 앞 계정 정리를 시작하지 못함 — 기록 안 씀 · 새 토큰 안 넣음(다음 세션 확인이 다시 판정) (근거={Basis})", basis);
                    return LoginOwnerOutcome.Hold;
                }
            }
            // The new owner is written and cached whether or not the write succeeded; the wrote
            // flag is only logged.
            var wrote = DeviceAccountOwner.Write(path, host, fp);
            _confirmedOwnerFp = fp;
            if (verdict == DeviceAccountOwner.Verdict.SameAccount && recorded is not null && basis == "recorded_user")
                _log.Debug("[기기주인] 같은 계정 — 그대로 (근거={Basis})", basis);
            else _log.Info("[기기주인] 판정 {Verdict} (근거={Basis}, 계정 줄 {Rows}개) · 기록 {Written}",
                verdict.ToString(), basis, rows.Count, wrote ? "씀" : "실패");
            // Example: no cleanup but the previous session's socket was stopped gives Switched;
            // the same user with nothing stopped gives Continue.
            return cleanupRan || socketStopped ? LoginOwnerOutcome.Switched : LoginOwnerOutcome.Continue;
        }
        catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode}, cleanupRan={CleanupRan})", "EnsureDeviceOwner", "account_switch", cleanupRan); return LoginOwnerOutcome.Hold; }
        finally { _ownerGate.Release(); }
    }

    // 앞 계정의 서버 세션을 끝낸다 — 들고 있는 세션 토큰의 계정(sub)이 지금 들어온 계정과 다를 때만 /auth/logout 을 부른다.
    // 토큰이 없거나 그 계정을 읽지 못하면 부르지 않는다.
    private async Task<bool> EndPreviousAccountSessionAsync(string newUserId)
    {
        var held = _sessionTokens?.CurrentToken;
        if (string.IsNullOrEmpty(held)) return false;
        var heldSub = Auth.SessionTokenManager.ExtractSubject(held);
        if (string.IsNullOrEmpty(heldSub))
        {
            _log.Warn("[기기주인] 들고 있는 세션 토큰의 계정을 읽지 못함 — 앞 계정 서버 세션 끝내기 건너뜀(누구 것인지 모르면 부르지 않는다)");
            return false;
        }
        // Both ids are trimmed and compared ordinally, so " abc" and "abc" count as the same user
        // and no logout is sent.
        if (string.Equals(heldSub.Trim(), newUserId.Trim(), StringComparison.Ordinal))
            return false;
        var socketStopped = await StopOwnSocketBeforeServerLogoutAsync().ConfigureAwait(false);
        // This timeout source is not linked to any caller token; only the 5-second limit can stop
        // the call.
        using var cts = new CancellationTokenSource(PreviousSessionLogoutTimeout);
        var (ok, _, ex, _) = await CallServerAuthDeleteAsync("/auth/logout", cts.Token, bearerToken: held).ConfigureAwait(false);
        if (ok) _log.Info("[기기주인] 앞 계정의 서버 세션을 끝냈다(/auth/logout · 앞 계정 토큰) — 새 계정 로그인 이어 감");
        else _log.Warn("[기기주인] 앞 계정 서버 세션 끝내기 실패 — 새 계정 로그인은 이어 간다(앞 세션은 서버에 남을 수 있다) kind={Kind} code={Code} timedOut={TimedOut}",
            ex?.GetType().Name ?? "?", (int?)(ex as HttpRequestException)?.StatusCode ?? 0, cts.IsCancellationRequested);
        // Returns whether a socket stop was attempted, not whether the server accepted the logout.
        // A failed logout still lets the new login continue.
        return socketStopped;
    }

    // 계정 전환 시 앞 계정의 연결·자격증명·저장소·계정 줄을 치운다
    internal async Task<bool> RunAccountSwitchCleanupAsync(IReadOnlyList<UserEntity> accounts)
    {
        // When the gate is already held, cleanup runs anyway. The finally block then leaves the
        // flag alone, because another holder owns it.
        var gateHeld = AppErrorSender.TryEnterLoggingOut();
        if (!gateHeld)
            _log.Warn("[기기주인] 로그아웃 게이트가 이미 잡혀 있음 — 게이트 없이 정리한다");
        try
        {
            // Blank emails are dropped. This list drives credential, store and row removal and the
            // totals in the final log.
            var emails = accounts.Select(u => u.Email).Where(e => !string.IsNullOrWhiteSpace(e)).ToList();

            if (_users is not null)
            {
                // The telemetry account cache is refreshed before rows are deleted, while the
                // previous accounts are still readable.
                try { await _users.RefreshTelemetryAccountCacheAsync(default).ConfigureAwait(false); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "UserManager.RefreshTelemetryAccountCache", "account_switch"); }
            }

            try { _workflow?.StopListening(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "Workflow.StopListening", "account_switch"); }
            try { _workflow?.ClearAllForLogout(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "Workflow.ClearAllForLogout", "account_switch"); }
            if (_workflow is not null)
            {
                try { await _workflow.StopRunsForLogoutAsync().ConfigureAwait(false); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "Workflow.StopRunsForLogout", "account_switch"); }
            }

            try { await StopLiveConnectionsAsync(accounts).ConfigureAwait(false); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "StopLiveConnections", "account_switch"); }

            try { Lanrera.Windows.Views.Workflow.Alarm.WorkflowAlarmCenter.Shared.WipeLocal(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "WorkflowAlarmCenter.WipeLocal", "account_switch"); }

            var creds = default(CredentialRemoval);
            if (_credentials is not null)
            {
                foreach (var email in emails)
                {
                    try { creds = creds.Plus(_credentials.RemoveTokenBundle(email)).Plus(_credentials.RemoveSecret(email)); }
                    catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "CredentialStorage.Remove", "account_switch"); }
                }
            }

            try { EmailContentCache.Shared.ClearAllCache(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "EmailContentCache.ClearAllCache", "account_switch"); }
            try { _imagePipeline?.ClearAllCache(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "ImagePipeline.ClearAllCache", "account_switch"); }
            try { Core.RuntimeStateRegistry.Shared.PrepareForStoreTeardown(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "PrepareForStoreTeardown", "account_switch"); }

            var stores = (removed: 0, failed: 0, organized: 0);
            if (_persistence is not null)
            {
                try { _persistence.CloseAllContainers(); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "CloseAllContainers", "account_switch"); }
                stores = DeleteMailStoresForHardLogout(_persistence, emails, _backfillLedger, _log);
            }

            var tempFailed = _paths?.SweepTempCopies(null, null).Item2 ?? 0;
            var exportsFailed = _paths?.PurgeDataExports("account_switch").Item2 ?? 0;

            var rowsRemoved = 0;
            foreach (var email in emails)
            {
                try
                {
                    await _repo.DeleteAsync(email, CancellationToken.None).ConfigureAwait(false);
                    rowsRemoved++;
                }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "UserRepository.Delete", "account_switch"); }
            }

            // Passing Hard means conversation files are only marked as unowned, not deleted.
            ForgetDepartedAccountLocals(_users, _paths?.RootDir, _log, TeardownMode.Hard);
            try { _session?.ForgetDepartedUserData(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "SessionManager.ForgetDepartedUserData", "account_switch"); }
            try { _session?.ForgetSessionUserForAccountSwitch(); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "SessionManager.ForgetSessionUser", "account_switch"); }
            try { Core.RuntimeStateRegistry.Shared.TeardownForLogout(LogoutResetScope.Hard); }
            catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "RuntimeStateRegistry.TeardownForLogout", "account_switch"); }
            if (_paths is not null)
            {
                try { _paths.PurgeLogs("account_switch"); }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step} (mode={Mode})", "AppPaths.PurgeLogs", "account_switch"); }
            }

            // The cleanup counts as fully successful only when every credential, store, row, temp
            // copy and export removal succeeded. Otherwise a warning lists each count. Either way
            // the method returns true once it reaches the end.
            if (creds.Ok && stores.failed == 0 && rowsRemoved == emails.Count && tempFailed == 0 && exportsFailed == 0)
                _log.Info("[기기주인] 앞 계정 정리 완료 — 계정 줄 {Rows}/{Total} · 자격증명 {CredRemoved}/{CredTotal} · 메일 저장소 {Stores}/{Total} · 고아 {Orphans}",
                    rowsRemoved, emails.Count, creds.Removed, creds.Total, stores.removed, emails.Count, stores.organized);
            else
                _log.Warn("[기기주인] 앞 계정 정리 — 일부 실패: 계정 줄 {Rows}/{Total} · 자격증명 {CredRemoved}/{CredTotal}(실패 {CredFailed}) · 메일 저장소 {Stores}/{Total}(실패 {StoreFailed}) · 고아 {Orphans} · 임시 사본 실패 {TempFailed} · 내려받기 임시 실패 {ExportsFailed}",
                    rowsRemoved, emails.Count, creds.Removed, creds.Total, creds.Failed, stores.removed, emails.Count, stores.failed, stores.organized, tempFailed, exportsFailed);
            return true;
        }
        finally
        {
            if (gateHeld)
            {
                try { AppErrorSender.IsLoggingOut = false; }
                catch (Exception ex) { _log.Warn(ex, "Teardown step failed — {Step}", "IsLoggingOut reset (account_switch)"); }
            }
        }
    }

    /// <summary>
    /// Builds the provider endpoint and query, registers a PKCE flight before the request, fetches
    /// login_url within LoginUrlTimeout, checks it against the host list, and opens it in the
    /// default browser. Every failure returns through LoginFailed. The flight stays registered only
    /// if the browser actually opened.
    /// </summary>
    public async Task<LoginStartResult> StartLoginDetailedAsync(Provider provider, bool forEmailLinking = false,
                                              string targetEmail = null, CancellationToken ct = default,
                                              string feature = null)
    {
        // 계약: /auth/request-google-login · /email/google-link, /auth/request-microsoft-login · /email/microsoft-link → { "login_url" }
        string path;
        // The query is built with a leading "&" on every part, and that leading "&" is trimmed
        // when the URL is assembled.
        string query = "";
        switch (provider)
        {
            case Provider.Google:
                path = forEmailLinking ? "/email/google-link" : "/auth/request-google-login";
                break;
            case Provider.Microsoft:
                // Microsoft endpoints take the provider override "outlook".
                path = forEmailLinking ? "/email/microsoft-link" : "/auth/request-microsoft-login";
                query = $"&provider=outlook&forEmailLinking={(forEmailLinking ? "true" : "false")}";
                break;
            // Apple, and any other value, is rejected before a flight is registered or a pending
            // provider is set, so there is nothing to undo.
            default:
                _log.Error("OAuth start rejected — provider is not an OAuth start target provider={Provider}", provider.ToString());
                return LoginFailed(LoginUrlFailure.UnsupportedProvider, null, null, new NotSupportedException("OAuth start: unsupported provider"));
        }

        // target_email and feature are sent only for mail linking, and each is escaped with
        // Uri.EscapeDataString.
        if (forEmailLinking && !string.IsNullOrWhiteSpace(targetEmail))
            query += $"&target_email={Uri.EscapeDataString(targetEmail)}";
        if (forEmailLinking && !string.IsNullOrWhiteSpace(feature))
            query += $"&feature={Uri.EscapeDataString(feature)}";

        // PKCE 흐름을 요청보다 먼저 등록한다. 브라우저를 열지 못하면 등록을 푼다.
        var flightKind = forEmailLinking ? OAuthFlights.Kind.Link : OAuthFlights.Kind.Login;
        // The flight's challenge is sent with method S256. The flight has to exist before the
        // server can redirect back with a code.
        var flight = Flights.Begin(flightKind);
        query += $"&code_challenge={flight.Challenge}&code_challenge_method=S256";

        var browserOpened = false;
        // Disposed on every return path. It ends the flight unless browserOpened was set, so
        // failed starts leave no pending flight behind.
        using var flightGuard = Disposable.Create(() =>
        {
            if (!browserOpened) Flights.End(flightKind, flight);
        });

        // The pending provider is set before the request and is not cleared here if the request
        // fails.
        if (forEmailLinking) PendingLinkProvider = provider == Provider.Microsoft ? "outlook" : "google"; else PendingLoginProvider = provider == Provider.Microsoft ? "outlook" : "google";

        // op 태그(8hex) — 한 사건의 줄을 한 자리에 묶는다
        var op = Guid.NewGuid().ToString("N")[..8];
        _log.Info("OAuth start requested op={Op} provider={Provider} linking={Linking} endpoint={Endpoint} target={Target} feature={Feature}",
            op, provider.ToString(), forEmailLinking, path, targetEmail ?? "(없음)", feature ?? "-");

        // login_url을 제한 시간 안에만 받는다 — 받은 주소는 검증한 뒤 따라간다.
        OAuthStartResponse body;
        try
        {
            using var client = _api.CreateClient();
            using var urlWait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Caller cancellation is linked in, so the catch below can tell a timeout from a
            // cancellation requested by the caller.
            urlWait.CancelAfter(LoginUrlTimeout);
            using var resp = await client.GetAsync($"{path}?{query.TrimStart('&')}", urlWait.Token);

            if (!resp.IsSuccessStatusCode)
            {
                var status = (int)resp.StatusCode;
                // Only the delta form of Retry-After is read; an absolute-date Retry-After becomes
                // null.
                var (reason, retryAfter) = ClassifyLoginStatus(
                    status, resp.Headers.RetryAfter?.Delta is { } delta ? delta.TotalSeconds : null);
                _log.Error("OAuth start request failed for {Provider} op={Op} endpoint={Endpoint} status={Status} reason={Reason} retryAfter={RetryAfter}",
                    provider, op, path, status, reason, retryAfter);
                return LoginFailed(reason, status, retryAfter,
                    new HttpRequestException($"OAuth start status {status}", null, resp.StatusCode));
            }

            try
            {
                // Unreadable JSON gives MalformedResponse. Other exceptions fall through to the
                // timeout or transport handlers below.
                body = await resp.Content.ReadFromJsonAsync<OAuthStartResponse>(urlWait.Token);
            }
            catch (Exception ex) when (ex is System.Text.Json.JsonException or NotSupportedException)
            {
                _log.Error(ex, "OAuth start response unreadable for {Provider} op={Op} endpoint={Endpoint}", provider, op, path);
                return LoginFailed(LoginUrlFailure.MalformedResponse, null, null, ex);
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // Runs only when the caller did not cancel, so the exception can only come from the
            // LoginUrlTimeout limit. A cancellation requested by the caller propagates to the
            // caller.
            _log.Error(ex, "OAuth start request timed out for {Provider} op={Op} endpoint={Endpoint} limitSec={Sec}",
                provider, op, path, LoginUrlTimeout.TotalSeconds);
            NetworkStatusSensor.Shared.NoteRequestFailure("auth_login");
            return LoginFailed(LoginUrlFailure.Timeout, null, null, ex);
        }
        catch (HttpRequestException ex)
        {
            var reason = ClassifyLoginTransport(ex);
            _log.Error(ex, "OAuth start request failed for {Provider} op={Op} endpoint={Endpoint} reason={Reason} error={Error}",
                provider, op, path, reason, ex.HttpRequestError);
            NetworkStatusSensor.Shared.NoteRequestFailure("auth_login");
            // A Server-class transport failure reports status -1, which separates it from HTTP
            // status failures; Offline reports no status.
            return LoginFailed(reason, reason is LoginUrlFailure.Server ? -1 : null, null, ex);
        }

        // login_url must be present and absolute before the host allow-list check below.
        if (body?.LoginUrl is null || !Uri.TryCreate(body.LoginUrl, UriKind.Absolute, out var authUri))
        {
            _log.Error("OAuth start response missing login_url for {Provider} op={Op} endpoint={Endpoint} present={Present}",
                provider, op, path, body?.LoginUrl is not null);
            return LoginFailed(LoginUrlFailure.MalformedResponse, null, null, new FormatException("OAuth start: login_url missing or invalid"));
        }

        if (!IsAllowedLoginUrl(body.LoginUrl))
        {
            _log.Error("OAuth start login_url rejected for {Provider} op={Op} endpoint={Endpoint} scheme={Scheme}",
                provider, op, path, Uri.TryCreate(body.LoginUrl, UriKind.Absolute, out var rejected) ? rejected.Scheme : "?");
            return LoginFailed(LoginUrlFailure.MalformedResponse, null, null, new FormatException("OAuth start: login_url not an allowed provider address"));
        }
        // Open default browser — Process.Start with UseShellExecute=true routes http(s) to the OS handler
        try
        {
            // UseShellExecute hands the URL to the operating system's default handler.
            // browserOpened is set only after Process.Start returns, so a failed launch ends the
            // flight.
            Process.Start(new ProcessStartInfo(body.LoginUrl) { UseShellExecute = true });
            _log.Info("OAuth browser opened for {Provider}", provider);
            browserOpened = true;
            return LoginStartResult.Success;
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Failed to open default browser op={Op} provider={Provider}", op, provider.ToString());
            return LoginFailed(LoginUrlFailure.BrowserOpenFailed, null, null, ex);
        }
    }

    /// <summary>
    /// Apple has a value here, but StartLoginDetailedAsync rejects it as an unsupported start
    /// provider.
    /// </summary>
    public enum Provider
    {
        Google = 0,
        Microsoft = 1,
        Apple = 2,
    }

    /// <summary>
    /// Soft keeps stores and credentials. Hard removes the listed accounts' credentials, stores and
    /// rows. Delete and AccountGone take the delete-wipe path, which differs in quarantine, notices
    /// and signals.
    /// </summary>
    public enum TeardownMode
    {
        Soft = 0,
        Hard = 1,
        Delete = 2,
        AccountGone = 3,
    }
}

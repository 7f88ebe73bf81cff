using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Manager.Notifications;
using Lanrera.Windows.Imap;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Manager.Contacts;
using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Core;
using Lanrera.Windows.EmailLogic;
using Lanrera.Windows.Logger;
using Lanrera.Windows.UpdateKit;
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Store;

namespace Lanrera.Windows.Manager
{
    /// <summary>
    /// 앱 부트 오케스트레이터. 단일 진입점으로 모든 매니저의 초기화 순서를 보장.
    /// </summary>
    public sealed class StartupManager
    {
        internal const string LegacyUserEventStoreName = "UserEvent.sqlite";
        /// <summary>
        /// The entries are the main database file plus the SQLite write-ahead log and shared-memory
        /// files. All three must go, or a stray -wal or -shm file stays behind.
        /// </summary>
        private static readonly string[] LegacyUserEventStoreSuffixes = { "", "-wal", "-shm" };
        /// <summary>
        /// This is the wait before the link check reads every workflow, so that the scan does not
        /// compete with the start of the session.
        /// </summary>
        internal static readonly TimeSpan LinkIntegrityStartupDelay = TimeSpan.FromSeconds(5);

        private readonly IServiceProvider _services;
        private readonly UserManager _users;
        private readonly AccessTokenManager _accessTokens;
        private readonly SessionTokenManager _sessionTokens;
        private readonly WebSocketManager _ws;
        private readonly WebSocketMessageRouter _router;
        private readonly CustomImapIdleManager _imapIdle;
        private readonly IMAPSyncCoordinator _syncCoordinator;
        private readonly VelopackUpdateManager _updater;
        private readonly EventBus _bus;
        private readonly AuthLogger _log;
        private IDisposable? _loginSub;

        public StartupManager(
            IServiceProvider services,
            UserManager users,
            AccessTokenManager accessTokens,
            SessionTokenManager sessionTokens,
            WebSocketManager ws,
            WebSocketMessageRouter router,
            CustomImapIdleManager imapIdle,
            IMAPSyncCoordinator syncCoordinator,
            VelopackUpdateManager updater,
            EventBus bus,
            AuthLogger log)
        {
            _services = services;
            _users = users;
            _accessTokens = accessTokens;
            _sessionTokens = sessionTokens;
            _ws = ws;
            _router = router;
            _imapIdle = imapIdle;
            _syncCoordinator = syncCoordinator;
            _updater = updater;
            _bus = bus;
            _log = log;
        }

        public async Task InitializeAsync(AppStateViewModel appState)
        {
            _log.Info("Startup sequence begin");
            try
            {
                // SessionManager resolve → 인증 흐름 시작(login gate 단독 진입점).
                _services.GetService(typeof(SessionManager));

                // 기한 지난 탈퇴 계정 격리본과 옛 사용자 행동 기록 파일 정리(백그라운드, 기동 경로 미차단).
                _ = PruneAccountGoneQuarantinesAsync();
                _ = DeleteLegacyUserEventStoreAsync();

                // 9. Session Revalidation
                await _sessionTokens.RefreshSessionAsync();
                // A validation failure is logged and startup continues, because auth state
                // problems must not stop the boot sequence.
                try { AuthLifecycleTracker.Shared.ValidateOnStartup(false); }
                catch (Exception ex) { _log.Warn("AuthLifecycle validate failed: {Err}", ex.Message); }
                try { AuthFlowManager.Shared.Start(_sessionTokens.HasValidCachedToken); }
                catch (Exception ex) { _log.Warn("AuthFlow Start failed: {Err}", ex.Message); }

                // 세션 복원 직후 사용자 정보를 서버에서 가져온다.
                await _users.FetchFromServerAsync();
                // 이 계정의 작업요청 저장소를 연다.
                await OpenWorkflowStoreAsync("startup");
                // 이 계정의 승인 대기 기록을 되살린다 — 저장소를 연 직후.
                await RestoreApprovalsForAccountAsync("startup");
                // 이 계정의 동의 저장소를 연다 — AI 발송 경로가 이 저장소를 읽으므로,
                // 여기가 닫힌 채면 새 세션의 AI 발송 경로가 막힌다.
                await BindConsentOnStartupAsync();

                // 10. Profile / 11-12. Key Exchange / 13. Mailboxes
                await _accessTokens.RefreshAllAsync();
                // Auto-refresh is started only after one full refresh, so that the timer begins
                // from fresh tokens.
                _accessTokens.StartAutoRefresh();

                // 재시작으로 이어진 계정 전환: 승인 복원·인증 루프를 되살린다. 연결(WS·IDLE·동기화)은 아래 기동 순서가 잇는다.
                if (_sessionTokens.ConsumeAccountSwitchRestart())
                {
                    // connectionsFollow is true because the WebSocket, router, IDLE and initial
                    // sync are all started later in this method. Starting them here as well would
                    // bring each of them up twice.
                    await ResumeAfterAccountSwitchAsync("startup_restore", connectionsFollow: true);
                }

                // 14. WebSocket 연결
                await _ws.StartAsync();
                _router.Start();

                // 시작 시 연락처 디렉터리를 미리 만들어 둔다.
                _services.GetService<ContactDirectory>();

                // 리마인드 스케줄러 시작.
                try { _services.GetService<RemindScheduler>()?.Start(); }
                catch (Exception ex) { _log.Warn("RemindScheduler start failed: {Err}", ex.Message); }

                // 알림 코디네이터를 만들어 이벤트 구독을 건다.
                try { _services.GetService<ToastCoordinator>(); }
                catch (Exception ex) { _log.Warn("ToastCoordinator start failed: {Err}", ex.Message); }

                // 승인 관리자를 만들어 승인 대기 구독을 건다 — 계정을 잇기 전에 만들지 않으면 그 뒤 멈춘 실행이 카드가 되지 않는다.
                try { _services.GetService<WorkflowApprovalManager>(); }
                catch (Exception ex) { _log.Warn("WorkflowApprovalManager start failed: {Err}", ex.Message); }

                // 캘린더 백그라운드 동기화 시작.
                try { _services.GetService<CalendarBackgroundScheduler>()?.Start(); }
                catch (Exception ex) { _log.Warn("CalendarBackgroundScheduler start failed: {Err}", ex.Message); }

                // 15. Mail Sync 시작 (백그라운드)
                _ = Task.Run(async () =>
                {
                    try { await _syncCoordinator.StartInitialSyncAsync(CancellationToken.None); }
                    catch (Exception ex) { _log.Warn("Initial sync failed: {Err}", ex.Message); }
                });

                // 16. IMAP IDLE Managers
                await _imapIdle.StartAllAsync();

                // 17-18. Updates
                _updater.CheckOnStartupAsync();

                // 로그인 완료 이벤트 → 서버 정보 갱신 + 동기화 재시작
                if (_loginSub == null)
                {
                    // The null guard keeps a repeated InitializeAsync from adding a second
                    // subscription, which would run each post-login init twice. The handler is not
                    // awaited, and OnLoginCompletedAsync catches its own exceptions.
                    _loginSub = _bus.On<LoginCompleted>().Subscribe(evt =>
                        _ = OnLoginCompletedAsync(evt.AccountEmail));
                    // 로그인 때 계정이 없어 건너뛴 작업요청 저장소는 첫 메일 계정이 연결되면 연다.
                    _bus.On<EmailLinkCompleted>().Subscribe(evt => _ = OpenWorkflowStoreAsync("link"));
                    // 로그인 화면으로 돌아가면 계정 데이터 폴더를 닫는다.
                    _bus.On<SessionExpired>().Subscribe(_ => AccountDataFolder.Close("sign_out"));
                }

                // This is reached only when every awaited step above has completed without
                // throwing. Any throw goes to the outer catch, and the app state is never marked
                // initialized.
                appState.MarkInitialized();
                _log.Info("Startup sequence complete");

                // 기동 후반에 들어온 계정 전환 신호: WS를 지금 새 계정 토큰으로 다시 세우고 서비스를 재개한다.
                // 세션 토큰이 없거나 로그아웃 중이면 아무것도 하지 않는다.
                if (_sessionTokens.ConsumeAccountSwitchRestart())
                {
                    // The switch flag is read a second time because a switch can be requested
                    // while the startup steps above are still running. The earlier check has
                    // already consumed any flag present at that point. Here the WebSocket, IDLE
                    // and sync that startup already started belong to the old account, so
                    // connectionsFollow is false and the resume reconnects them itself.
                    await ResumeAfterAccountSwitchAsync("startup_late", connectionsFollow: false);
                }

                // 오래된 읽음 추적 기록 정리 — 연결된 계정 목록이 잡힌 뒤에 건다.
                _ = PruneReadTrackingAsync();
                // Data Sheet 셀 키 보정(필요할 때만).
                _ = RunSheetCellKeyRepairAsync();
                // 연결 무결성 점검 — 잠시 뒤 작업 흐름 전체를 한 번 훑는다.
                _ = RunLinkIntegrityCheckAsync();
            }
            catch (Exception ex)
            {
                // The failure is only logged. Background tasks that were already started keep
                // running.
                _log.Error(ex, "Startup failed");
            }
        }

        /// <summary>
        /// 탈퇴 계정 격리본 중 보관 기한이 지난 것을 지운다.
        /// </summary>
        private async Task PruneAccountGoneQuarantinesAsync()
        {
            try
            {
                var paths = _services.GetService(typeof(AppPaths)) as AppPaths;
                if (paths is null)
                {
                    _log.Warn("Account-gone quarantine prune skipped — AppPaths not registered");
                    return;
                }
                // Pruning touches the disk, so it runs on the thread pool rather than on the
                // caller's context.
                var result = await Task.Run(() => AccountGoneQuarantine.PruneExpired(paths.RootDir));
                // Examined being 0 means there was no quarantine at all. That case is logged at
                // debug level only.
                if (result.Examined == 0)
                {
                    _log.Debug("Account-gone quarantine prune — nothing to examine (no quarantine)");
                    return;
                }
                // Partial failure is logged with every count, and kept entries with an unknown
                // date are reported separately from pruned ones.
                if (result.Failed > 0)
                {
                    _log.Warn("Account-gone quarantine prune — examined {Examined} · pruned {Pruned} · kept(unknown date) {Unknown} · **failed {Failed}**",
                        result.Examined, result.Pruned, result.KeptUnknownDate, result.Failed);
                    return;
                }
                _log.Info("Account-gone quarantine prune — examined {Examined} · pruned {Pruned} · kept(unknown date) {Unknown} · failed 0",
                    result.Examined, result.Pruned, result.KeptUnknownDate);
            }
            catch (Exception ex)
            {
                _log.Warn("Account-gone quarantine prune failed: {Err}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// 임시 폴더에 남은 옛 사용자 행동 기록 DB 파일(본 파일·-wal·-shm)을 지운다.
        /// 지운 개수, 실패 개수, 첫 실패의 예외 형식 이름을 돌려준다.
        /// </summary>
        internal static (int Deleted, int Failed, string? FirstError) DeleteLegacyUserEventStore(string tempDir)
        {
            var deleted = 0;
            var failed = 0;
            string? firstError = null;
            foreach (var suffix in LegacyUserEventStoreSuffixes)
            {
                try
                {
                    // Each file is tried on its own, so one locked file does not stop the others.
                    // For example, a locked main file with the other two deletable gives (2, 1,
                    // "IOException").
                    var path = Path.Combine(tempDir, LegacyUserEventStoreName + suffix);
                    // A missing file counts as neither deleted nor failed. When all three are
                    // absent the result is (0, 0, null).
                    if (!File.Exists(path)) continue;
                    File.Delete(path);
                    deleted++;
                }
                catch (Exception ex)
                {
                    failed++;
                    // Only the exception type name of the first failure is kept, so no path or
                    // message reaches the log.
                    firstError ??= ex.GetType().Name;
                }
            }
            return (deleted, failed, firstError);
        }

        private async Task DeleteLegacyUserEventStoreAsync()
        {
            try
            {
                var (deleted, failed, reason) = await Task.Run(() => DeleteLegacyUserEventStore(Path.GetTempPath()));
                // Failure takes precedence over success: even if some files were deleted, the
                // outcome is logged as a warning and the files are tried again on the next start.
                if (failed > 0)
                {
                    _log.Warn("[Startup] 옛 사용자 행동 기록 파일 지우기 실패 — 다음 시작에 다시 files={Files} failed={Failed} reason={Reason}",
                        deleted, failed, reason);
                    return;
                }
                if (deleted > 0)
                {
                    _log.Info("[Startup] 옛 사용자 행동 기록 파일 지움 files={Files}", deleted);
                    return;
                }
                _log.Debug("[Startup] 옛 사용자 행동 기록 파일 없음 — 지울 것 없음");
            }
            catch (Exception ex)
            {
                _log.Warn("[Startup] 옛 사용자 행동 기록 파일 지우기 실패 — 다음 시작에 다시 reason={Reason}", ex.GetType().Name);
            }
        }

        private async Task RunLinkIntegrityCheckAsync()
        {
            try
            {
                var persistence = _services.GetService(typeof(WorkflowPersistenceController)) as WorkflowPersistenceController;
                // The sheet store is resolved only when the persistence controller exists. When
                // the controller is missing, both stay null and one combined skip is logged.
                var sheets = persistence is null
                    ? null
                    : _services.GetService(typeof(WorkflowDataSheetStore)) as WorkflowDataSheetStore;
                if (persistence is null || sheets is null)
                {
                    _log.Warn("Link integrity startup check skipped — workflow stores not registered");
                    return;
                }
                var hooks = new LinkIntegrityTool.LinkCheckHooks(
                    (workflowId, sheetId) => sheets.LoadSheet(workflowId, sheetId) != null,
                    null,
                    null);
                await RunStartupLinkCheckAsync(ct => persistence.FetchAllWorkflowsAsync(ct), hooks, LinkIntegrityStartupDelay);
            }
            catch (Exception ex)
            {
                _log.Warn("Link integrity startup check failed: {Err}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// 잠시 기다린 뒤 모든 작업 흐름을 읽어 연결 무결성을 점검하고, 결과를 알림으로 올린다.
        /// </summary>
        internal static async Task<IReadOnlyList<LinkIntegrityTool.Finding>> RunStartupLinkCheckAsync(
            Func<CancellationToken, Task<IReadOnlyList<WorkflowDefinition>>> fetchAll,
            LinkIntegrityTool.LinkCheckHooks hooks,
            TimeSpan delay)
        {
            // A zero or negative delay skips the wait, and the scan starts immediately.
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay);
            }
            // The fetch gets no cancellation token, so once it begins it is not cancelled.
            var workflows = await fetchAll(CancellationToken.None);
            // The scan runs on the thread pool, and the findings are both shown in the alarm and
            // returned.
            var findings = await Task.Run(() => LinkIntegrityTool.Scan(workflows, hooks.SheetLoadable));
            LinkIntegrityTool.RaiseAndShowAlarm(findings, LinkIntegrityTool.Scope.Startup, hooks, null, null);
            return findings;
        }

        private async Task RunSheetCellKeyRepairAsync()
        {
            try
            {
                var sheets = _services.GetService(typeof(WorkflowDataSheetStore)) as WorkflowDataSheetStore;
                if (sheets is null)
                {
                    _log.Warn("Sheet cell-key repair skipped — data sheet store not registered");
                    return;
                }
                // 기동을 늦추지 않으려 바깥 실행(시트 디스크 I/O).
                await Task.Run(sheets.RunCellKeyRepairIfNeeded);
            }
            catch (Exception ex)
            {
                _log.Warn("Sheet cell-key repair failed: {Err}", ex.GetType().Name);
            }
        }

        private async Task PruneReadTrackingAsync()
        {
            try
            {
                var recorder = _services.GetService(typeof(ReadTrackingRecorder)) as ReadTrackingRecorder;
                if (recorder is null) { _log.Warn("ReadTracking prune skipped — recorder not registered"); return; }
                var accounts = _users.FetchLinkedEmails();
                // With no linked accounts there is nothing to scope the prune to, so it is skipped
                // until a later start.
                if (accounts.Count == 0) { _log.Info("ReadTracking prune skipped — no linked accounts yet (next startup)"); return; }
                // Task.Run unwraps the async delegate, so the prune itself is awaited and its
                // exceptions reach the catch below.
                await Task.Run(() => recorder.PruneOldEventsAsync(accounts));
            }
            catch (Exception ex) { _log.Warn("ReadTracking prune failed: {Err}", ex.GetType().Name); }
        }

        /// <summary>
        /// 기동 시 현재 세션 사용자로 동의 저장소를 묶는다. 세션 사용자나 동의 관리자가 없으면 건너뛴다.
        /// </summary>
        private async Task BindConsentOnStartupAsync()
        {
            try
            {
                var email = (_services.GetService(typeof(SessionManager)) as SessionManager)?.CurrentUserEmail;
                // A blank or whitespace-only email is treated the same as having no session user.
                if (string.IsNullOrWhiteSpace(email))
                {
                    _log.Info("Consent bind skipped — no session user yet (trigger=startup)");
                    return;
                }
                var cm = _services.GetService(typeof(Lanrera.Windows.Manager.Consent.ConsentManager))
                         as Lanrera.Windows.Manager.Consent.ConsentManager;
                if (cm is null)
                {
                    // 관리자가 안 잡혔는데 조용히 두면 AI 길목이 동의 없음으로 막는다 — 문제를 적는다.
                    _log.Warn("Consent bind skipped — 동의 관리자 미등록(AI 길목은 동의 없음으로 막힌다) (trigger=startup)");
                    return;
                }
                // ConfigureAwait(false) is safe here because nothing after this call needs the
                // caller's context.
                await cm.OnLoginAsync(email).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Warn("Consent bind failed (trigger=startup) kind={Kind}", ex.GetType().Name);
            }
        }

        private async Task OpenWorkflowStoreAsync(string trigger)
        {
            try
            {
                var email = _users.CurrentPrimaryEmail;
                if (string.IsNullOrEmpty(email))
                {
                    _log.Info("Workflow store open skipped — no account yet (trigger={Trigger})", trigger);
                    return;
                }
                // 이 계정의 데이터 폴더도 함께 연다 — 서식·명함·크루 등 계정별 파일이 여기로 간다.
                AccountDataFolder.Open(AppDataFolder.Root, email);
                var ctrl = _services.GetService(typeof(WorkflowPersistenceController)) as WorkflowPersistenceController;
                if (ctrl is null) { _log.Warn("Workflow store open skipped — store not registered (trigger={Trigger})", trigger); return; }
                await ctrl.OpenAccountAsync(email);
            }
            catch (Exception ex)
            {
                _log.Warn("Workflow store open failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name);
            }
        }

        /// <summary>
        /// 현재 계정의 승인 대기 기록을 연결된 계정 목록 기준으로 되살린다.
        /// 계정이 없거나 승인 관리자가 등록되지 않았으면 건너뛴다.
        /// </summary>
        /// <param name="trigger">
        /// 복원을 부른 자리(시작·로그인·계정 전환) — 로그에서 어느 자리인지 추적되도록 모든 줄의 꼬리.
        /// </param>
        private async Task RestoreApprovalsForAccountAsync(string trigger)
        {
            try
            {
                if (string.IsNullOrEmpty(_users.CurrentPrimaryEmail))
                {
                    _log.Info("Approval restore skipped — no account yet (trigger={Trigger})", trigger);
                    return;
                }
                var approval = _services.GetService(typeof(WorkflowApprovalManager)) as WorkflowApprovalManager;
                if (approval is null) { _log.Warn("Approval restore skipped — approval manager not registered (trigger={Trigger})", trigger); return; }
                await approval.RestorePendingApprovalsForAccountAsync(_users.FetchLinkedEmails());
            }
            catch (Exception ex)
            {
                _log.Warn("Approval restore failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name);
            }
        }

        /// <summary>
        /// 로그인이 세워지면 액세스 토큰 자동 갱신과 작업 흐름 트리거 수신을 다시 켠다.
        /// 로그아웃 중이거나 세션 토큰이 없으면 아무것도 하지 않고, 켜는 도중에 로그아웃이
        /// 시작되면 방금 켠 것을 되감는다.
        /// </summary>
        private void ResumeSignedInServices()
        {
            // Services are not restarted while a logout is in progress or when there is no session
            // token, and both conditions are checked again after the start.
            if (AppErrorSender.IsLoggingOut)
            {
                _log.Info("Post-login resume skipped — logout in progress (auto-refresh · trigger listening stay off)");
                return;
            }
            if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
            {
                _log.Info("Post-login resume skipped — no session token (auto-refresh · trigger listening stay off)");
                return;
            }

            var dispatcher = _services.GetService(typeof(WorkflowTriggerDispatcher))
                             as WorkflowTriggerDispatcher;

            // Auto-refresh is started before the dispatcher, and each start is wrapped separately,
            // so a failure in one still lets the other start.
            try { _accessTokens.StartAutoRefresh(); }
            catch (Exception ex) { _log.Warn("Post-login resume — access token auto-refresh start failed kind={Kind}", ex.GetType().Name); }

            if (dispatcher is null)
            {
                // 창구가 등록되지 않았다 — 말없이 건너뛰면 트리거가 조용히 멈추니 문제를 적는다.
                _log.Warn("Post-login resume — workflow trigger dispatcher not registered (triggers stay off)");
            }
            else
            {
                try { dispatcher.StartListening(_bus); }
                catch (Exception ex) { _log.Warn("Post-login resume — workflow trigger listening start failed kind={Kind}", ex.GetType().Name); }
            }

            // 다시 켜는 중에 로그아웃이 시작됐으면 방금 켠 것을 되감는다.
            var loggingOut = AppErrorSender.IsLoggingOut;
            var tokenGone = string.IsNullOrEmpty(_sessionTokens.CurrentToken);
            if (loggingOut || tokenGone)
            {
                try { _accessTokens.StopAutoRefresh(); }
                catch (Exception ex) { _log.Warn("Post-login resume undo — access token auto-refresh stop failed kind={Kind}", ex.GetType().Name); }
                // dispatcher may be null here when it was never registered. The null-conditional
                // call turns the undo into a no-op for that part.
                try { dispatcher?.StopListening(); }
                catch (Exception ex) { _log.Warn("Post-login resume undo — workflow trigger listening stop failed kind={Kind}", ex.GetType().Name); }
                _log.Info("Post-login resume undone — logout started meanwhile (loggingOut={LoggingOut}, tokenGone={TokenGone})",
                    loggingOut, tokenGone);
            }
        }

        /// <summary>
        /// 계정 전환 직후 WS를 새 계정 토큰으로 다시 세운다. 로그아웃 중이거나 세션 토큰이 없으면
        /// 건너뛰고, 붙이는 도중에 로그아웃이 시작되면 막 세운 연결을 되감는다.
        /// </summary>
        private async Task StartWebSocketAfterAccountSwitchAsync(string trigger)
        {
            if (AppErrorSender.IsLoggingOut)
            {
                _log.Info("Account switch — WS restart skipped — logout in progress (trigger={Trigger})", trigger);
                return;
            }
            if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
            {
                _log.Info("Account switch — WS restart skipped — no session token (trigger={Trigger})", trigger);
                return;
            }

            try { await _ws.StartAsync(); }
            catch (Exception ex)
            {
                _log.Warn("Account switch — WS restart failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name);
                // When the start fails, nothing was opened, so there is nothing to undo.
                return;
            }

            // 붙이는 도중에 로그아웃이 시작됐으면 방금 열린 연결을 되감는다.
            var loggingOut = AppErrorSender.IsLoggingOut;
            var tokenGone = string.IsNullOrEmpty(_sessionTokens.CurrentToken);
            if (loggingOut || tokenGone)
            {
                try { await _ws.StopAsync(true); }
                catch (Exception ex) { _log.Warn("Account switch — WS restart undo failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name); }
                _log.Info("Account switch — WS restart undone — logout started meanwhile (trigger={Trigger}, loggingOut={LoggingOut}, tokenGone={TokenGone})",
                    trigger, loggingOut, tokenGone);
                return;
            }

            _log.Info("Account switch — WS restarted for the signed-in account (trigger={Trigger})", trigger);
        }

        /// <summary>
        /// 계정 전환 직후 서비스 재가동 묶음 — WS(연결을 호출부가 잇지 않을 때) → 승인 복원 → 인증 루프 →
        /// IDLE·초기 동기화 순. 연결을 호출부가 따로 잇는 경우(<paramref name="connectionsFollow"/>)에는
        /// 승인 복원과 인증 루프까지만 한다. 개별 실패는 경고로 적고 다음 단계로 넘어간다.
        /// </summary>
        private async Task ResumeAfterAccountSwitchAsync(string trigger, bool connectionsFollow)
        {
            if (AppErrorSender.IsLoggingOut)
            {
                _log.Info("Account switch — resume skipped — logout in progress (trigger={Trigger})", trigger);
                return;
            }
            if (string.IsNullOrEmpty(_sessionTokens.CurrentToken))
            {
                _log.Info("Account switch — resume skipped — no session token (trigger={Trigger})", trigger);
                return;
            }
            if (!connectionsFollow)
            {
                await StartWebSocketAfterAccountSwitchAsync(trigger);
            }
            // The trigger passed here is always "account_switch", whichever caller name was given,
            // so approval log lines show the cause rather than the caller.
            await RestoreApprovalsForAccountAsync("account_switch");
            ResumeSignedInServices();
            if (!connectionsFollow)
            {
                // 위 단계 사이에 로그아웃이 시작됐으면 IDLE·동기화를 다시 켜지 않는다.
                if (AppErrorSender.IsLoggingOut || string.IsNullOrEmpty(_sessionTokens.CurrentToken))
                {
                    _log.Info("Account switch — resume stopped before IDLE · sync — logout started meanwhile (trigger={Trigger})", trigger);
                    return;
                }
                try { await _imapIdle.StartAllAsync(); }
                catch (Exception ex) { _log.Warn("Account switch — IDLE restart failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name); }
                // The sync runs in the background so that the resume does not wait for it. Its
                // failure is only logged.
                _ = Task.Run(async () =>
                {
                    try { await _syncCoordinator.StartInitialSyncAsync(CancellationToken.None); }
                    catch (Exception ex) { _log.Warn("Account switch — initial sync restart failed (trigger={Trigger}) kind={Kind}", trigger, ex.GetType().Name); }
                });
            }
            _log.Info("Account switch — services resumed for the signed-in account (trigger={Trigger}, connectionsFollow={Follow})", trigger, connectionsFollow);
        }

        /// <summary>
        /// 로그인 직후 초기 동기화 재실행 판정 — 명시 로그인·계정 전환이면 항상 재실행하고,
        /// 그 밖(세션 재검증)에는 이번 실행에서 초기 동기화가 아직 끝나지 않았을 때만 재실행한다.
        /// </summary>
        internal static bool ShouldRerunInitialSync(
            bool loginTransition, bool accountSwitched, Func<bool> didCompleteInitialSync)
            => loginTransition
               || accountSwitched
               || !didCompleteInitialSync();

        /// <summary>
        /// 로그인 완료 이벤트 핸들러 — 사용자 정보 갱신 → 작업요청 저장소 → 승인 복원 → 동의 →
        /// 인증 루프 → IDLE → 초기 동기화 → 아웃박스 복구.
        /// </summary>
        private async Task OnLoginCompletedAsync(string accountEmail)
        {
            _log.Info("Post-login init begin for {Email}", accountEmail);
            try
            {
                // 로그인·전환 신호는 서비스 초기화 전에 소비한다.
                var loginTransition = _sessionTokens.ConsumeLoginHandoff();
                var accountSwitched = _sessionTokens.ConsumeAccountSwitchRestart();
                if (loginTransition)
                {
                    // On a login transition the WebSocket is started directly, without the logout
                    // and token checks used on the switch path.
                    await _ws.StartAsync();
                }
                else if (accountSwitched)
                {
                    // 계정 전환: WS를 새 계정 토큰으로 다시 세운다.
                    await StartWebSocketAfterAccountSwitchAsync("session_revalidation");
                }
                else
                {
                    _log.Info("Post-login init — WS start skipped (session revalidation, not a login transition)");
                }
                await _users.FetchFromServerAsync();

                // 방금 로그인한 계정의 작업요청 저장소를 연다.
                await OpenWorkflowStoreAsync("login");

                // 저장소를 연 직후 승인 대기 기록을 되살린다.
                if (loginTransition) await RestoreApprovalsForAccountAsync("login");
                else if (accountSwitched) await RestoreApprovalsForAccountAsync("account_switch");

                // 동의 묶음 — 발송 경로가 읽는 저장소를 현재 계정으로 되잇는다.
                {
                    var cm = _services.GetService(typeof(Lanrera.Windows.Manager.Consent.ConsentManager))
                             as Lanrera.Windows.Manager.Consent.ConsentManager;
                    if (cm is not null)
                    {
                        // After ConfigureAwait(false), the rest of this handler may continue on a
                        // thread-pool thread instead of the original context.
                        await cm.OnLoginAsync(accountEmail).ConfigureAwait(false);
                    }
                    else
                    {
                        _log.Warn("Post-login init — 동의 관리자 미등록(AI 길목은 동의 없음으로 막힌다)");
                    }
                }

                // Tokens are refreshed before auto-refresh and trigger listening are turned on, so
                // that both start from current tokens.
                await _accessTokens.RefreshAllAsync();
                ResumeSignedInServices();
                if (loginTransition || accountSwitched)
                {
                    // 로그인·전환 직후 캘린더 동기화를 한 번 당긴다.
                    _services.GetService<CalendarBackgroundScheduler>()?.Kick(loginTransition ? "login" : "account_switch");
                }

                await _imapIdle.StartAllAsync();

                // The completion check is a delegate, so it is evaluated only when neither flag is
                // set. A login or a switch always re-runs the initial sync, and a revalidation
                // re-runs it only if this run has not finished one yet.
                if (!ShouldRerunInitialSync(loginTransition, accountSwitched,
                        () => _syncCoordinator.DidCompleteInitialSync))
                {
                    _log.Info("Post-login init — initial sync skipped (session revalidation, already completed this run)");
                }
                else
                {
                    await _syncCoordinator.StartInitialSyncAsync(CancellationToken.None);
                }

                // 아웃박스 복구 — 남은 예약 발송의 결과를 정한다.
                try
                {
                    if (_services.GetService(typeof(OutboxRecoveryCoordinator)) is OutboxRecoveryCoordinator recovery)
                    {
                        // Recovery is not awaited. The catch here covers only resolving the
                        // coordinator and a synchronous throw from the call.
                        _ = recovery.RunIfNeededAsync();
                    }
                }
                catch (Exception ex)
                {
                    _log.Warn("Outbox recovery kickoff skipped: {Err}", ex.Message);
                }

                _log.Info("Post-login init complete for {Email}", accountEmail);
            }
            catch (Exception ex)
            {
                // Any step that throws ends the remaining post-login steps for this event.
                _log.Warn("Post-login init failed: {Err}", ex.Message);
            }
        }
    }
}

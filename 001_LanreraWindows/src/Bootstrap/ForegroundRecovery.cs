using Microsoft.Extensions.DependencyInjection;
using Lanrera.Windows.Imap.Idle;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.WorkflowEngine.Managers;
using Lanrera.Windows.WorkflowEngine.Store;
using Serilog;

namespace Lanrera.Windows.Bootstrap;

/// <summary>
/// 전면 복귀 시 두 앱 공용으로 도는 서버 연결 복구 파이프라인 (체크리스트 0a/B25).
/// 이미 만들어진 매니저에 '무엇을/어떤 순서로'만 묶는 두께 없는 조정자다.
/// </summary>
public static class ForegroundRecovery
{
    // 세이브–복귀가 app.running 전이로 두 번 들어오거나, Activated와 겹치는 창.
    internal static readonly TimeSpan Debounce = TimeSpan.FromSeconds(2);
    private static readonly RecoveryGate Gate = new();  // trigger 단위 — InitialRestore와 경합 방지

    /// <summary>발화 지점(C#Application.Activated·앱 JS bridge)은 이것 하나만 호출한다.</summary>
    public static Task HandleBecameActiveAsync(IServiceProvider? services, BecameActiveTrigger trigger)
    {
        if (services is null) { Log.Information("[복귀복구] 건너뜀 reason=no_services trigger={Trigger}", trigger); return Task.CompletedTask; }
        // 합성 자체가 예외(필요한 서비스 하나 빠짐)면 복구를 돌리지 않는다 —
        // 조용한 구멍이 되지 않도록 반드시 로그로 남긴다.
        RecoverySteps steps;
        // GetRequiredService throws when any of the six required managers is unregistered; that
        // exception is caught right here so the activation caller never sees it.
        try { steps = StepsFrom(services); }
        catch (Exception ex) { Log.Warning("[복귀복구] 단계를 엮지 못함 — 건너뜀 trigger={Trigger} code={Code}", trigger, ex.GetType().Name); return Task.CompletedTask; }
        // The timestamp is taken here so RunAsync can be driven with any clock value through its
        // parameter.
        return RunAsync(steps, trigger, Gate, DateTimeOffset.UtcNow);
    }

    private static RecoverySteps StepsFrom(IServiceProvider sp)
    {
        var tokens = sp.GetRequiredService<AccessTokenManager>();
        var session = sp.GetRequiredService<SessionTokenManager>();
        var ws = sp.GetRequiredService<WebSocketManager>();
        var idle = sp.GetRequiredService<CustomImapIdleManager>();
        var syncState = sp.GetRequiredService<SyncStateManager>();
        var users = sp.GetRequiredService<UserManager>();
        // 이메일 앱은 이 서비스를 등록하지 않는다 — 빠졌다고 throw하면 이메일 쪽 복구 전부가 죽는다.
        var wfSync = sp.GetService<WorkflowSyncService>();
        var alarmSync = sp.GetService<AlarmSyncService>();
        return new RecoverySteps(
            IsRestored: () => session.InitialRestoreComplete,
            RefreshAccessTokens: tokens.RefreshTokensOnAppBecameActive,
            RefreshSessionIfNeeded: () => session.RefreshIfNeededAsync(),
            IsSocketConnected: () => ws.IsConnected,
            ReconnectSocket: ws.ReconnectAsync,
            ReconcileReauth: tokens.ReconcileReauthStateAsync,
            RetryPendingWorkflows: wfSync is null ? () => Task.CompletedTask : wfSync.RetryPendingAsync,
            RetryPendingAlarms: alarmSync is null ? () => Task.CompletedTask : alarmSync.RetryPendingAsync,
            MigrateWorkflows: wfSync is null ? () => Task.CompletedTask : wfSync.MigrateExistingWorkflowsToServerIfNeededAsync,
            MigrateAlarms: alarmSync is null ? () => Task.CompletedTask : alarmSync.MigrateExistingAlarmsIfNeededAsync,
            ReadyAccounts: () => ReadyAccountsAsync(users, syncState),
            RestartIdle: idle.RestartAllAsync);
    }

    internal static async Task RunAsync(RecoverySteps s, BecameActiveTrigger trigger, RecoveryGate gate, DateTimeOffset now)
    {
        // The gate is checked before anything else, so a debounced trigger skips even the restored
        // check and logs only at debug level.
        if (!gate.TryEnter(trigger, now)) { Log.Debug("[복귀복구] 건너뜀 reason=debounce trigger={Trigger}", trigger); return; }

        var restored = s.IsRestored();
        Log.Information("[복귀복구] 시작 trigger={Trigger} restored={Restored}", trigger, restored);
        // Wake(잠에서 깸)는 두 앱 공용 복구 지점이라 인증 없이는 실패 인건비뿐이다(첫 실행·로그아웃 직후).
        // InitialRestore/ForegroundActivated는 복원 전에도 도므로 그대로 둔다.
        if (trigger == BecameActiveTrigger.Wake && !restored)
        {
            Log.Information("[복귀복구] 건너뜀 reason=session_not_restored trigger={Trigger}", trigger);
            return;
        }

        await Step("refresh_access", () => { s.RefreshAccessTokens(); return Task.CompletedTask; });             // W3: 로컬만, 항상

        // Creating the array starts all four background tasks at once; they run alongside the
        // restored-only steps below and are awaited together at the end, so one slow retry never
        // delays the socket or IDLE work.
        var background = new[]                                          // 복원과 시간 순서 의존 없는 보강은 서로 동시에
        {
            Step("retry_workflows", s.RetryPendingWorkflows),
            Step("retry_alarms", s.RetryPendingAlarms),
            Step("migrate_workflows", s.MigrateWorkflows),
            Step("migrate_alarms", s.MigrateAlarms),
        };

        if (restored)
        {
            // The session refresh runs only after the access-token refresh above has finished,
            // because it assumes that refresh has already happened.
            await Step("refresh_session", s.RefreshSessionIfNeeded);                                              // 순서 있음: RT→AT가 전제
            // Wake에선 소켓이 연결돼 보여도 TCP 좀비일 수 있어 항상 재연결한다. 그 밖의 트리거는 끊겼을 때만 재연결한다.
            if (trigger == BecameActiveTrigger.Wake || !s.IsSocketConnected()) await Step("reconnect_socket", s.ReconnectSocket);
            // Reauth reconciliation runs after the socket step, so it sees the connection state
            // that the reconnect produced.
            await Step("reconcile_reauth", s.ReconcileReauth);
            // On failure this returns (0, 0), so IDLE restart is skipped rather than started
            // against accounts of unknown state.
            var (ready, total) = await ReadyAccountsSafe(s);
            // One header-synced account is enough; RestartAll is called once for all accounts, not
            // per ready account.
            if (ready > 0) await Step("restart_idle", s.RestartIdle);                                            // 헤더 동기화 `Completed`된 계정이 있는 경우만
            else Log.Information("[복귀복구] IDLE 재시작 건너뜀 reason=no_header_synced ready={Ready} total={Total}", ready, total);
        }

        // Every background task goes through Step, which catches its exceptions, so WhenAll does
        // not throw here and the end line is always logged.
        await Task.WhenAll(background);
        // 카운트·시간·토큰·URL·이메일 비노출.
        Log.Information("[복귀복구] 끝 trigger={Trigger}", trigger);
    }

    // 단계 하나가 죽어도 나머지는 그대로 돈다.
    private static async Task Step(string name, Func<Task> work)
    {
        try
        {
            // ConfigureAwait(false) lets the catch below run off the caller's context; the step
            // delegates must not depend on the UI thread.
            await work().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // code = 예외 타입명만(B26). 메시지를 로그에 넣지 않는 것도 같은 규칙의 일부다 — 프레임워크 예외 메시지가 자격·URL류를 싣지 않는다고 장담 못 한다.
            Log.Warning("[복귀복구] 단계 실패 — 다음 단계로 step={Step} code={Code}", name, ex.GetType().Name);
        }
    }

    // 계정 준비 판정이 던지면 한 단계 실패와 같은 주의 행으로 닫고 IDLE 재시작을 건너뛴다.
    private static async Task<(int Ready, int Total)> ReadyAccountsSafe(RecoverySteps s)
    {
        try { return await s.ReadyAccounts().ConfigureAwait(false); }
        catch (Exception ex) { Log.Warning("[복귀복구] 계정 준비 판정 실패 — IDLE 재시작 건너뜀 code={Code}", ex.GetType().Name); return (0, 0); }
    }

    // C8: '준비가 됐다'의 판정은 헤더 동기화 Completed 러너 존재다.
    private static async Task<(int Ready, int Total)> ReadyAccountsAsync(UserManager users, SyncStateManager syncState)
    {
        var accounts = await users.GetLinkedEmailsAsync().ConfigureAwait(false);
        // Total counts every linked account, so for 3 linked accounts with 1 header-synced, this
        // returns (1, 3) and IDLE still restarts.
        return (accounts.Count(u => syncState.HasHeaderSyncCompleted(u.Email)), accounts.Count);
    }
}

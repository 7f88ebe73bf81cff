using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Models;
using Lanrera.Windows.Imap.Sync;

namespace Lanrera.Windows.Imap.Idle;

/// <summary>
/// IDLE manager — 메일 실시간 수신의 본체.
/// 계정별 <see cref="IdleSession"/> 을 만들고 시작·재시작·정지한다.
/// </summary>
public sealed class CustomImapIdleManager : IAsyncDisposable
{
    private readonly Lanrera.Windows.Insights.ReadTrackingRecorder? _readTracking;
    private readonly LanreraImapClientFactory _factory;
    private readonly UserManager _users;
    private readonly HeaderSyncWorkPool _headerPool;
    private readonly BodyBatchDownloader _bodyDownloader;
    private readonly SpecialFolderDiscovery _folderDiscovery;
    private readonly PersistenceController _persistence;
    private readonly MailRetryManager _retry;
    private readonly EmailOperationsManager _ops;
    private readonly EventBus _bus;
    private readonly SyncStateManager _syncState;
    private readonly ImapLogger _log;
    private IDisposable? _credSub;
    private readonly ConcurrentDictionary<string, IdleSession> _sessions = new(StringComparer.OrdinalIgnoreCase);

    public CustomImapIdleManager(
        LanreraImapClientFactory factory,
        UserManager users,
        HeaderSyncWorkPool headerPool,
        BodyBatchDownloader bodyDownloader,
        SpecialFolderDiscovery folderDiscovery,
        PersistenceController persistence,
        MailRetryManager retry,
        EmailOperationsManager ops,
        EventBus bus,
        SyncStateManager syncState,
        ImapLogger log,
        Lanrera.Windows.Insights.ReadTrackingRecorder? readTracking = null)
    {
        _readTracking = readTracking;
        _syncState = syncState;
        _factory = factory;
        _users = users;
        _headerPool = headerPool;
        _bodyDownloader = bodyDownloader;
        _folderDiscovery = folderDiscovery;
        _persistence = persistence;
        _retry = retry;
        _ops = ops;
        _bus = bus;
        _log = log;

        NetworkChange.NetworkAvailabilityChanged += OnNetChanged;

        // 자격 증명 복구 시 IDLE 세션 자동 재시작.
        _credSub = _bus.On<CredentialRecovered>().Subscribe(async _ =>
        {
            await RestartAllAsync();
        });

        StartHealthMonitor();
    }

    /// <summary>
    /// IDLE health monitor — 5분 주기로 모든 세션 상태를 검사해 멈춘 세션을 자동 재시작.
    /// </summary>
    private CancellationTokenSource? _healthCts;
    private Task? _healthTask;
    private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromMinutes(5);

    private void StartHealthMonitor()
    {
        // Repeated calls from the constructor, StartAllAsync and RestartAllAsync are no-ops while
        // a monitor is running; only StopHealthMonitorAsync clears the token source so a new loop
        // can start.
        if (_healthCts is not null) return;
        // The token is captured in a local so the loop keeps its own token even if
        // StopHealthMonitorAsync nulls the field and disposes the source.
        var cts = new CancellationTokenSource();
        _healthCts = cts;
        _healthTask = Task.Run(() => HealthMonitorLoopAsync(cts.Token));
    }

    private async Task HealthMonitorLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The delay comes first, so the first check runs five minutes after start;
            // cancellation during the wait ends the loop without an exception.
            try { await Task.Delay(HealthCheckInterval, ct); }
            catch (OperationCanceledException) { break; }

            // A snapshot lets sessions be added or removed by other calls while a restart is
            // awaited.
            foreach (var kv in _sessions.ToArray())
            {
                // Checked per session so a stop request does not wait for the remaining restarts.
                if (ct.IsCancellationRequested) return;
                var (email, session) = kv;
                try
                {
                    // Only sessions reporting IsStuck are restarted; a failed restart is logged
                    // and the loop moves on to the next session, to be tried again on the next
                    // cycle.
                    if (!session.IsStuck) continue;
                    _log.Warn("Health check: session {Email} stuck (loop exited) — restarting", email);
                    await session.RestartAsync();
                }
                catch (Exception ex)
                {
                    _log.Warn("Health check restart failed for {Email}: {Err}", email, ex.Message);
                }
            }
        }
    }

    /// <summary>로그인된 모든 계정에 대해 IDLE 시작.</summary>
    public async Task StartAllAsync()
    {
        StartHealthMonitor();

        var users = await _users.GetLinkedEmailsAsync();
        foreach (var u in users)
        {
            if (!u.IsLoggedIn)
            {
                NoteIdleNotStarted(u.Email, "logged_out", "StartAll");
                continue;
            }
            if (IsImapSkippedProvider(u.Provider, u.Email))
            {
                continue;
            }

            NoteIdleStarting(u.Email);
            await StartAsync(u.Email,
                             u.ImapHost ?? DeriveImapHost(u.Provider),
                             u.ImapPort > 0 ? u.ImapPort : 993);
        }

        // PendingOp 재시도는 별도 fire-and-forget 으로 분리. IDLE 와는 독립적, 순차 처리.
        _ = Task.Run(() => RetryPendingOpsAsync(users));
    }

    /// <summary>단일 계정에 대해 IDLE 시작.</summary>
    public async Task StartForAccountAsync(string email, CancellationToken ct = default)
    {
        var trimmed = email?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return;
        var u = await _users.GetAsync(trimmed, ct);
        if (u == null)
        {
            _log.Warn("IDLE start skipped — linked account not found in store: {Email}", trimmed);
            return;
        }
        if (!u.IsLoggedIn)
        {
            NoteIdleNotStarted(u.Email, "logged_out", "StartForAccount");
            return;
        }
        if (IsImapSkippedProvider(u.Provider, u.Email))
        {
            return;
        }

        NoteIdleStarting(u.Email);
        await StartAsync(u.Email,
            u.ImapHost ?? DeriveImapHost(u.Provider),
            u.ImapPort > 0 ? u.ImapPort : 993,
            ct);
    }

    private void NoteIdleNotStarted(string email, string reason, string via)
    {
        try
        {
            // The streak counter lets only the first skip in a run be logged as a warning; repeats
            // go to debug with their count. The ledger records every skip.
            var note = _idleSkips.Skip(email ?? string.Empty, reason);
            if (note.IsTransition)
                _log.Warn("IDLE 시작 건너뜀 — 새 메일 실시간 · 30초 순회 없음(재로그인 전까지) reason={Reason} via={Via} ({Email})",
                          reason, via, email);
            else
                _log.Debug("IDLE 시작 건너뜀 반복 reason={Reason} via={Via} streak={N} ({Email})",
                           reason, via, note.Count, email);
            SyncHealthLedger.Shared.RecordFailure(email, "idle/inbox", "idle_not_started:" + reason);
        }
        catch (Exception ex)
        {
            _log.Debug("IDLE 건너뜀 기록 실패: {Type}", ex.GetType().Name);
        }
    }

    private void NoteIdleStarting(string email)
    {
        try
        {
            // Resets the skip streak; the info line is written only when at least one skip came
            // before this start.
            var skipped = _idleSkips.Recover(email ?? string.Empty, out var reason);
            if (skipped > 0)
                _log.Info("IDLE 시작 재개 — 직전 {N}번 건너뜀 reason={Reason} ({Email})",
                          skipped, reason ?? "-", email);
        }
        catch (Exception ex)
        {
            _log.Debug("IDLE 회복 기록 실패: {Type}", ex.GetType().Name);
        }
    }

    /// <summary>로그인된 계정의 보류 PendingOp 를 재시도한다.</summary>
    private async Task RetryPendingOpsAsync(IEnumerable<UserEntity> users)
    {
        foreach (var u in users)
        {
            try
            {
                if (!u.IsLoggedIn) continue;
                if (IsImapSkippedProvider(u.Provider, u.Email)) continue;
                var email = u.Email;
                var host = u.ImapHost ?? DeriveImapHost(u.Provider);
                var port = u.ImapPort > 0 ? u.ImapPort : 993;

                // Skips accounts with nothing queued, so no connection is opened for them.
                if (_retry.PendingOpsCount(email) == 0) continue;
                // The host resolver ignores its argument and always returns the host and port
                // resolved just above for this account.
                await _retry.RetryAllPendingOpsAsync(email, _ops,
                    _ => (host, port),
                    CancellationToken.None,
                    false);
            }
            catch (Exception ex)
            {
                _log.Warn("PendingOp retry failed: {Err}", ex.Message);
            }
        }
    }

    public async Task StartAsync(string email, string host, int port,
                                  CancellationToken ct = default)
    {
        // The key comparison ignores case, so the same mailbox in different casing never gets a
        // second session. The check and the insert below are separate steps, so two concurrent
        // starts for one address can both pass it; only the first insert is kept.
        if (_sessions.ContainsKey(email)) return;

        var session = new IdleSession(email, host, port, _factory,
                                      _headerPool, _bodyDownloader, _folderDiscovery, _persistence, _bus, _retry, _syncState,
                                      _ops, _log, _readTracking);
        // The session is registered before its start completes, so if StartAsync throws, the entry
        // stays in the dictionary and later starts for this address return early.
        if (!_sessions.TryAdd(email, session))
        {
            await session.DisposeAsync();
            return;
        }
        await session.StartAsync(ct);
    }

    public async Task StopAsync(string email)
    {
        if (_sessions.TryRemove(email, out var session))
            await session.DisposeAsync();
    }

    /// <summary>
    /// 시스템 절전 진입 시 IDLE 을 모두 중단 후 <c>_sessions</c> 에서 제거.
    /// 해제 시점의 <see cref="RestartAllAsync"/> 는 세션이 없으면 <see cref="StartAllAsync"/> 로 전 계정 IDLE 복구.
    /// </summary>
    public async Task StopAllAndClearAsync()
    {
        _log.Info("System sleep — stopping all IDLE sessions to avoid zombie sockets");
        // The values are copied and the dictionary is cleared before disposing, so a
        // RestartAllAsync that runs meanwhile finds no sessions and takes the StartAllAsync path.
        var all = _sessions.Values.ToList();
        _sessions.Clear();
        foreach (var s in all)
        {
            try { await s.DisposeAsync(); }
            catch (Exception ex) { _log.Warn("Session dispose on sleep failed: {Err}", ex.Message); }
        }
    }

    /// <summary>네트워크 복구 / 깨어남 시 — IDLE 세션 재시작.</summary>
    public async Task RestartAllAsync()
    {
        StartHealthMonitor();
        var emails = _sessions.Keys.ToList();
        // An empty dictionary after sleep, or before any start, restarts every logged-in account
        // instead of restarting nothing.
        if (emails.Count == 0)
        {
            // 활성 세션이 없을 수 있음 — 잠자기 후에도 IDLE 재기동
            await StartAllAsync();
            return;
        }
        foreach (var email in emails)
        {
            // A session removed between taking the key list and this lookup is skipped.
            if (_sessions.TryGetValue(email, out var s))
                await s.RestartAsync();
        }

        // PendingOp 재시도 (재기동 다운 중에 저장된 op 처리)
        try
        {
            var users = await _users.GetLinkedEmailsAsync();
            _ = Task.Run(() => RetryPendingOpsAsync(users));
        }
        catch (Exception ex)
        {
            _log.Warn("PendingOp retry schedule failed: {Err}", ex.Message);
        }
    }

    /// <summary>IDLE 시작 건너뜀 누적 카운터.</summary>
    private readonly Lanrera.Windows.Imap.Sync.SyncSkipStreak _idleSkips = new();

    /// <summary>
    /// provider → IMAP 호스트. 계산은 <see cref="
    /// Lanrera.Windows.Manager.Auth.MailProviderPolicy.ResolveHosts"/> 에 위임한다.
    /// </summary>
    private static string DeriveImapHost(string? provider)
        => Lanrera.Windows.Manager.Auth.MailProviderPolicy.ResolveHosts(provider).Item1;

    /// <summary>
    /// 이 계정의 provider 는 IMAP 으로 안 가므로 IDLE 세션도 만들지 않는다(호출부가 이걸로 스킵한다).
    /// provider 가 비었거나 unknown 이면 메일 도메인으로 Microsoft consumer 여부를 판단한다.
    /// </summary>
    private static bool IsImapSkippedProvider(string? provider, string email)
    {
        var p = (provider ?? string.Empty).ToLowerInvariant();
        // Microsoft and Outlook providers are always skipped, whatever the domain.
        if (p == "microsoft" || p == "outlook")
            return true;
        // 공급자 값이 비어 있어도 메일 도메인이 consumer 면 skip 유지.
        if (p.Length > 0 && p != "unknown") return false;
        // An address without '@' yields the whole lowercased string as its "domain", which matches
        // no entry, so it is not skipped.
        var domain = (email ?? string.Empty).ToLowerInvariant().Split('@').LastOrDefault() ?? string.Empty;
        return MicrosoftConsumerDomains.Contains(domain);
    }

    /// <summary>provider 가 비어 있을 때 IMAP 을 쓰지 않는 Microsoft consumer 도메인 집합.</summary>
    private static readonly HashSet<string> MicrosoftConsumerDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook.com", "outlook.kr", "outlook.jp", "outlook.co.uk", "outlook.de", "outlook.fr",
        "hotmail.com", "hotmail.co.kr", "hotmail.co.jp", "hotmail.co.uk", "hotmail.de", "hotmail.fr",
        "live.com", "live.co.kr", "live.co.uk", "live.de", "live.fr",
        "msn.com",
    };

    private void OnNetChanged(object? s, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            _log.Info("Network recovered — restarting IDLE sessions");
            // Fire-and-forget from an event handler; exceptions from the restart are not observed
            // here.
            _ = RestartAllAsync();
        }
    }

    /// <summary>
    /// 헬스 모니터 루프만 정지한다 — IDLE 세션은 건드리지 않는다.
    /// </summary>
    public async Task StopHealthMonitorAsync()
    {
        var cts = _healthCts; var task = _healthTask;
        if (cts == null && task == null) return;
        // The fields are cleared before awaiting, so a concurrent StartHealthMonitor can start a
        // fresh loop rather than see a cancelled one.
        _healthCts = null; _healthTask = null;
        try
        {
            cts?.Cancel();
            if (task is not null) await task; // 현재 대기 중인 지연만 취소되고 루프가 곧 종료함
        }
        catch (Exception ex)
        {
            // 정리 경로(종료) — 정지는 계속 진행, 예외는 구조화 기록만 남긴다
            _log.Debug("IDLE health monitor 정지 중 예외 — 무시(정지는 계속) code={Code}",
                       ex.GetType().Name);
        }
        // Disposed only after the loop has finished, so the loop never touches a disposed token
        // source.
        cts?.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Event and bus subscriptions are released first, so no network or credential event can
        // restart sessions while they are being disposed.
        NetworkChange.NetworkAvailabilityChanged -= OnNetChanged;
        _credSub?.Dispose();
        await StopHealthMonitorAsync();
        // Sessions are disposed one at a time; an exception from one stops the loop, and the Clear
        // below is not reached.
        foreach (var s in _sessions.Values) await s.DisposeAsync();
        _sessions.Clear();
    }
}

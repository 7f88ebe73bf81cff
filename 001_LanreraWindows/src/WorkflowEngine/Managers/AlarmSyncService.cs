/*
 * Mirrors local workflow alarms to a server and applies the server's list back locally. Local
 * changes arrive through PushUpsert and PushDelete, which hand a send delegate to the coordinator
 * with an increasing sequence number. Each send ends in SendAsync, which marks a failed id in the
 * per-account needsSync queue and clears the mark on a 2xx reply. On each login completion a
 * background task waits for the account key and then runs DownloadAllAsync (fetch, decode, retire
 * empty server rows, apply), RetryPendingAsync and a once-per-account migration; migration must
 * come last because it needs the server id set the download stores in _lastServerIds. Before
 * logout, FlushPendingBeforeLogoutAsync drains in-flight pushes and resends the queue within fixed
 * time caps, while DecodeAlarmList and the wire helpers convert between JSON rows and
 * WorkflowAlarm.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Manager.Networking;
using Lanrera.Windows.Views.Workflow.Alarm;
using Lanrera.Windows.WorkflowEngine.Models;
using Serilog;

namespace Lanrera.Windows.WorkflowEngine.Managers;

/// <summary>
/// Push entry points only check their gates and submit a delegate to the coordinator; the HTTP
/// work, queue marking and sensor reports all happen inside SendAsync when that delegate runs.
/// </summary>
public sealed class AlarmSyncService : IAlarmSyncSink
{
    /// <summary>로그아웃 시 flush 대기 상한.</summary>
    private static readonly TimeSpan LogoutFlushTimeout = TimeSpan.FromSeconds(5);
    /// <summary>로그아웃 시 in-flight push 드레인 대기 상한.</summary>
    private static readonly TimeSpan LogoutDrainTimeout = TimeSpan.FromSeconds(3);
    /// <summary>마이그레이션 업로드 사이 간격.</summary>
    internal static readonly TimeSpan MigrationPace = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// Reference instant for numeric wire timestamps: ToAppleSeconds and FromAppleSeconds count
    /// seconds from it in UTC, so an instant 90 seconds after it is sent as 90.0.
    /// </summary>
    private static readonly DateTime AppleEpochUtc = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Used both to serialize upload bodies and to deserialize definitions; null properties are
    /// left out of outgoing JSON, so an alarm without an approval run id or localization keys sends
    /// no such fields at all.
    /// </summary>
    private static readonly JsonSerializerOptions WireOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly ApiClient _api;
    private readonly SessionTokenManager _tokens;
    private readonly EventBus _bus;
    private readonly UserManager _users;
    private readonly IDisposable _loginSub;
    /// <summary>
    /// Receives every push keyed by wire id together with a sequence number; its in-flight count is
    /// what the logout drain polls.
    /// </summary>
    private readonly AlarmSyncCoordinator _coordinator = new();
    /// <summary>
    /// Guards only _retryInFlight and _lastRetryAt, which together rate-limit RetryPendingAsync.
    /// </summary>
    private readonly object _retryGate = new();
    /// <summary>
    /// Incremented atomically by NextSeq, so pushes from any thread get distinct, increasing
    /// numbers starting at 1.
    /// </summary>
    private long _seqCounter;
    /// <summary>
    /// 한 번의 조회에서 정리(Delete)할 '표시 내용 없는 서버 행'의 상한.
    /// </summary>
    internal const int MaxEmptyRowsRetiredPerRun = 50;
    /// <summary>표시 내용 없음으로 디코드를 드롭한 이유 이름 — Dropped 묶음·Retire 판단이 공유해 문자열 짝이 어긋나지 않는다.</summary>
    private const string NoDisplayContentReason = "표시 내용 없음";
    /// <summary>
    /// 마지막으로 받은 서버 id 집합과 그 집합이 속한 계정 — 마이그레이션이 판단에 쓴다.
    /// </summary>
    private volatile ServerAlarmIds _lastServerIds;
    /// <summary>
    /// 직전 디코드 스킵 묶음의 서명 — 같은 묶음이면 경고 대신 Debug로만 남긴다.
    /// </summary>
    private string _lastSkipSignature;
    /// <summary>
    /// 직전 tombstone 드롭 묶음의 서명 — 같은 묶음이면 경고 대신 Debug로만 남긴다.
    /// </summary>
    private string _lastTombSkipSignature;
    /// <summary>
    /// True while a retry pass runs; a second call during that time returns immediately without
    /// doing anything.
    /// </summary>
    private bool _retryInFlight;
    /// <summary>
    /// Starts at MinValue so the first retry is never held back by the 30-second cooldown.
    /// </summary>
    private DateTimeOffset _lastRetryAt = DateTimeOffset.MinValue;
    /// <summary>
    /// '무엇이 이미 서버에 있나'를 그 목록을 읽은 계정과 함께 담는다.
    /// MigrationCandidates는 이 집합에 대해서만 계산한다.
    /// </summary>
    private sealed record ServerAlarmIds(string Account, HashSet<Guid> Ids);

    /// <summary>
    /// Registers this instance as the alarm center's sync sink and subscribes to LoginCompleted;
    /// from then on local changes flow out through PushUpsert and PushDelete, and each login
    /// triggers OnLoginCompleted.
    /// </summary>
    public AlarmSyncService(
        ApiClient api,
        SessionTokenManager tokens,
        EventBus bus,
        UserManager users)
    {
        _api = api;
        _tokens = tokens;
        _bus = bus;
        _users = users;

        // 배선(wiring): WorkflowAlarmCenter → push.
        WorkflowAlarmCenter.Shared.SyncSink = this;

        // 로그인 완료 시 다운로드 + 재시도 + 마이그레이션.
        _loginSub = _bus.On<LoginCompleted>()
            .Subscribe(_ => OnLoginCompleted());

        Log.Information("[AlarmSync] 생성 — LoginCompleted 구독 + WorkflowAlarmCenter.SyncSink 배선");
    }

    /// <summary>
    /// Has no effect; all wiring happens in the constructor.
    /// </summary>
    public void EnsureStarted()
    {
        // 의도적 no-op.
    }

    // ──────────────────────────────────────────────
    // IAlarmSyncSink — Center가 호출, 로컬 저장을 막지 않는다(fire-and-forget).
    // ──────────────────────────────────────────────

    private static bool AutoSyncEnabled => AlarmSyncQueue.AutoSyncEnabled;

    /// <summary>
    /// 큐·마이그레이션 플래그의 계정 키 — primary 계정 이메일(소문자, 공백 제거). 없으면 null.
    /// </summary>
    private string AccountKey()
    {
        var email = _users.CurrentPrimaryEmail;
        // Surrounding spaces and letter case are removed, so the same email written differently
        // selects the same queue and migration flag; a null or empty email yields null.
        return string.IsNullOrEmpty(email) ? null : email.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// 로그인 완료 수신 시점엔 다른 구독자가 아직 캐시를 채우지 않았을 수 있다 — 키가 잡힐 때까지
    /// 짧게 재시도(이벤트 레이스). 못 잡으면 호출부가 skip 정책을 타게 false.
    /// </summary>
    private async Task<bool> WaitForAccountKeyAsync(int maxAttempts = 20, int delayMs = 150)
    {
        // With the defaults this checks up to 20 times with 150 ms pauses, about 3 seconds in all,
        // then makes one last check after the final pause.
        for (var i = 0; i < maxAttempts; i++)
        {
            if (AccountKey() != null)
                return true;
            await Task.Delay(delayMs).ConfigureAwait(false);
        }
        return AccountKey() != null;
    }

    private ulong NextSeq() => (ulong)Interlocked.Increment(ref _seqCounter);

    public void PushUpsert(WorkflowAlarm alarm)
    {
        // Returning here also means nothing is marked needsSync, so changes made while sync is off
        // are never resent later by the retry pass.
        if (!AutoSyncEnabled)
        {
            Log.Verbose("[AlarmSync] push(upsert) 스킵 — 동기화 OFF (al={Id})", Short(alarm.Id));
            return;
        }
        // 제목·본문 둘 다 비면 서버에 올리지 않는다.
        if (!ShouldUpload(alarm))
        {
            // An alarm with neither title nor body is dropped rather than queued, so it is never
            // sent and never marked pending; server rows of that kind are removed separately
            // through EmptyRowsToRetire.
            Log.Warning(
                "[AlarmSync] 표시 내용 없는 알람 — 올리지 않음 reason=no_display_content (al={Id})",
                Short(alarm.Id));
            return;
        }

        // The uppercase wire id is the coordinator key, so an upsert and a later delete of the
        // same alarm share a key and the delete carries the larger sequence number.
        var id = WireId(alarm.Id);
        var seq = NextSeq();
        // The lambda captures the alarm object, so the body is built from its fields whenever the
        // coordinator invokes the delegate, not at submit time.
        _coordinator.Submit(id, seq, () => SendUpsertAsync(alarm));
    }

    /// <summary>
    /// 업로드 전 게이트: 제목·본문 둘 다 비면 서버에 올리지 않는다.
    /// </summary>
    internal static bool ShouldUpload(WorkflowAlarm alarm) => alarm.HasDisplayContent;

    /// <summary>
    /// 정리할 '표시 내용 없는 서버 행' id를 상한까지 고른다. 이유 문자열은 같은 상수로 묶어
    /// 문구 변경이 Retire를 조용히 죽이지 않게 한다.
    /// </summary>
    internal static IReadOnlyList<string> EmptyRowsToRetire(DecodeResult parsed)
        => parsed.Skipped
            .Where(x => x.Reason == NoDisplayContentReason && Guid.TryParse(x.Id, out _))
            .Select(x => x.Id)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxEmptyRowsRetiredPerRun)
            .ToList();

    public void PushDelete(Guid id)
    {
        if (!AutoSyncEnabled)
        {
            Log.Verbose("[AlarmSync] push(delete) 스킵 — 동기화 OFF (al={Id})", Short(id));
            return;
        }

        // The same id string serves as coordinator key, request path and queue key, so a failed
        // delete is queued under the id the retry pass later parses back.
        var idStr = WireId(id);
        var seq = NextSeq();
        _coordinator.Submit(idStr, seq, () => SendDeleteAsync(idStr));
    }

    // ──────────────────────────────────────────────
    // 내부 — 송수신 primitive.
    // ──────────────────────────────────────────────

    private Task<bool> SendUpsertAsync(WorkflowAlarm alarm)
    {
        // Created and updated times go out twice, inside the definition and at the top level of
        // the payload, both as seconds from the epoch.
        var id = WireId(alarm.Id);
        var defWire = ToWire(alarm);
        var createdAt = ToAppleSeconds(alarm.CreatedAt);
        var updatedAt = ToAppleSeconds(alarm.UpdatedAt);
        var read = alarm.Read;
        var group = WireGroup(alarm.Group);

        // Serialized shape: one property "alarm" holding alarm_id, definition, created_at,
        // updated_at, read and group.
        var upsertBody = new AlarmSyncBody(new(
            AlarmId: id,
            Definition: defWire,
            CreatedAt: createdAt,
            UpdatedAt: updatedAt,
            Read: read,
            Group: group));

        // The path is relative, so it is resolved against the base address of the client that
        // ApiClient creates.
        return SendAsync(HttpMethod.Post, "/alarm/sync", id, upsertBody);
    }

    /// <summary>
    /// A delete sends no body; the id travels only in the path.
    /// </summary>
    private Task<bool> SendDeleteAsync(string idStr)
        => SendAsync(HttpMethod.Delete, $"/alarm/{idStr}", idStr, null);

    /// <summary>
    /// 토큰→HTTP→상태코드. 실패(토큰 없음/예외/비-2xx)는 예외로 새지 않고 false로 끝내며
    /// 그 id를 needsSync로 마킹한다. 성공하면 마킹을 지운다.
    /// </summary>
    private async Task<bool> SendAsync(HttpMethod method, string path, string alarmId, AlarmSyncBody body)
    {
        // An empty id returns before anything is queued, since there would be no key to mark or
        // clear.
        if (string.IsNullOrEmpty(alarmId))
            return false;

        // Both the sensor operation name and the queue op follow only from the method: anything
        // other than DELETE counts as an upsert.
        var operation = method == HttpMethod.Delete
            ? "alarm.sync.push.delete"
            : "alarm.sync.push.upsert";
        var queueOp = method == HttpMethod.Delete
            ? AlarmSyncQueue.Op.Delete
            : AlarmSyncQueue.Op.Upsert;

        // Without a token no request is made; the id is marked so a later retry pass can send it.
        if (string.IsNullOrEmpty(_tokens.CurrentToken))
        {
            Log.Warning("[AlarmSync] 세션 토큰 없음 — needsSync 마킹 (al={Id})", ShortStr(alarmId));
            AlarmSyncQueue.MarkPending(alarmId, queueOp, AccountKey());
            WorkflowSensor.SyncFailed(operation, "tokenMissing", null);
            return false;
        }

        try
        {
            // A new client per call, disposed together with the request and response when the
            // method ends.
            using var http = _api.CreateClient();
            using var req = new HttpRequestMessage(method, path);
            if (body is not null)
            {
                var json = JsonSerializer.Serialize(body, WireOptions);
                req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // Only 2xx clears the pending mark; any other status marks the id so the next retry
            // pass resends it.
            if (code >= 200 && code < 300)
            {
                // AccountKey is read again on completion, so if the primary account changed
                // meanwhile the clear or mark lands under the new account's key.
                AlarmSyncQueue.ClearPending(alarmId, AccountKey());
                Log.Verbose("[AlarmSync] 미러 완료 al={Id} ({Method})",
                    ShortStr(alarmId), method.Method);
                return true;
            }

            Log.Warning("[AlarmSync] HTTP {Code} al={Id} — needsSync 마킹",
                code, ShortStr(alarmId));
            AlarmSyncQueue.MarkPending(alarmId, queueOp, AccountKey());
            WorkflowSensor.SyncFailed(operation, $"http_{code}", null);
            return false;
        }
        catch (Exception ex)
        {
            // Every exception from building or sending the request ends here; callers only ever
            // see false.
            Log.Error(ex, "[AlarmSync] 송신 실패 ({Method}) — needsSync 마킹", method.Method);
            AlarmSyncQueue.MarkPending(alarmId, queueOp, AccountKey());
            WorkflowSensor.SyncFailed(operation, "network", ex);
            return false;
        }
    }

    /// <summary>needsSync 보류분 재시도 — 자동 동기화 OFF면 NoOp + 로그.</summary>
    public Task RetryPendingAsync()
    {
        // The master switch is checked before the rate limit, so a call while sync is off does not
        // start the cooldown.
        if (!AutoSyncEnabled)
        {
            Log.Information("[AlarmSync] Retry 스킵 — 동기화 OFF(마스터 스위치)");
            return Task.CompletedTask;
        }

        lock (_retryGate)
        {
            var now = DateTimeOffset.UtcNow;
            // A call 10 s after the previous one returns at once, while one 31 s later proceeds.
            // The timestamp is set before the queue is read, so even a pass that finds nothing
            // starts a new 30-second cooldown.
            if (_retryInFlight || (now - _lastRetryAt) < TimeSpan.FromSeconds(30))
                return Task.CompletedTask; // 폭주 방지 — 직전 재시도가 아직 진행 중이거나 30초 쿨다운.

            _retryInFlight = true;
            _lastRetryAt = now;
        }

        try
        {
            var acct = AccountKey();
            var pending = AlarmSyncQueue.Pending(acct);
            if (pending.Count == 0)
                return Task.CompletedTask;

            // The snapshot is keyed case-insensitively, so queue ids match WireId output whatever
            // their letter case.
            var byId = SnapshotById();
            // Retries go back through PushDelete and PushUpsert, so they pass the master-switch
            // and display-content gates again and get fresh sequence numbers; this method only
            // submits and never waits for the sends.
            foreach (var (id, op) in pending)
            {
                // A queued delete whose id is not a GUID cannot be turned back into a push, so it
                // is dropped from the queue instead.
                if (op == AlarmSyncQueue.Op.Delete)
                {
                    // 삭제 멱등 — 로컬에 이미 없어도 Delete 재전송은 안전.
                    if (Guid.TryParse(id, out var gid))
                        PushDelete(gid);
                    else
                        AlarmSyncQueue.ClearPending(id, acct);
                }
                else
                {
                    // An upsert needs the current local alarm to rebuild its body; if the alarm is
                    // gone locally, the queue row is cleared.
                    if (byId.TryGetValue(id, out var present))
                    {
                        PushUpsert(present);
                    }
                    else
                    {
                        Log.Information("[AlarmSync] Retry upsert 대상 로컬 부재 — 재구성 불가, 큐 제거 (al={Id})", ShortStr(id));
                        AlarmSyncQueue.ClearPending(id, acct);
                    }
                }
            }
            // Returns a completed task, since all the work here is synchronous submission.
            return Task.CompletedTask;
        }
        finally
        {
            // Runs on every exit, including the early return for an empty queue, so the in-flight
            // flag cannot stay set.
            lock (_retryGate)
                _retryInFlight = false;
        }
    }

    /// <summary>
    /// upsert를 id로 다시 만드는 데 쓰는 재료 — Center의 동기화용 스냅샷.
    /// </summary>
    private static Dictionary<string, WorkflowAlarm> SnapshotById()
    {
        // If two alarms map to the same wire id, the later one overwrites the earlier.
        var byId = new Dictionary<string, WorkflowAlarm>(StringComparer.OrdinalIgnoreCase);
        foreach (var a in WorkflowAlarmCenter.Shared.SnapshotForSync())
            byId[WireId(a.Id)] = a;
        return byId;
    }

    /// <summary>
    /// 로그아웃 직전 이미 띄운 push의 완료를 상한(3초) 안에서 기다린다.
    /// </summary>
    private async Task DrainInFlightCoordinatorPushesAsync()
    {
        // The count is polled every 50 ms until it reaches zero or 3 seconds pass; a timeout only
        // stops the waiting and does not cancel those pushes.
        if (_coordinator.InFlightCount() <= 0)
            return;

        var deadline = DateTimeOffset.UtcNow + LogoutDrainTimeout;
        Log.Information("[AlarmSync] 로그아웃 in-flight push 드레인 시작(캡 3s)");
        while (_coordinator.InFlightCount() > 0)
        {
            if (DateTimeOffset.UtcNow >= deadline)
            {
                Log.Warning("[AlarmSync] in-flight 드레인 3s 타임아웃 — 대기 중단(기저 Task 는 계속)");
                break;
            }

            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 로그아웃 직전 needsSync 보류분을 짧은 상한(5초) 안에서 flush한다.
    /// 먼저 in-flight push를 드레인한 뒤 보류분을 보내고, 남은 보류가 있으면 경고를 남긴다.
    /// </summary>
    public async Task FlushPendingBeforeLogoutAsync()
    {
        // Draining first lets pushes already submitted finish and clear their pending rows before
        // the queue is read below.
        await DrainInFlightCoordinatorPushesAsync().ConfigureAwait(false);

        var acct = AccountKey();
        // The queue is read once; entries added while the flush runs are not part of this pass.
        var entries = AlarmSyncQueue.Pending(acct);
        if (entries.Count == 0)
            return;

        Log.Information("[AlarmSync] 로그아웃 전 미동기화 {Count}건 flush 시도 (캡 5s)", entries.Count);

        var byId = SnapshotById();
        // Cancellation is checked only before each entry; a send already under way runs to
        // completion, because the send methods take no token.
        using var cts = new CancellationTokenSource(LogoutFlushTimeout);

        // 실패분은 needsSync로 남아 다음 로그인 때 Retry에서 재시도된다.
        async Task FlushAllAsync()
        {
            foreach (var (id, op) in entries)
            {
                try
                {
                    cts.Token.ThrowIfCancellationRequested();
                    if (op == AlarmSyncQueue.Op.Delete)
                    {
                        // Calls the send methods directly, bypassing the coordinator and the
                        // master switch; a failure marks the id again inside SendAsync.
                        await SendDeleteAsync(id).ConfigureAwait(false);
                    }
                    else if (byId.TryGetValue(id, out var present))
                    {
                        await SendUpsertAsync(present).ConfigureAwait(false);
                    }
                    else
                    {
                        AlarmSyncQueue.ClearPending(id, acct); // 로컬 부재 — 재구성 불가, 큐 제거(Retry 규약과 같음)
                    }
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[AlarmSync] 로그아웃 flush 루프 예외(격리)");
                }
            }
        }

        // The token source and Task.Delay share the 5-second cap; when the delay wins, this method
        // moves on while the loop and its requests may still run.
        var work = FlushAllAsync();
        // 상한 초과면 대기 중단, 기저 HTTP 완료는 백그라운드 진행
        if (await Task.WhenAny(work, Task.Delay(LogoutFlushTimeout)).ConfigureAwait(false) != work)
            Log.Warning("[AlarmSync] 로그아웃 flush 5s 캡 초과 — 대기 중단(기저 요청은 백그라운드 계속)");

        // Counted right after the wait, so an entry whose send is still running may be counted as
        // remaining.
        var remaining = AlarmSyncQueue.Pending(acct).Count;
        if (remaining > 0)
            Log.Warning("[AlarmSync] 로그아웃 flush 잔여 {Count}건 — 서버 미도달(재로그인 복구 불가분)", remaining);
    }

    /// <summary>
    /// 기존 로컬 알람 서버 마이그레이션 — 계정당 1회, 서버 목록에 아직 없는 로컬 알람을 올린다.
    /// 서버 목록은 이번 실행에서 같은 계정으로 받은 것만 쓴다.
    /// </summary>
    private int _migrating; // 로그인 완료 신호가 겹쳐도 한 회차만 돈다

    /// <summary>
    /// Uploads local alarms missing from this run's server list for the current account, once;
    /// every early return leaves the migrated flag unset so a later login tries again.
    /// </summary>
    public async Task MigrateExistingAlarmsIfNeededAsync()
    {
        if (!AutoSyncEnabled)
        {
            Log.Information("[AlarmSync] Migrate 스킵 — 동기화 OFF(마스터 스위치)");
            return;
        }

        var acct = AccountKey();
        // The flag is per account key; once it is set, later logins skip migration for that
        // account entirely.
        if (AlarmSyncQueue.HasMigrated(acct))
            return; // 이미 수행됨(1회 전용) — needsSync 행은 자연 재시도가 건짐.

        if (string.IsNullOrEmpty(_tokens.CurrentToken))
            return; // 비로그인 — 다음 로그인 완료에 재시도(플래그는 미설정).

        // 이 계정의 서버 목록을 이번 실행에서 아직 못 받았으면 미룬다(플래그는 미설정).
        var known = _lastServerIds;
        // A server list fetched under another account, or none at all, defers the run, because
        // without it every local alarm would look new.
        if (known is null || !string.Equals(known.Account, acct, StringComparison.Ordinal))
        {
            Log.Information("[AlarmSync] Migrate 미룸 — 이 계정의 서버 목록을 이번 실행에서 아직 못 받았다(무엇이 이미 있는지 모른다) · 다음 로그인 완료에 다시");
            return;
        }

        // An atomic swap from 0 to 1 admits one run; a concurrent caller sees 1 and leaves, and
        // the finally block resets it.
        if (Interlocked.CompareExchange(ref _migrating, 1, 0) != 0)
        {
            Log.Information("[AlarmSync] Migrate 건너뜀 — 앞 회차가 아직 돈다(로그인 완료 신호가 겹쳤다)");
            return;
        }
        try
        {
        var all = WorkflowAlarmCenter.Shared.SnapshotForSync();
        // With 12 local alarms of which 9 ids are in the server set, 3 candidates are uploaded one
        // by one.
        var candidates = MigrationCandidates(all, known.Ids);

        var ok = 0;
        var failed = 0;
        // Logout is checked before every upload, so a logout can stop the run part way with the
        // flag still unset.
        for (var i = 0; i < candidates.Count; i++)
        {
            // 로그아웃이 시작되면 여기에서 멈춘다(플래그 미설정)
            if (AppErrorSender.IsLoggingOut)
            {
                Log.Information("[AlarmSync] Migrate 중단 — 로그아웃 시작 · 올림 {Ok} · 실패 {Failed} · 남음 {Left} · 플래그 미설정",
                    ok, failed, candidates.Count - i);
                return;
            }

            // Three candidates take two 700 ms pauses, about 1.4 s plus request time; there is no
            // pause before the first.
            if (i > 0)
                await Task.Delay(MigrationPace).ConfigureAwait(false);

            // Sends directly and waits for each one; a failure is already marked needsSync by
            // SendAsync, which is why the flag can still be set below.
            if (await SendUpsertAsync(candidates[i]).ConfigureAwait(false)) ok++;
            else failed++;
        }

        // 실패는 needsSync로 남아 Retry에서 재시도 — 플래그는 설정한다
        AlarmSyncQueue.SetMigrated(acct);

        // The count already on the server is derived as local alarms minus candidates.
        Log.Information("[AlarmSync] 기존 로컬 알람 서버 마이그레이션 끝(1회) — 로컬 {All} · 서버에 이미 {OnServer} · 올림 {Ok} · 실패 {Failed}(needsSync 큐가 이어 보낸다)",
            all.Count, all.Count - candidates.Count, ok, failed);
        }
        finally
        {
            // Also runs after the logout early return, so a later login can migrate again.
            Interlocked.Exchange(ref _migrating, 0);
        }
    }

    /// <summary>
    /// 마이그레이션 후보 = 로컬 알람 중 서버 목록에 이미 있는 id를 뺀 것.
    /// </summary>
    internal static List<WorkflowAlarm> MigrationCandidates(
        IReadOnlyList<WorkflowAlarm> local,
        IReadOnlySet<Guid> serverIds)
        => local.Where(a => !serverIds.Contains(a.Id)).ToList();

    // ──────────────────────────────────────────────
    // 다운로드 — 서버 목록을 내려받아 로컬 Apply(LWW).
    // ──────────────────────────────────────────────

    /// <summary>
    /// 서버 목록을 한 번 조회해 디코드까지 한다. 토큰 없음·비-2xx·예외는
    /// null — 로그를 내고 감시를 알린다.
    /// </summary>
    public async Task<DecodeResult?> FetchServerAlarmsAsync()
    {
        if (string.IsNullOrEmpty(_tokens.CurrentToken))
        {
            Log.Warning("[AlarmSync] FetchServerAlarms 세션 토큰 없음 — 스킵");
            WorkflowSensor.SyncFailed("alarm.sync.download", "tokenMissing", null);
            return null;
        }

        try
        {
            using var http = _api.CreateClient();
            using var resp = await http.GetAsync("/alarm/list").ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // The body is read before the status check, so a failed reply is still drained before
            // returning.
            var json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (code is < 200 or >= 300)
            {
                Log.Warning("[AlarmSync] FetchServerAlarms HTTP {Code} — 스킵", code);
                WorkflowSensor.SyncFailed("alarm.sync.download", $"http_{code}", null);
                return null;
            }

            // DecodeAlarmList throws on malformed JSON or a missing alarms array; that lands in
            // the catch below and the fetch returns null.
            var parsed = DecodeAlarmList(json);
            // 디코드 스킵은 이 조회의 묶음 하나로 답한다 — 직전과 같은 묶음이면 Debug로만.
            if (parsed.Dropped > 0)
            {
                // The signature is the sorted dropped ids joined by commas, so the same set in any
                // order counts as unchanged: dropping B and A, then A and B, both give "A,B" and
                // the second logs only at Debug.
                var dropSig = string.Join(",", parsed.Skipped.Select(x => x.Id).OrderBy(x => x, StringComparer.Ordinal));
                var reasonTable = string.Join(" · ", parsed.Skipped
                    .GroupBy(x => x.Reason)
                    .Select(g => $"{g.Key} {g.Count()}"));
                // Only the first 20 ids are listed, to bound the log line.
                var idTable = string.Join(", ", parsed.Skipped.Select(x => x.Id).Take(20));
                if (!string.Equals(dropSig, _lastSkipSignature, StringComparison.Ordinal))
                {
                    _lastSkipSignature = dropSig;
                    Log.Warning(
                        "[AlarmSync] FetchServerAlarms 디코드 스킵 {Dropped}/{Total}건({Reasons}) — 나머지 사용 · id: {Ids}",
                        parsed.Dropped, parsed.Total, reasonTable, idTable);

                    // 표시 내용 없는 행만 있으면 부분 동기화 신호를 보내지 않는다.
                    if (parsed.Skipped.Any(x => x.Reason != NoDisplayContentReason))
                        WorkflowSensor.SyncPartial("alarm.sync.download", parsed.Dropped, parsed.Total);
                }
                else
                {
                    Log.Debug(
                        "[AlarmSync] FetchServerAlarms 디코드 스킵 {Dropped}/{Total}건 — 직전과 같은 행들({Reasons})",
                        parsed.Dropped, parsed.Total, reasonTable);
                }
            }

            // tombstone 드롭도 같은 꼴로 묶어 답한다. 드롭은 그 삭제가 이 기기에 전파되지 않는다는 뜻이다.
            if (parsed.TombstonesSkipped.Count > 0)
            {
                var tombTable = string.Join(" · ", parsed.TombstonesSkipped
                    .GroupBy(x => x.Reason)
                    .Select(g => $"{g.Key} {g.Count()}"));
                // This signature includes the reason counts as well as the sorted ids, so the same
                // ids dropped for a different reason count as a new batch.
                var tombSig = tombTable + "|" + string.Join(",",
                    parsed.TombstonesSkipped.Select(x => x.Id).OrderBy(x => x, StringComparer.Ordinal));
                // Ids are cut to 8 characters in the log listing.
                var tombIds = string.Join(", ", parsed.TombstonesSkipped.Take(20).Select(x => x.Id.Length > 8 ? x.Id[..8] : x.Id));
                if (!string.Equals(tombSig, _lastTombSkipSignature, StringComparison.Ordinal))
                {
                    _lastTombSkipSignature = tombSig;
                    Log.Warning(
                        "[AlarmSync] FetchServerAlarms tombstone 드롭 {N}건({Reasons}) — 그 삭제는 이 기기에 전파 안 됨 · id: {Ids}",
                        parsed.TombstonesSkipped.Count, tombTable, tombIds);
                }
                else
                {
                    Log.Debug(
                        "[AlarmSync] FetchServerAlarms tombstone 드롭 {N}건 — 직전과 같은 묶음({Reasons})",
                        parsed.TombstonesSkipped.Count, tombTable);
                }
            }
            // Returned even when rows were dropped; callers work with the rows that did decode.
            return parsed;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[AlarmSync] FetchServerAlarms 실패");
            WorkflowSensor.SyncFailed("alarm.sync.download", "network", ex);
            return null;
        }
    }

    public async Task DownloadAllAsync()
    {
        if (!AutoSyncEnabled)
        {
            Log.Information("[AlarmSync] DownloadAll 스킵 — 동기화 OFF(마스터 스위치)");
            return;
        }

        // 받는 사이 세션이 바뀌면(로그아웃·재로그인) 그 응답은 버린다
        var stamp = SessionStamp.Capture(AccountKey());
        // The stamp is captured before the request and compared after it, so a logout or account
        // change during the fetch can be detected.
        var decoded = await FetchServerAlarmsAsync().ConfigureAwait(false);
        if (decoded is null)
            return; // FetchServerAlarmsAsync가 로그를 남겼다
        // On a mismatch the whole response is discarded: nothing is applied, retired or stored in
        // _lastServerIds.
        if (!stamp.IsCurrent(AccountKey()))
        {
            Log.Information("[AlarmSync] 받은 목록 버림 — 받는 사이 세션이 바뀌었다 loggingOut={LoggingOut}", AppErrorSender.IsLoggingOut);
            return;
        }

        // The id set covers only rows that decoded, so a local alarm whose server row failed to
        // decode becomes a migration candidate.
        var parsed = decoded.Value;
        // 이 계정의 서버 id 집합 — 마이그레이션이 쓴다.
        _lastServerIds = new ServerAlarmIds(AccountKey(), new HashSet<Guid>(parsed.Alarms.Select(a => a.Id)));

        // 아직 보내지 못한 큐 id — Apply에 넘긴다.
        var queuedIds = new HashSet<Guid>();
        // Queue ids that are not GUIDs are left out of the set.
        foreach (var q in AlarmSyncQueue.Pending(AccountKey()))
        {
            if (Guid.TryParse(q.Item1, out var qid))
                queuedIds.Add(qid);
        }

        // 표시 내용 없는 서버 행 정리 — 디코드에서 빠졌으니 ApplyDownloaded가 건드리지 않는다. 상한까지만 보낸다.
        var retired = EmptyRowsToRetire(parsed);
        // With 70 empty rows on the server, 50 deletes are pushed this run; the other 20 show up
        // as skipped on the next fetch and are retired then.
        foreach (var blankId in retired)
        {
            if (Guid.TryParse(blankId, out var bgid))
                PushDelete(bgid);
        }
        if (retired.Count > 0)
            Log.Information(
                "[AlarmSync] 표시 내용 없는 서버 행 치움 {N}건 reason=no_display_content",
                retired.Count);

        // ApplyDownloaded receives the decoded alarms, the tombstones and the ids still waiting to
        // be sent; its return value is the count logged as applied.
        var applied = WorkflowAlarmCenter.Shared.ApplyDownloaded(parsed.Alarms, parsed.Tombstones, queuedIds);

        Log.Information(
            "[AlarmSync] DownloadAll 완료 — 서버 {Total}개(디코드 {Ok}·tombstone {Tomb}) 중 {Applied}건 로컬 반영(LWW)",
            parsed.Total, parsed.Alarms.Count, parsed.Tombstones.Count, applied);

        // This call starts the 30-second cooldown, so the RetryPendingAsync that OnLoginCompleted
        // issues next usually returns at once; when the fetch fails, this line is not reached and
        // that later call does the retry.
        await RetryPendingAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// GET /alarm/list 응답 JSON → (알람, 전체 행 수, 드롭 수, tombstone 목록, 드롭 항목) — 순수 파서.
    /// Skipped·TombstonesSkipped는 드롭된 행의 id와 이유.
    /// </summary>
    public readonly record struct DecodeResult(
        IReadOnlyList<WorkflowAlarm> Alarms,
        int Total,
        int Dropped,
        IReadOnlyList<(Guid AlarmId, DateTime DeletedAt)> Tombstones)
    {
        /// <summary>
        /// One entry per rejected row of the alarms array, holding its id or a placeholder and the
        /// reason it was dropped.
        /// </summary>
        public IReadOnlyList<(string Id, string Reason)> Skipped { get; init; } = Array.Empty<(string Id, string Reason)>();

        /// <summary>
        /// tombstone 드롭 — 행 단위 `Skipped`와 같이 id+사유로 묶는다.
        /// </summary>
        public IReadOnlyList<(string Id, string Reason)> TombstonesSkipped { get; init; } = Array.Empty<(string Id, string Reason)>();
    }

    /// <summary>
    /// Has no side effects: it only parses the JSON and returns decoded alarms, tombstones and the
    /// reasons any row was dropped.
    /// </summary>
    public static DecodeResult DecodeAlarmList(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var alarmsEl = doc.RootElement.GetProperty("alarms");
        // Total counts every array element, including non-object entries; Dropped is derived later
        // as Total minus decoded alarms, so 10 rows with 7 decoded gives 3.
        var total = alarmsEl.GetArrayLength();
        var alarms = new List<WorkflowAlarm>(total);
        var skipped = new List<(string Id, string Reason)>();

        foreach (var item in alarmsEl.EnumerateArray())
        {
            // The reported id prefers the row's outer alarm_id string; any other shape gets a
            // placeholder.
            var id = item.ValueKind == JsonValueKind.Object
                && item.TryGetProperty("alarm_id", out var idEl) && idEl.ValueKind == JsonValueKind.String
                ? idEl.GetString() ?? "(id 없음)"
                : "(id 없음)";
            // Each row is decoded inside its own try, so one bad row adds a Skipped entry and the
            // loop carries on.
            try
            {
                // For a non-object row TryGetProperty throws InvalidOperationException, which the
                // catch below records as an exception entry.
                if (!item.TryGetProperty("definition", out var defEl)
                    || defEl.ValueKind != JsonValueKind.Object)
                {
                    skipped.Add((id, "definition 없음"));
                    continue;
                }

                // 바깥 alarm_id가 없으면 definition 쪽 id로 보고한다
                if (id == "(id 없음)" && defEl.TryGetProperty("id", out var idInDef)
                    && idInDef.ValueKind == JsonValueKind.String)
                {
                    // Only improves the id shown in Skipped; the alarm's real id is still taken
                    // from the definition.
                    id = idInDef.GetString() ?? id;
                }

                // definition id가 없거나 GUID가 아니면 이 기기에서 만들지 않는다
                if (!defEl.TryGetProperty("id", out var idClaim)
                    || idClaim.ValueKind != JsonValueKind.String
                    || !Guid.TryParse(idClaim.GetString(), out var idStrict))
                {
                    // The definition's own id must parse as a GUID, since it becomes the local
                    // alarm id.
                    skipped.Add((id, "id 없음·형식 오류"));
                    continue;
                }

                var dto = JsonSerializer.Deserialize<AlarmWireDto>(defEl.GetRawText(), WireOptions);
                if (dto is null)
                {
                    skipped.Add((id, "역직렬화 null"));
                    continue;
                }

                var mapped = FromWire(dto);
                if (mapped is null)
                {
                    skipped.Add((id, "변환 실패"));
                    continue;
                }

                // 표시 내용(제목·본문)이 둘 다 비면 담지 않는다
                if (!mapped.HasDisplayContent)
                {
                    // Uses the shared reason constant so EmptyRowsToRetire and the partial-sync
                    // check recognise these rows.
                    skipped.Add((id, NoDisplayContentReason));
                    continue;
                }

                // definition에 updatedAt이 없으면 바깥 행 updated_at으로 폴백
                if (!defEl.TryGetProperty("updatedAt", out _)
                    && item.TryGetProperty("updated_at", out var ua)
                    && TryReadWireDate(ua, out var outerUpdated))
                {
                    // The fallback applies only when the definition has no updatedAt key; an
                    // explicit null there blocks it, and FromWire then uses the created time. The
                    // outer value may be an ISO string or a number.
                    mapped.UpdatedAt = outerUpdated;
                }

                alarms.Add(mapped);
            }
            catch (Exception ex)
            {
                // 원인을 남겨 디코드 실패가 "서버에 없음"과 구별되게 한다
                skipped.Add((id, $"예외 {ex.GetType().Name}"));
            }
        }

        // tombstones: [{"alarm_id":"...","deleted_at":"2026-07-09T00:00:00.000Z"}]
        var tombs = new List<(Guid, DateTime)>();
        // The tombstones section is optional; a missing or non-array value leaves both lists
        // empty.
        var tombSkipped = new List<(string Id, string Reason)>();
        if (doc.RootElement.TryGetProperty("tombstones", out var tombEl)
            && tombEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var t in tombEl.EnumerateArray())
            {
                // Placeholder id for drops that happen before alarm_id is read.
                var tombId = "-";
                try
                {
                    if (!t.TryGetProperty("alarm_id", out var aid) || aid.ValueKind != JsonValueKind.String)
                    {
                        tombSkipped.Add((tombId, "id 없음"));
                        continue;
                    }

                    tombId = aid.GetString() ?? "-";

                    if (!Guid.TryParse(tombId, out var tid))
                    {
                        tombSkipped.Add((tombId, "id 형식 오류"));
                        continue;
                    }

                    if (!t.TryGetProperty("deleted_at", out var delEl) || delEl.ValueKind != JsonValueKind.String)
                    {
                        tombSkipped.Add((tombId, "deleted_at 없음"));
                        continue;
                    }

                    // deleted_at must be a string parsed as ISO8601; a numeric value counts as
                    // missing.
                    var da = ParseServerDate(delEl.GetString());
                    if (da is null)
                    {
                        tombSkipped.Add((tombId, "deleted_at 해석 실패"));
                        continue;
                    }

                    tombs.Add((tid, da.Value));
                }
                catch (Exception ex)
                {
                    tombSkipped.Add((tombId, $"예외 {ex.GetType().Name}"));
                }
            }
        }

        // Dropped counts only alarm rows; tombstone drops appear only in TombstonesSkipped.
        return new DecodeResult(alarms, total, total - alarms.Count, tombs)
        {
            Skipped = skipped,
            TombstonesSkipped = tombSkipped
        };
    }

    // ──────────────────────────────────────────────
    // 변환 — ISO8601 / Apple초.
    // ──────────────────────────────────────────────

    private static DateTime? ParseServerDate(string iso)
    {
        // Blank or whitespace-only input yields null.
        if (string.IsNullOrWhiteSpace(iso))
            return null;
        // ISO8601 — UTC로 해석해 로컬로 변환.
        if (DateTimeOffset.TryParse(
                iso.Trim(),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var dto))
        {
            // A string without an offset is taken as UTC and one with an offset is converted from
            // it; the result is in the machine's local time.
            return dto.LocalDateTime;
        }

        return null;
    }

    /// <summary>
    /// ToUniversalTime treats a value of unspecified kind as local time before the subtraction.
    /// </summary>
    private static double ToAppleSeconds(DateTime dt)
        => (dt.ToUniversalTime() - AppleEpochUtc).TotalSeconds;

    /// <summary>
    /// The result is in local time, like ParseServerDate, so both decoding paths give local times.
    /// </summary>
    private static DateTime FromAppleSeconds(double seconds)
        => AppleEpochUtc.AddSeconds(seconds).ToLocalTime();

    /// <summary>
    /// "D" gives 32 hex digits in hyphenated groups; uppercasing makes every outgoing id uppercase.
    /// </summary>
    private static string WireId(Guid id) => id.ToString("D").ToUpperInvariant();

    /// <summary>그룹 값은 소문자 토큰(AlarmGroup.ToString()).</summary>
    private static string WireGroup(AlarmGroup g) => g.ToString().ToLowerInvariant();

    /// <summary>
    /// 날짜 JsonElement — ISO8601 문자열 또는 숫자(Apple초).
    /// </summary>
    private static bool TryReadWireDate(JsonElement el, out DateTime value)
    {
        // Any other value kind, such as null or an object, returns false with a default value.
        switch (el.ValueKind)
        {
            case JsonValueKind.String:
                var iso = ParseServerDate(el.GetString());
                if (iso is not null)
                {
                    value = iso.Value;
                    return true;
                }

                break;
            case JsonValueKind.Number:
                if (el.TryGetDouble(out var num))
                {
                    value = FromAppleSeconds(num);
                    return true;
                }

                break;
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Field-for-field counterpart of FromWire, with times as epoch seconds and the group as a
    /// lowercase token.
    /// </summary>
    private static AlarmWireDto ToWire(WorkflowAlarm a) => new()
    {
        Id = WireId(a.Id),
        Title = a.Title,
        Body = a.Body,
        Icon = a.Icon,
        CreatedAt = ToAppleSeconds(a.CreatedAt),
        UpdatedAt = ToAppleSeconds(a.UpdatedAt),
        Read = a.Read,
        Group = WireGroup(a.Group),
        ApprovalRunId = a.ApprovalRunId,
        TitleKey = a.TitleKey,
        TitleArgs = a.TitleArgs,
        BodyKey = a.BodyKey,
        BodyArgs = a.BodyArgs,
    };

    private static WorkflowAlarm? FromWire(AlarmWireDto d)
    {
        // Reported by DecodeAlarmList as a conversion failure.
        if (!Guid.TryParse(d.Id, out var guid))
        {
            return null;
        }

        // A missing createdAt falls back to the decode time, and a missing updatedAt to the
        // created time, so a row with neither gets both equal to now.
        var created = d.CreatedAt is { } ca ? FromAppleSeconds(ca) : DateTime.Now;
        // Defaults: empty title and body, a fixed icon name when the icon is empty, unread, and
        // the Workflow group when the group string is absent or matches no AlarmGroup name
        // (compared case-insensitively).
        return new WorkflowAlarm
        {
            Id = guid,
            Title = d.Title ?? string.Empty,
            Body = d.Body ?? string.Empty,
            Icon = string.IsNullOrEmpty(d.Icon) ? "bell.badge.fill" : d.Icon!,
            CreatedAt = created,
            UpdatedAt = d.UpdatedAt is { } ua ? FromAppleSeconds(ua) : created,
            Read = d.Read ?? false,
            Group = Enum.TryParse<AlarmGroup>(d.Group, ignoreCase: true, out var g) ? g : AlarmGroup.Workflow,
            ApprovalRunId = d.ApprovalRunId,
            TitleKey = d.TitleKey,
            TitleArgs = d.TitleArgs,
            BodyKey = d.BodyKey,
            BodyArgs = d.BodyArgs,
        };
    }

    /// <summary>
    /// 로그인이 끝나도 프로필 캐시가 아직 안 채워졌을 수 있다 — 짧게 재시도하고
    /// 못 잡으면 이번 동기화를 건너뛴다.
    /// </summary>
    private void OnLoginCompleted()
    {
        // 로그아웃 진행 중에는 동기화를 건너뛴다
        if (AppErrorSender.IsLoggingOut)
        {
            // Logout is checked here and again after the wait, because it can start during the
            // wait of up to about 3 seconds.
            Log.Information("[AlarmSync] LoginCompleted 무시 — 로그아웃 진행 중");
            return;
        }
        // Runs on the thread pool and is not awaited, so the event handler returns at once and
        // does not observe exceptions from this chain.
        _ = Task.Run(async () =>
        {
            if (!await WaitForAccountKeyAsync().ConfigureAwait(false))
            {
                Log.Warning(
                    "[AlarmSync] LoginCompleted 수신 — primary 계정 키 미확정(캐시 레이스) → 이번 동기화 skip");
                return;
            }

            if (AppErrorSender.IsLoggingOut)
            {
                Log.Information("[AlarmSync] 동기화 건너뜀 — 키를 기다리는 사이 로그아웃 시작");
                return;
            }

            Log.Information("[AlarmSync] LoginCompleted 수신 → DownloadAll + Retry + Migrate");
            // The order matters: the download stores the server id set that migration requires.
            await DownloadAllAsync().ConfigureAwait(false);
            await RetryPendingAsync().ConfigureAwait(false);
            await MigrateExistingAlarmsIfNeededAsync().ConfigureAwait(false);
        });
    }

    private static string Short(Guid id) => ShortStr(id.ToString("D"));

    /// <summary>
    /// Ids shorter than 8 characters are logged whole; a GUID yields its first group.
    /// </summary>
    private static string ShortStr(string id) => id.Length < 8 ? id : id.Substring(0, 8);

    /// <summary>
    /// Numeric and boolean fields are nullable so absent JSON values arrive as null and FromWire
    /// can apply its fallbacks.
    /// </summary>
    private sealed class AlarmWireDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; }

        [JsonPropertyName("title")]
        public string Title { get; set; }

        [JsonPropertyName("body")]
        public string Body { get; set; }

        [JsonPropertyName("icon")]
        public string Icon { get; set; }

        [JsonPropertyName("createdAt")]
        public double? CreatedAt { get; set; }

        [JsonPropertyName("updatedAt")]
        public double? UpdatedAt { get; set; }

        [JsonPropertyName("read")]
        public bool? Read { get; set; }

        [JsonPropertyName("group")]
        public string Group { get; set; }

        [JsonPropertyName("approvalRunId")]
        public string ApprovalRunId { get; set; }

        [JsonPropertyName("titleKey")]
        public string TitleKey { get; set; }

        [JsonPropertyName("titleArgs")]
        public string[] TitleArgs { get; set; }

        [JsonPropertyName("bodyKey")]
        public string BodyKey { get; set; }

        [JsonPropertyName("bodyArgs")]
        public string[] BodyArgs { get; set; }
    }

    /// <summary>
    /// The upload body; the top-level times and group repeat values already inside the definition.
    /// </summary>
    private sealed record AlarmSyncBody(
        [property: JsonPropertyName("alarm")] AlarmSyncBody.Payload Alarm)
    {
        public sealed record Payload(
            [property: JsonPropertyName("alarm_id")] string AlarmId,
            [property: JsonPropertyName("definition")] AlarmWireDto Definition,
            [property: JsonPropertyName("created_at")] double CreatedAt,
            [property: JsonPropertyName("updated_at")] double UpdatedAt,
            [property: JsonPropertyName("read")] bool Read,
            [property: JsonPropertyName("group")] string Group);
    }
}

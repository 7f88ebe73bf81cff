/*
 * Queues AI summary requests for mail items, sends them in batches and tracks each one until its
 * result arrives. Payloads come in through automatic or manual enqueue, and through a per-account
 * backfill that runs when body sync completes. They wait in the pending list until ScheduleFlush's
 * timer fires. CaptureFlushBatch then moves them into requested tracking, and
 * PerformNetworkRequestAsync loads the entities, splits regenerate from plain, and sends
 * thread-aware bins one after another. All tracking sets are changed inside OnUi callbacks, and a
 * watchdog sweeps expired processing marks and unanswered requests. A session guard and a
 * persisted ledger limit the backfill to once per account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Core;
using Lanrera.Windows.Imap.Sync;
using Lanrera.Windows.Manager.Consent;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.WorkflowEngine;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.AiProposal.Services;

public sealed class AiRequestManager : System.IDisposable
{
    /// <summary>
    /// Source of account lists, items missing a summary, and full item details for sending.
    /// </summary>
    private readonly IAiSummaryStore _store;
    private readonly AiSummaryFetchClient _fetch;
    /// <summary>
    /// Ids sitting in _pendingPayloads that have not yet been captured into a batch; used to reject
    /// duplicate enqueues.
    /// </summary>
    private readonly HashSet<string> _queuedIds = new();
    /// <summary>
    /// Ids captured into a batch and awaiting a result; kept together with _requestedAt and
    /// _requestedAccounts.
    /// </summary>
    private readonly HashSet<string> _requestedIds = new();
    private readonly List<AiRequestEmailPayload> _pendingPayloads = new();
    /// <summary>
    /// Capture or send time per requested id, checked against PendingTtl; DateTime.MaxValue marks a
    /// bin held back from sending.
    /// </summary>
    private readonly Dictionary<string, DateTime> _requestedAt = new();
    /// <summary>
    /// Account per requested id, needed to rebuild a payload when the watchdog re-requests it.
    /// </summary>
    private readonly Dictionary<string, string> _requestedAccounts = new();
    /// <summary>
    /// Ids already re-requested once after expiring, so a second expiry only releases them.
    /// </summary>
    private readonly HashSet<string> _autoRetriedIds = new();
    /// <summary>
    /// When more ids than this are recorded, the sweep clears the whole set, which lets those ids
    /// be auto-retried again.
    /// </summary>
    internal const int AutoRetriedCap = 5000;
    /// <summary>
    /// Ids whose next send must go out as a regeneration; consumed by CaptureFlushBatch.
    /// </summary>
    private readonly HashSet<string> _regenerateIds = new();
    /// <summary>
    /// Cancels the pending flush timer; replaced on every ScheduleFlush.
    /// </summary>
    private CancellationTokenSource? _flushCts;
    private CancellationTokenSource? _resumeCts;
    private bool _isPaused;
    /// <summary>
    /// Set when a flush was due while scrolling, so the scroll-resume callback knows to reschedule
    /// it.
    /// </summary>
    private bool _pendingFlushDueToPause;
    /// <summary>
    /// Deadline of the currently scheduled flush; cleared when a batch is captured.
    /// </summary>
    private DateTime? _flushDeadline;
    /// <summary>
    /// Deadline shared by manual requests; while it lies in the future it overrides _flushDeadline.
    /// </summary>
    private DateTime? _manualDeadline;
    /// <summary>
    /// Keys from ProcessingKey, each mapped to the time its processing mark expires.
    /// </summary>
    private readonly Dictionary<string, DateTime> _processingDeadlines = new();
    private Task? _watchdogTask;
    private CancellationTokenSource? _watchdogCts;
    /// <summary>
    /// Session guard: accounts whose backfill already ran (or was skipped because of the ledger) in
    /// this instance; compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _bootstrappedAccounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly IAiBackfillLedger _ledger;
    /// <summary>
    /// Ledger contents loaded at the start of each bootstrap run and read by BootstrapAccountAsync.
    /// </summary>
    private IReadOnlyCollection<string> _ledgerSnapshot = Array.Empty<string>();
    /// <summary>
    /// Accounts marked in the ledger by this instance, so they can be unmarked again if sending
    /// does not reach the server.
    /// </summary>
    private readonly HashSet<string> _ledgerMarkedThisSession = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Environment.TickCount64 of the last awaiting-body breakdown log; 0 means no breakdown has
    /// been logged yet.
    /// </summary>
    private long _lastAwaitingLoggedTick;
    /// <summary>
    /// Number of times the session guard was reopened after a zero-send; capped at
    /// MaxBootstrapGuardReopens.
    /// </summary>
    private int _bootstrapGuardReopenCount;
    private const int MaxBootstrapGuardReopens = 3;
    /// <summary>
    /// Hard size per bin, used only to split a single thread larger than the soft size of 20 passed
    /// in SendPackedAsync.
    /// </summary>
    private const int MaxEmailsPerRequest = 200;

    /// <summary>
    /// How long a requested id counts as in flight; after that it may be requested again.
    /// </summary>
    private static readonly System.TimeSpan PendingTtl = System.TimeSpan.FromSeconds(60);
    // ADR-045: 자동 flush immediate(0s).
    private static readonly System.TimeSpan AutomatedFlushDelay = System.TimeSpan.Zero;
    /// <summary>
    /// Zero, so a manual request's deadline equals the current time and the flush is scheduled at
    /// once.
    /// </summary>
    private static readonly System.TimeSpan ManualFlushDelay = System.TimeSpan.Zero;
    /// <summary>
    /// A scroll pause holds flushing for this long after the most recent PauseRequestsForScroll
    /// call.
    /// </summary>
    private static readonly System.TimeSpan ScrollResumeDelay = System.TimeSpan.FromMilliseconds(450);
    // 처리중 true가 이 시간을 넘겨 남아 있으면 시스템 관심사의 점유로 보고 회수한다.
    // 배너를 거두는 경로가 예외로 도중에 빠지면 별다른 복구 없이 영구 점유가 되던 구멍 대비.
    // 정상 AI 요청 한 건은 몇 초 안에 끝나므로 분 단위 상한이면 사용자 체감과 충돌하지 않는다.
    private static readonly System.TimeSpan ProcessingTimeout = System.TimeSpan.FromMinutes(3);

    // T4: 계정별 최신 백필 건수 상한.
    private const int BootstrapFetchLimit = 100;

    /// <summary>
    /// Built from the fetch limit, so it reads "limit=100;rule=1".
    /// </summary>
    internal static readonly string BackfillCriteria = "limit=" + BootstrapFetchLimit.ToString() + ";rule=1";

    // 대기 내역 진단 로그 홍수 방지 — 이 간격 안에서는 한 번만 남긴다.
    private const long AwaitingBreakdownLogIntervalMs = 30_000;

    // 워치독이 만료 기준으로 훑는 주기. 실제 응답 대기 상한(PendingTtl)에 주기 오차를 더해도
    // 사용자가 점유(처리중)를 의심할 때까지의 시간이 늘지 않도록 짧게 둔다.
    private static readonly System.TimeSpan ProcessingSweepInterval = System.TimeSpan.FromSeconds(30);

    /// <summary>
    /// Raised inside OnUi callbacks whenever queued or requested tracking changes, so views can
    /// refresh pending indicators.
    /// </summary>
    public event System.Action? RequestsUpdated;

    /// <summary>
    /// <paramref name="ledger"/>는 백필 실행 여부를 본 머신에 보존하는 원장이고,
    /// 미주입이면 인메모리 구현을 쓴다.
    /// </summary>
    public AiRequestManager(IAiSummaryStore store, AiSummaryFetchClient fetch, EventBus? bus = null, IAiBackfillLedger? ledger = null)
    {
        // The store and fetch client are used as given, with no null check.
        _store = store;
        _fetch = fetch;
        _ledger = ledger ?? new InMemoryAiBackfillLedger();
        // Without a bus no bootstrap is triggered automatically; BootstrapSummariesIfNeededAsync
        // must then be called directly.
        if (bus is not null)
            // ADR-011: 본문 동기화가 끝날 때마다 계정별 백필 필요 여부를 다시 본다.
            bus.On<AllBodySyncCompleted>().Subscribe(evt => _ = RunBootstrapObservedAsync());
    }

    /// <summary>
    /// Wraps the fire-and-forget bootstrap so that its failures are logged as warnings rather than
    /// left unobserved.
    /// </summary>
    private async System.Threading.Tasks.Task RunBootstrapObservedAsync()
    {
        try { await BootstrapSummariesIfNeededAsync().ConfigureAwait(false); }
        catch (System.Exception ex) { Log.Warning(ex, "[AiRequestManager] bootstrap 트리거 처리 실패"); }
    }

    private static void OnUi(System.Action action) => UiThread.Run(action);

    // _processingDeadlines는 계정별 내 메일 ID 단독 키일 수 없다(계정이 다른데 같은 ID가 들어올 수 있다).
    // AccountEmail(소문자) + EmailId 조합으로만 키를 만들어 한 계정의 점유가 다른 계정으로 새지 않게 한다.
    private static string ProcessingKey(string account, string id) => account.ToLowerInvariant() + "|" + id;

    /// <summary>
    /// Sets or extends the processing mark to now plus three minutes, overwriting any earlier
    /// deadline, and makes sure the watchdog runs.
    /// </summary>
    public void MarkProcessing(string account, string id)
    {
        OnUi(() =>
        {
            // A mark needs both account and id, because the key combines them.
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(account)) return;
            _processingDeadlines[ProcessingKey(account, id)] = DateTime.UtcNow + ProcessingTimeout;
            StartWatchdogIfNeeded();
        });
    }

    /// <summary>
    /// Unlike MarkProcessing, leaves an existing deadline as it is, so repeated calls do not push
    /// the expiry further out.
    /// </summary>
    public void MarkProcessingIfAbsent(string account, string id)
    {
        OnUi(() =>
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(account)) return;
            var key = ProcessingKey(account, id);
            if (_processingDeadlines.ContainsKey(key)) return;
            _processingDeadlines[key] = DateTime.UtcNow + ProcessingTimeout;
            StartWatchdogIfNeeded();
        });
    }

    // 항목 저장 성공처럼 요청 결과가 확정된 경로에서 점유를 푼다. pending(요청됨) 추적도 함께 푼다.
    public void ClearProcessing(string account, string id)
    {
        // Removes the processing mark and releases request tracking; RequestsUpdated fires only if
        // the id was actually queued or requested.
        OnUi(() =>
        {
            if (string.IsNullOrEmpty(id)) return;
            _processingDeadlines.Remove(ProcessingKey(account, id));
            // 처리 완료를 UI에 즉시 알린다.
            if (ReleaseRequestTracking(id)) RequestsUpdated?.Invoke();
        });
    }

    // 일괄 해제 — 여러 항목 저장 성공 뒤 RequestsUpdated로 뷰(목록)가 여러 번 재생성되지 않도록
    // 한 번의 OnUi 배치 안에서 해제하고 신호도 한 번만 낸다.
    public void ClearProcessing(string account, System.Collections.Generic.IEnumerable<string> ids)
    {
        // Clears a batch of ids in one OnUi callback and raises at most one RequestsUpdated.
        OnUi(() =>
        {
            bool cleared = false;
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                _processingDeadlines.Remove(ProcessingKey(account, id));
                if (ReleaseRequestTracking(id)) cleared = true;
            }
            if (cleared) RequestsUpdated?.Invoke();
        });
    }

    // OnUi 전용 — 요청돼(pending) 추적 중이던 항목의 점유를 푼다.
    // requestedIds(+타임스탬프·계정)·queuedIds·재시도표식을 함께 해제한다 — 요청 추적은
    // 응답을 받았거나 실패가 확인됐을 때 풀어야 하지, 타이머(PendingTtl 60s)만 기다려 풀면 안 된다.
    // true면 요청 추적을 실제로 풀었다는 뜻(RequestsUpdated 발신 여부 판단용).
    private bool ReleaseRequestTracking(string id)
    {
        // Returns true if the id was in either the requested or the queued set; the timestamp,
        // account and auto-retry entries are dropped either way.
        bool released = _requestedIds.Remove(id);
        // Only the queued-id set is cleared here; _pendingPayloads is not touched.
        bool wasQueued = _queuedIds.Remove(id);
        if (wasQueued) released = true;
        _requestedAt.Remove(id);
        _requestedAccounts.Remove(id);
        _autoRetriedIds.Remove(id);
        // 큐에 남아 아직 보내지 않은 건의 재생성 표식은 의도가 살아 있으므로 거두지 않는다
        // (wasQueued=false인데 표식까지 지우면 재생성 요청이 강제갱신 없이 나간다).
        if (!wasQueued) _regenerateIds.Remove(id);
        return released;
    }

    // 워치독은 점유(처리중)나 응답 대기가 남아 있는 동안만 돈다.
    // 실행 중(미완료) 태스크가 이미 있으면 새로 띄우지 않는다.
    private void StartWatchdogIfNeeded()
    {
        // Only one sweep loop may run at a time; a finished or null task lets a new one start.
        var running = _watchdogTask;
        if (running is not null && !running.IsCompleted) return;

        var cts = new CancellationTokenSource();
        _watchdogCts = cts;
        var ct = cts.Token;
        _watchdogTask = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // Sleeps 30 seconds before each sweep, so the first sweep happens one interval
                // after start.
                try { await Task.Delay(ProcessingSweepInterval, ct); }
                catch (OperationCanceledException) { break; }

                bool empty = false;
                OnUi(() =>
                {
                    SweepProcessingDeadlines();
                    // The loop stops once nothing is marked processing, awaiting a response,
                    // queued or pending.
                    empty = _processingDeadlines.Count == 0 && _requestedAt.Count == 0
                        && _queuedIds.Count == 0 && _pendingPayloads.Count == 0;
                    // Clears the task reference only if no newer loop has replaced this one, so a
                    // stale loop cannot discard a live loop's task.
                    if (empty && ReferenceEquals(_watchdogCts, cts)) _watchdogTask = null;
                });
                // Reads the value assigned inside the OnUi callback.
                if (empty) return;
            }
        }, ct);
    }

    // OnUi 전용 — 만료된 점유를 거두고, 응답 대기가 PendingTtl을 넘긴 요청은 풀어 주되 한 번은 자동 재요청한다.
    private void SweepProcessingDeadlines()
    {
        var now = DateTime.UtcNow;
        // Drops processing marks whose deadline has passed, for example one set at 10:00:00 is
        // gone at the first sweep from 10:03:00 on.
        foreach (var key in _processingDeadlines.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            _processingDeadlines.Remove(key);

        // Held bins carry DateTime.MaxValue, so now minus that is negative and they never count as
        // expired.
        var expired = _requestedAt.Where(kv => now - kv.Value >= PendingTtl).Select(kv => kv.Key).ToList();
        if (expired.Count == 0) return;

        // Clearing the set once it holds more than 5000 ids keeps it bounded; the cleared ids
        // become eligible for one more retry.
        if (_autoRetriedIds.Count > AutoRetriedCap)
        {
            Log.Information("[AiRequestManager] 자동 재요청 소진 기록 상한 — 비움 count={Count} cap={Cap}", _autoRetriedIds.Count, AutoRetriedCap);
            _autoRetriedIds.Clear();
        }

        var retry = new List<AiRequestEmailPayload>();
        foreach (var id in expired)
        {
            _requestedIds.Remove(id);
            _requestedAt.Remove(id);
            // First expiry with a known account: the id is added to _autoRetriedIds and
            // re-requested. Second expiry: Add returns false, so the account is dropped and the id
            // is only released.
            if (_requestedAccounts.TryGetValue(id, out var account) && !string.IsNullOrEmpty(account) && _autoRetriedIds.Add(id))
                retry.Add(new AiRequestEmailPayload(id, 0L, account));
            else
                _requestedAccounts.Remove(id);
        }

        // Example: 5 expired ids, 3 of them retried, gives 2 released ids in the log.
        int released = expired.Count - retry.Count;
        if (released > 0)
            Log.Information("[AiRequestManager] 요약 응답 미도착 {Ttl}s 경과 — pending {Count}건 일괄 해제(재요청 허용): {Ids}",
                (int)PendingTtl.TotalSeconds, released, ActionLog.Mails(expired.Where(id => retry.All(r => r.Id != id))));

        // Fires even when every expired id is retried, because each one left the requested set
        // above.
        RequestsUpdated?.Invoke();
        if (retry.Count == 0) return;

        Log.Information("[AiRequestManager] 미도착 {Count}건 자동 재요청 1회 (pull 폴백 — 서버 수렴분은 응답 동봉으로 회수): {Ids}",
            retry.Count, ActionLog.Mails(retry.Select(r => r.Id)));
        foreach (var payload in retry)
            EnqueueManualRequest(payload, true, false);
    }

    /// <summary>
    /// Rolls back through ClearProcessing and returns a completed task, so callers can await it
    /// with the async variants.
    /// </summary>
    public Task RollbackProcessingStatusAsync(string account, string id)
    {
        ClearProcessing(account, id);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same rollback for many payloads, each using its own account in the processing key, with one
    /// update signal.
    /// </summary>
    public Task RollbackProcessingStatusesAsync(IReadOnlyList<AiRequestEmailPayload> payloads)
    {
        if (payloads.Count == 0) return Task.CompletedTask;
        OnUi(() =>
        {
            bool cleared = false;
            foreach (var payload in payloads)
            {
                _processingDeadlines.Remove(ProcessingKey(payload.Account, payload.Id));
                if (ReleaseRequestTracking(payload.Id)) cleared = true;
            }
            if (cleared) RequestsUpdated?.Invoke();
        });
        return Task.CompletedTask;
    }

    public void EnqueueAutomaticRequest(AiRequestEmailPayload payload)
    {
        OnUi(() =>
        {
            // Nothing is queued without an id or without AI mail consent.
            if (string.IsNullOrEmpty(payload.Id)) return;
            if (!ConsentManager.IsGranted(ConsentItem.AiMail))
            {
                Log.Debug("[AiRequestManager] AI 메일 처리 동의 없음 — 자동 요청 생략: {Id}", LogPrivacy.MailTag(payload.Id));
                return;
            }
            // Skips ids already sent and still within PendingTtl, or already waiting in the queue.
            if (IsRequestedAndFresh(payload.Id)) return;
            if (_queuedIds.Contains(payload.Id)) return;

            _queuedIds.Add(payload.Id);
            _pendingPayloads.Add(payload);
            RequestsUpdated?.Invoke();
            // allowExtension=true lets this zero-delay deadline replace any scheduled one unless a
            // live manual deadline takes precedence.
            ScheduleFlush(DateTime.UtcNow + AutomatedFlushDelay, true);
        });
    }

    public void EnqueueManualRequest(AiRequestEmailPayload payload, bool force = false, bool? regenerate = null)
    {
        OnUi(() =>
        {
            if (string.IsNullOrEmpty(payload.Id)) return;
            if (!ConsentManager.IsGranted(ConsentItem.AiMail))
            {
                Log.Information("[AiRequestManager] AI 메일 처리 동의 없음 — 수동 요청 생략: {Id}", LogPrivacy.MailTag(payload.Id));
                return;
            }
            // A forced request goes through even while an earlier one is still in flight.
            if (!force && IsRequestedAndFresh(payload.Id)) return;

            // Forcing clears requested tracking, so the id counts as queued again instead of
            // awaiting the old reply.
            if (force)
            {
                _requestedIds.Remove(payload.Id);
                _requestedAt.Remove(payload.Id);
                _requestedAccounts.Remove(payload.Id);
            }
            // regenerate defaults to force: a forced request regenerates unless the caller passes
            // false, as the watchdog retry does.
            if (regenerate ?? force) _regenerateIds.Add(payload.Id);

            // An id already queued is not added twice, but its regenerate mark and deadline still
            // update.
            if (!_queuedIds.Contains(payload.Id))
            {
                _queuedIds.Add(payload.Id);
                _pendingPayloads.Add(payload);
            }

            var now = DateTime.UtcNow;
            DateTime deadline;
            // A manual deadline still in the future is reused, so manual requests share one flush.
            // With a zero delay an earlier deadline equals an earlier now and is not greater, so a
            // new one is taken.
            if (_manualDeadline is { } existing && existing > now)
            {
                deadline = existing;
            }
            else
            {
                deadline = now + ManualFlushDelay;
                _manualDeadline = deadline;
            }

            RequestsUpdated?.Invoke();
            ScheduleFlush(deadline, true);
        });
    }

    public async Task BootstrapSummariesIfNeededAsync(CancellationToken ct = default)
    {
        if (!ConsentManager.IsGranted(ConsentItem.AiMail))
        {
            Log.Information("[AiRequestManager] AI 메일 처리 동의 없음 — 요약 백필 생략");
            return;
        }

        // Accounts come from the store; none means nothing to backfill.
        var accounts = await _store.ListAccountsAsync(ct);
        if (accounts.Count == 0) return;

        // The ledger is loaded for exactly the listed accounts before any of them is checked.
        _ledgerSnapshot = _ledger.Load(accounts);
        foreach (var account in accounts)
        {
            if (ct.IsCancellationRequested) return;
            try
            {
                await BootstrapAccountAsync(account, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[AiRequestManager] bootstrap 실패 — 이 계정만 건너뛴다 ({Account})", account);
            }
        }
    }

    private async Task BootstrapAccountAsync(string account, CancellationToken ct)
    {
        bool already = false;
        // Checks the session guard inside OnUi, where the guard set is always changed, and reads
        // the flag once OnUi returns.
        OnUi(() => already = _bootstrappedAccounts.Contains(account));
        if (already)
        {
            Log.Debug("[AiRequestManager] bootstrap 재진입 — 세션 가드 이미 소진 ({Account})", account);
            return;
        }

        // An account with backfill history in the ledger is only marked in the session guard, with
        // no request sent.
        if (_ledgerSnapshot.Contains(account, StringComparer.OrdinalIgnoreCase))
        {
            OnUi(() => _bootstrappedAccounts.Add(account));
            Log.Information("[AiRequestManager] bootstrap 스킵 — 백필 실행 이력 있음 ({Account})", account);
            return;
        }

        // An existing ready summary is only logged; the backfill still proceeds to fill in the
        // missing items.
        if (await _store.HasAnyReadySummaryAsync(account, ct))
            Log.Information("[AiRequestManager] bootstrap 진행 — 백필 이력은 없으나 기존 요약 존재 (누락분 채우기, {Account})", account);

        // Fetches up to 100 items of this account that have no summary yet.
        var targets = await _store.FetchEmailsMissingSummaryAsync(account, BootstrapFetchLimit, ct);
        // With nothing to send the guard is left unset, so the next body-sync signal checks this
        // account again.
        if (targets.Count == 0)
        {
            Log.Information("[AiRequestManager] bootstrap 보류 — 요약 대상 0건(본문 미확보 가능, {Account}). 가드 유지, 다음 신호 대기", account);
            await LogAwaitingBodyBreakdownAsync(ct);
            return;
        }

        Log.Information("[AiRequestManager] bootstrap 발동 — 최신 {Count}건 swag 큐 합류 ({Account})", targets.Count, account);
        OnUi(() =>
        {
            // Guard, ledger and session record are set before enqueuing, so a zero-send later can
            // unmark the ledger again.
            _bootstrappedAccounts.Add(account);
            _ledger.Mark(account);
            _ledgerMarkedThisSession.Add(account);
            foreach (var payload in targets)
                EnqueueManualRequest(payload, false, null);
        });
    }

    private async Task LogAwaitingBodyBreakdownAsync(CancellationToken ct)
    {
        // Throttles the breakdown log to one line per 30 seconds; e.g. last at tick 100000 and now
        // 120000 gives 20000 < 30000, so it returns.
        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _lastAwaitingLoggedTick);
        if (last != 0 && now - last < AwaitingBreakdownLogIntervalMs) return;
        // CompareExchange lets only one concurrent caller claim the window; a caller that loses
        // the race returns without logging.
        if (Interlocked.CompareExchange(ref _lastAwaitingLoggedTick, now, last) != last) return;

        try
        {
            // A failure here is logged at debug level only and changes no tracking state.
            Log.Information("[AiRequestManager] 대기 내역 — {Breakdown}", (await _store.DescribeEmailsAwaitingBodyAsync(ct)).ToString());
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[AiRequestManager] 대기 내역 진단 실패 — 판정에는 영향 없음");
        }
    }

    public void PauseRequestsForScroll()
    {
        OnUi(() =>
        {
            // Cancelling both timers and arming a fresh 450 ms resume means continuous scrolling
            // keeps pushing the resume back.
            _flushCts?.Cancel();
            _resumeCts?.Cancel();
            _isPaused = true;
            // Queued payloads at pause time mean a flush must run after resuming.
            if (_pendingPayloads.Count > 0) _pendingFlushDueToPause = true;

            _resumeCts = new CancellationTokenSource();
            var token = _resumeCts.Token;
            _ = DelayThen(ScrollResumeDelay, token, () =>
            {
                // The resume callback runs only if no later pause cancelled its token.
                _resumeCts = null;
                _isPaused = false;
                if (!_pendingFlushDueToPause) return;
                _pendingFlushDueToPause = false;
                // _flushDeadline survives the timer cancel, so the original deadline is reused
                // with allowExtension=false; a past deadline is clamped to zero delay.
                if (_flushDeadline is { } deadline)
                {
                    ScheduleFlush(deadline, false);
                    return;
                }
                ScheduleFlush(DateTime.UtcNow + AutomatedFlushDelay, true);
            });
        });
    }

    public bool IsRequestPending(string id)
    {
        if (string.IsNullOrEmpty(id)) return false;
        bool result = false;
        // Reads both sets inside OnUi; an expired requested entry is released as a side effect and
        // the check returns false.
        OnUi(() => result = _queuedIds.Contains(id) || IsRequestedAndFresh(id));
        return result;
    }

    private bool IsRequestedAndFresh(string id)
    {
        if (!_requestedIds.Contains(id)) return false;
        // A requested id with no timestamp counts as fresh.
        if (!_requestedAt.TryGetValue(id, out var requestedAt)) return true;
        if (DateTime.UtcNow - requestedAt < PendingTtl) return true;

        // An expired entry is released lazily here, independent of the watchdog sweep, and the
        // view is told right away.
        _requestedIds.Remove(id);
        _requestedAt.Remove(id);
        _requestedAccounts.Remove(id);
        Log.Information("[AiRequestManager] 요약 응답 미도착 {Ttl}s 경과 — pending 해제(재요청 허용): {Id}", (int)PendingTtl.TotalSeconds, LogPrivacy.MailTag(id));
        RequestsUpdated?.Invoke();
        return false;
    }

    /// <summary>
    /// Releases requested and queued tracking for ids whose results arrived; unlike
    /// ReleaseRequestTracking it leaves auto-retry, regenerate and processing marks.
    /// </summary>
    public void MarkRequestsResolved(IEnumerable<string> ids)
    {
        OnUi(() =>
        {
            bool changed = false;
            foreach (var id in ids)
            {
                if (string.IsNullOrEmpty(id)) continue;
                if (_requestedIds.Remove(id)) changed = true;
                if (_queuedIds.Remove(id)) changed = true;
                _requestedAt.Remove(id);
                _requestedAccounts.Remove(id);
            }
            if (changed) RequestsUpdated?.Invoke();
        });
    }

    private void ScheduleFlush(DateTime newDeadline, bool allowExtension)
    {
        var now = DateTime.UtcNow;
        // A manual deadline still in the future overrides the flush deadline; a past one is
        // dropped.
        if (_manualDeadline is { } manual)
        {
            if (manual > now) _flushDeadline = manual;
            else _manualDeadline = null;
        }

        if (_manualDeadline is null)
        {
            if (_flushDeadline is { } current)
            {
                // With extension allowed the new deadline replaces the current one even if later;
                // otherwise only an earlier deadline wins, e.g. current 10:00:05 and new 10:00:08
                // keeps 10:00:05.
                if (allowExtension || newDeadline < current) _flushDeadline = newDeadline;
            }
            else
            {
                _flushDeadline = newDeadline;
            }
        }

        if (_flushDeadline is not { } deadline) return;

        // The old timer is cancelled before any new one is started, so at most one flush timer is
        // live.
        _flushCts?.Cancel();
        // While paused the flush is only remembered; PauseRequestsForScroll's resume callback
        // reschedules it.
        if (_isPaused)
        {
            _pendingFlushDueToPause = true;
            return;
        }

        var delay = deadline - now;
        if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;

        _flushCts = new CancellationTokenSource();
        var token = _flushCts.Token;
        _pendingFlushDueToPause = false;
        // The flush itself is fire-and-forget; its failures are handled inside FlushPendingAsync.
        _ = DelayThen(delay, token, () => _ = FlushPendingAsync());
    }

    private static async Task DelayThen(TimeSpan delay, CancellationToken ct, Action action)
    {
        try
        {
            // A zero delay still yields, so the action never runs inside the caller's own OnUi
            // callback.
            if (delay > TimeSpan.Zero) await Task.Delay(delay, ct);
            else await Task.Yield();
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Cancellation is checked again before and inside OnUi, because a cancel may land between
        // the delay ending and the action running.
        if (ct.IsCancellationRequested) return;
        OnUi(() =>
        {
            if (!ct.IsCancellationRequested) action();
        });
    }

    private async Task FlushPendingAsync()
    {
        // Null means nothing was pending or the flush was deferred by a pause.
        if (CaptureFlushBatch() is not { } batch) return;

        var payloads = batch.Payloads;
        var ids = payloads.Select(p => p.Id).ToList();

        // Consent may be revoked between enqueue and flush, so captured ids are released without
        // being sent.
        if (!ConsentManager.IsGranted(ConsentItem.AiMail))
        {
            Log.Information("[AiRequestManager] AI 메일 처리 동의 없음 — 대기 요청을 보내지 않고 거둔다 count={Count}", ids.Count);
            OnUi(() =>
            {
                bool released = false;
                foreach (var id in ids)
                    if (ReleaseRequestTracking(id)) released = true;
                if (released) RequestsUpdated?.Invoke();
            });
            return;
        }

        Log.Information("[AiRequestManager] AI 데이터 요청 시도 (재생성 {Regen}건): {Ids}", batch.RegenerateIds.Count, ActionLog.Mails(ids));
        // True only if every bin reached the server; on false all captured ids are released so
        // they can be requested again.
        if (await PerformNetworkRequestAsync(payloads, batch.RegenerateIds))
        {
            Log.Information("[AiRequestManager] AI 요약 요청 성공 (count={Count})", payloads.Count);
        }
        else
        {
            Log.Error("[AiRequestManager] AI 데이터 요청 실패로 재시도 대기: {Ids}", ActionLog.Mails(ids));
            OnUi(() =>
            {
                if (ids.Count == 0) return;
                bool released = false;
                foreach (var id in ids)
                    if (ReleaseRequestTracking(id)) released = true;
                if (released) RequestsUpdated?.Invoke();
            });
        }
    }

    private FlushBatch? CaptureFlushBatch()
    {
        FlushBatch? result = null;
        OnUi(() =>
        {
            // Timer and deadline fields are reset first, so any ScheduleFlush after this starts a
            // new timer.
            _flushCts = null;
            _flushDeadline = null;
            _manualDeadline = null;
            if (_pendingPayloads.Count == 0) return;
            if (_isPaused)
            {
                _pendingFlushDueToPause = true;
                return;
            }

            // The pending list is copied and cleared in one callback, so payloads enqueued later
            // go to the next batch.
            var payloads = new List<AiRequestEmailPayload>(_pendingPayloads);
            _pendingPayloads.Clear();

            var regenerate = new HashSet<string>();
            foreach (var payload in payloads)
                if (_regenerateIds.Remove(payload.Id)) regenerate.Add(payload.Id);

            bool changed = false;
            var now = DateTime.UtcNow;
            foreach (var payload in payloads)
            {
                if (_queuedIds.Remove(payload.Id)) changed = true;
                if (_requestedIds.Add(payload.Id)) changed = true;
                // Timestamp and account are recorded for every captured id, which PendingTtl
                // expiry and auto-retry rely on.
                _requestedAt[payload.Id] = now;
                _requestedAccounts[payload.Id] = payload.Account;
            }

            if (changed) RequestsUpdated?.Invoke();
            // The watchdog must run while ids await responses, so expired ones get released or
            // retried.
            StartWatchdogIfNeeded();
            result = new FlushBatch(payloads, regenerate);
        });
        return result;
    }

    private async Task<bool> PerformNetworkRequestAsync(IReadOnlyList<AiRequestEmailPayload> emails, IReadOnlySet<string> regenerateIds)
    {
        // An empty batch counts as success.
        if (emails.Count == 0) return true;

        var skipped = new List<string>();
        var entities = new List<EmailEntity>();
        foreach (var payload in emails)
        {
            // Items whose entity cannot be found are collected in skipped and released after
            // sending rather than left pending.
            var entity = await _store.FetchEmailDetailAsync(payload.Account, payload.Id, default);
            if (entity is not null)
            {
                entities.Add(entity);
            }
            else
            {
                Log.Warning("[AiRequestManager] 이메일 엔티티를 찾을 수 없음 (id: {Id}, account: {Account})", LogPrivacy.MailTag(payload.Id), payload.Account);
                skipped.Add(payload.Id);
            }
        }

        // With no entity at all, nothing can be sent: skipped ids are released and the bootstrap
        // guard may reopen.
        if (entities.Count == 0)
        {
            Log.Error("[AiRequestManager] 유효한 이메일 엔티티가 없어 AI 요청을 중단합니다.");
            ReleaseSkipped(skipped);
            ReopenBootstrapGuardIfNothingSent("유효 엔티티 0건");
            return false;
        }

        // 재생성 요청은 스레드 단위로 묶는다 — 같은 스레드의 다른 메일도 재생성 묶음으로 보낸다.
        var regenerateThreads = new HashSet<long>(entities
            .Where(e => e.ThreadID != 0 && regenerateIds.Contains(e.Id ?? string.Empty))
            .Select(e => e.ThreadID));
        bool IsRegenerate(EmailEntity e) =>
            regenerateIds.Contains(e.Id ?? string.Empty) || (e.ThreadID != 0 && regenerateThreads.Contains(e.ThreadID));

        var regenerateEntities = entities.Where(IsRegenerate).ToList();
        var plainEntities = entities.Where(e => !IsRegenerate(e)).ToList();

        // Plain items are sent first, then regeneration; the skipped list is passed to both sends
        // along with the bins.
        var plainOutcome = await SendPackedAsync(plainEntities, false, skipped);
        var regenerateOutcome = await SendPackedAsync(regenerateEntities, true, skipped);
        bool allOk = plainOutcome.AllOk && regenerateOutcome.AllOk;

        ReleaseSkipped(skipped);
        // No bin sent at all reopens the guard; some bins sent but some failing only reclaims
        // ledger marks for the accounts involved.
        if (plainOutcome.SentBins + regenerateOutcome.SentBins == 0)
            ReopenBootstrapGuardIfNothingSent(allOk ? "전량 로컬 제외" : "전송 실패 — 서버 미도달");
        else if (!allOk)
            ReclaimLedgerForPartialReach(entities.Select(e => e.AccountEmail));

        return allOk;
    }

    internal void ReclaimLedgerForPartialReach(IEnumerable<string> accounts)
    {
        OnUi(() =>
        {
            // Only accounts marked by this instance are reclaimed, deduplicated
            // case-insensitively; the session guard stays, so the retry waits for the next
            // session.
            var reclaimed = accounts
                .Where(a => !string.IsNullOrWhiteSpace(a) && _ledgerMarkedThisSession.Contains(a))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (reclaimed.Count == 0) return;

            _ledger.Unmark(reclaimed);
            foreach (var account in reclaimed)
                _ledgerMarkedThisSession.Remove(account);
            Log.Warning("[AiRequestManager] 일부 묶음만 서버에 닿음 — 백필 원장 회수 {Count}건(다음 세션 재시도 · 세션 가드 유지)", reclaimed.Count);
        });
    }

    private void ReopenBootstrapGuardIfNothingSent(string reason)
    {
        OnUi(() =>
        {
            // No bootstrapped account means no backfill send to undo.
            if (_bootstrappedAccounts.Count == 0) return;

            // The ledger is always unmarked so the next session retries, even after the reopen cap
            // is reached.
            _ledger.Unmark(_ledgerMarkedThisSession);
            _ledgerMarkedThisSession.Clear();

            // After three reopens in this instance the guard stays closed, so zero-send bootstraps
            // cannot repeat without end.
            if (_bootstrapGuardReopenCount >= MaxBootstrapGuardReopens)
            {
                Log.Warning("[AiRequestManager] 전송 0건({Reason}) — bootstrap 세션 가드 회수 상한 {Max}회 소진, 세션 가드는 유지(폭주 방지) · 원장은 회수(다음 세션 재시도)", reason, MaxBootstrapGuardReopens);
                return;
            }

            _bootstrapGuardReopenCount++;
            _bootstrappedAccounts.Clear();
            Log.Warning("[AiRequestManager] 전송 0건({Reason}) — bootstrap 세션 가드 회수 {Count}/{Max}, 다음 신호에 재시도", reason, _bootstrapGuardReopenCount, MaxBootstrapGuardReopens);
        });
    }

    private async Task<SendOutcome> SendPackedAsync(List<EmailEntity> entities, bool regenerate, ICollection<string> skipped)
    {
        if (entities.Count == 0) return new SendOutcome(true, 0);

        // Soft bin size 20 and hard size 200: threads stay whole up to 20 items, and larger
        // threads are split into pieces of at most 200.
        var bins = PackIntoThreadAwareBins(entities, 20, MaxEmailsPerRequest);
        if (bins.Count == 0) return new SendOutcome(false, 0);

        // The session generation is captured before sending so a session change between bins can
        // be detected.
        long session = AppErrorSender.SessionGeneration;
        // Bins after the first are held with a MaxValue timestamp, so the watchdog does not expire
        // them while earlier bins are in flight.
        if (bins.Count > 1) HoldBins(bins.Skip(1));

        // Index of the first bin still held; the catch block releases from here on.
        int firstHeld = 1;
        bool allOk = true;
        int sentBins = 0;
        try
        {
            for (int i = 0; i < bins.Count; i++)
            {
                if (i > 0)
                {
                    // Before every later bin, revoked consent, logout or a new session stops
                    // sending and releases the remaining bins' tracking.
                    var stopReason = StopReasonBeforeNextBin(session);
                    if (stopReason is not null)
                    {
                        int left = bins.Skip(i).Sum(b => b.Count);
                        ReleaseHeld(bins.Skip(i));
                        firstHeld = bins.Count;
                        Log.Information("[AiRequestManager] 요약 묶음 {Index}/{Total} 부터 보내지 않음 reason={Why} 남은 {Left}통 — 대기 표식 풀어 줌", i + 1, bins.Count, stopReason, left);
                        allOk = false;
                        break;
                    }
                    // The bin about to go out gets a real send time, starting its PendingTtl
                    // countdown.
                    StampSent(bins[i]);
                    firstHeld = i + 1;
                }

                var sw = System.Diagnostics.Stopwatch.StartNew();
                SummaryBatchResult result;
                try
                {
                    result = await _fetch.SendBatchAsync(bins[i], regenerate, skipped, default);
                }
                catch (Exception ex)
                {
                    // A thrown send is recorded as a chunk outcome and rethrown; the outer catch
                    // then releases bins still held.
                    ObserveSummaryChunk(i, bins.Count, bins[i], regenerate, AiOutcome.FromException(ex, false), sw.ElapsedMilliseconds, null, ex);
                    throw;
                }

                // Null outcome means the client attempted nothing for this bin, e.g. no valid
                // body; that is only logged at debug level.
                var outcome = SummaryChunkOutcome(result);
                if (outcome is not null)
                    ObserveSummaryChunk(i, bins.Count, bins[i], regenerate, outcome, sw.ElapsedMilliseconds, result.Status, null);
                else
                    Log.Debug("[AiRequestManager] 요약 청크 {Index}/{Total} 전송 안 함 — 유효 본문 0건(관문 줄 없음) {N}통", i + 1, bins.Count, bins[i].Count);

                // Only an attempted and sent bin counts. An unattempted bin neither counts nor
                // marks failure; a bin not sent marks the whole send as failed.
                if (result.Sent && result.Attempted)
                {
                    sentBins++;
                    // Waits for the bin's results before sending the next, but not after the last
                    // bin.
                    if (i < bins.Count - 1)
                        await WaitForBinArrivalsAsync(bins[i], skipped, i + 1, bins.Count);
                }
                else if (!result.Sent)
                {
                    allOk = false;
                }
            }
        }
        catch
        {
            // Releases tracking for bins never sent, so they do not stay held at MaxValue.
            if (firstHeld < bins.Count) ReleaseHeld(bins.Skip(firstHeld));
            throw;
        }

        return new SendOutcome(allOk, sentBins);
    }

    private static string? StopReasonBeforeNextBin(long session)
    {
        // Checked in this order; null means sending may continue.
        if (!ConsentManager.IsGranted(ConsentItem.AiMail)) return "consent_revoked";
        if (AppErrorSender.IsLoggingOut) return "logging_out";
        if (AppErrorSender.SessionGeneration != session) return "session_changed";
        return null;
    }

    // 아직 보내지 않은 묶음은 응답 대기 만료에 걸리지 않도록 묶어 둔다.
    private void HoldBins(IEnumerable<List<EmailEntity>> bins)
    {
        OnUi(() =>
        {
            // Only ids still requested are held; ids released earlier are left alone.
            foreach (var bin in bins)
                foreach (var entity in bin)
                    if (_requestedIds.Contains(entity.Id))
                        _requestedAt[entity.Id] = DateTime.MaxValue;
        });
    }

    private void StampSent(List<EmailEntity> bin)
    {
        OnUi(() =>
        {
            var now = DateTime.UtcNow;
            // Only ids still in the requested set get the send timestamp.
            foreach (var entity in bin)
                if (_requestedIds.Contains(entity.Id))
                    _requestedAt[entity.Id] = now;
        });
    }

    private void ReleaseHeld(IEnumerable<List<EmailEntity>> bins)
    {
        OnUi(() =>
        {
            // Releases every entity in the given bins and raises one update if anything was
            // tracked.
            bool released = false;
            foreach (var bin in bins)
                foreach (var entity in bin)
                    if (ReleaseRequestTracking(entity.Id)) released = true;
            if (released) RequestsUpdated?.Invoke();
        });
    }

    /// <summary>
    /// Counts entities of a bin whose results have not arrived, excluding skipped ids; arrivals
    /// clear them from the requested and queued sets.
    /// </summary>
    private int CountStillWaiting(IReadOnlyList<EmailEntity> bin, ICollection<string> skipped)
    {
        int count = 0;
        OnUi(() =>
        {
            foreach (var entity in bin)
            {
                if (skipped.Contains(entity.Id)) continue;
                if (_requestedIds.Contains(entity.Id) || _queuedIds.Contains(entity.Id)) count++;
            }
        });
        return count;
    }

    private async Task WaitForBinArrivalsAsync(IReadOnlyList<EmailEntity> bin, ICollection<string> skipped, int index, int total)
    {
        // Polls at WorkLimits.AiSummaryArrivalPoll until the bin is fully answered or
        // AiSummaryBatchWait elapses; on timeout the next bin is sent anyway.
        var limit = WorkLimits.AiSummaryBatchWait;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        int left = bin.Count;
        while (sw.Elapsed < limit)
        {
            left = CountStillWaiting(bin, skipped);
            if (left == 0)
            {
                Log.Debug("[AiRequestManager] 요약 묶음 {Index}/{Total} 결과 도착 — 다음 묶음 {Ms}ms", index, total, sw.ElapsedMilliseconds);
                return;
            }
            await Task.Delay(WorkLimits.AiSummaryArrivalPoll);
        }
        Log.Information("[AiRequestManager] 요약 묶음 {Index}/{Total} 기다림 상한 — 남은 {Left}/{N}통 두고 다음 묶음 {Ms}ms", index, total, left, bin.Count, sw.ElapsedMilliseconds);
    }

    internal static string? SummaryChunkOutcome(SummaryBatchResult r)
    {
        // Order matters: not attempted yields null, sent yields "ok", then an error, then an HTTP
        // status, then a generic failure code.
        if (!r.Attempted) return null;
        if (r.Sent) return "ok";
        if (r.Error is { } error) return AiOutcome.FromException(error, r.CallerCancelled);
        if (r.Status is { } status) return AiOutcome.InfraHttp(status);
        return "ai.infra.failed";
    }

    private static void ObserveSummaryChunk(int index, int total, IReadOnlyList<EmailEntity> bin, bool regenerate, string outcome, long ms, int? status, Exception? ex)
    {
        try
        {
            // Counts distinct non-zero thread ids in the bin for the observation record.
            int threads = bin.Select(e => e.ThreadID).Where(t => t != 0).Distinct().Count();
            var call = new AiCall("summary", outcome, ms)
            {
                GuideUser = "none",
                In = $"{bin.Count}통·스레드 {threads}개",
                Out = "-"
            };
            // The status is appended only for non-ok outcomes, and failures get a pointer to the
            // fetch client's log line.
            call = call with { Note = $"청크 {index + 1}/{total} regenerate={regenerate}"
                + (status is { } code && outcome != "ok" ? $" status={code}" : string.Empty)
                + (AiOutcome.IsFailure(outcome) ? " · 사유는 [AiSummaryFetchClient] 줄" : string.Empty) };
            AiObservation.Call(call, ex);
        }
        catch (Exception e)
        {
            Log.Debug("[AiRequestManager] 요약 관문 줄 쓰기 실패 — 전송은 그대로 code={Code}", e.GetType().Name);
        }
    }

    private void ReleaseSkipped(IReadOnlyList<string> skipped)
    {
        // Releases tracking for ids that were not sent; the log reports every skipped id,
        // including those no longer tracked.
        if (skipped.Count == 0) return;
        OnUi(() =>
        {
            bool released = false;
            foreach (var id in skipped)
                if (ReleaseRequestTracking(id)) released = true;
            if (released) RequestsUpdated?.Invoke();
        });
        Log.Information("[AiRequestManager] 전송 제외 {Count}건 pending 회수(본문 미도착·엔티티 미조회): {Ids}", skipped.Count, ActionLog.Mails(skipped));
    }

    // 같은 스레드의 메일은 한 묶음에 넣는다. 묶음 상한을 넘는 스레드만 hardMaxPerBin 단위로 쪼갠다.
    private static List<List<EmailEntity>> PackIntoThreadAwareBins(IReadOnlyList<EmailEntity> entities, int maxPerBin, int? hardMaxPerBin = null)
    {
        // hardMax is never below maxPerBin; a null hard size means oversized threads split at
        // maxPerBin.
        int hardMax = Math.Max(maxPerBin, hardMaxPerBin ?? maxPerBin);
        // A non-positive bin size puts everything into one bin, or returns no bins for empty
        // input.
        if (maxPerBin <= 0)
        {
            return entities.Count != 0
                ? new List<List<EmailEntity>> { entities.ToList() }
                : new List<List<EmailEntity>>();
        }

        var threads = new Dictionary<long, List<EmailEntity>>();
        var singles = new List<List<EmailEntity>>();
        foreach (var entity in entities)
        {
            // Thread id 0 means no thread, so each such item forms its own one-item group.
            if (entity.ThreadID == 0)
            {
                singles.Add(new List<EmailEntity> { entity });
                continue;
            }
            if (!threads.TryGetValue(entity.ThreadID, out var group))
            {
                group = new List<EmailEntity>();
                threads[entity.ThreadID] = group;
            }
            group.Add(entity);
        }

        // All thread groups come before the single items in the packing order.
        var groups = threads.Values.Concat(singles).ToList();
        var bins = new List<List<EmailEntity>>();
        var current = new List<EmailEntity>();
        foreach (var group in groups)
        {
            // A group larger than maxPerBin closes the current bin and is cut into hardMax pieces,
            // e.g. 450 items with hardMax 200 give 200, 200 and 50.
            if (group.Count > maxPerBin)
            {
                if (current.Count > 0)
                {
                    bins.Add(current);
                    current = new List<EmailEntity>();
                }
                for (int offset = 0; offset < group.Count; offset += hardMax)
                    bins.Add(group.GetRange(offset, Math.Min(hardMax, group.Count - offset)));
            }
            else
            {
                // Groups that fit are packed first-fit in order: with bin size 20, groups of 15
                // and 10 give bins [15] and [10 plus what follows].
                if (current.Count + group.Count > maxPerBin)
                {
                    bins.Add(current);
                    current = new List<EmailEntity>();
                }
                current.AddRange(group);
            }
        }
        if (current.Count > 0) bins.Add(current);
        return bins;
    }

    public void Dispose()
    {
        // Cancels the flush, resume and watchdog tokens; work already running past its delay is
        // not stopped here.
        _flushCts?.Cancel();
        _resumeCts?.Cancel();
        _watchdogCts?.Cancel();
    }

    /// <summary>
    /// The captured payloads together with the subset of ids to send as regeneration.
    /// </summary>
    private readonly record struct FlushBatch(List<AiRequestEmailPayload> Payloads, HashSet<string> RegenerateIds);

    /// <summary>
    /// Whether every bin succeeded and how many bins actually reached the send, used to choose
    /// between reopening the guard and reclaiming ledger marks.
    /// </summary>
    private readonly record struct SendOutcome(bool AllOk, int SentBins);
}

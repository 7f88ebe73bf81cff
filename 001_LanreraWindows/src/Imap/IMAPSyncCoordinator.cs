/*
 * Coordinates the first mail sync across all linked accounts and the follow-up sync for each newly
 * linked account. StartInitialSyncAsync records the logged-in accounts as the expected set, then
 * runs CoordinateAccountSyncAsync for each of them in parallel. Each account takes one of two
 * paths: IMAP parallel header sync with retries, or, for Microsoft accounts, a Graph inbox seed
 * followed by delta sync. Finished accounts write a success flag and a count into shared
 * dictionaries guarded by _gate, and the call that finds every expected account reported evaluates
 * the round and publishes the outcome. Flags and results are persisted to two JSON files under the
 * app root and restored in the constructor.
 */
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Text.Json;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Logger;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Lanrera.Windows.Utilities;

namespace Lanrera.Windows.Imap;

public sealed class IMAPSyncCoordinator
{
    /// <summary>
    /// Total attempts per account, the first one included, so at most two retries follow a failure.
    /// </summary>
    private const int MaxRetries = 3;
    /// <summary>
    /// Prepended to every Graph failure code written into the header and body gates, so a stored
    /// code can be told apart as a Graph sync failure.
    /// </summary>
    internal const string GraphSyncFailedPrefix = "graph_sync_failed:";

    private readonly UserManager _users;
    private readonly ParallelHeaderSyncManager _parallel;
    private readonly IMAPStorageManager _storage;
    private readonly EventBus _bus;
    private readonly AppPaths _paths;
    private readonly ImapLogger _log;
    private readonly GraphMailSyncManager _graphSync;
    private readonly Sync.GraphMailDeltaSyncManager _graphDelta;
    private readonly Sync.SyncStateManager _syncState;
    private readonly Idle.CustomImapIdleManager _imapIdle;

    /// <summary>
    /// Guards the three bool flags and both HashSets; the concurrent dictionaries are also cleared
    /// and read under it so a round reset and a completion check cannot interleave.
    /// </summary>
    private readonly object _gate = new();
    private bool _isInitialSyncRunning;
    /// <summary>
    /// Set when a round starts and cleared only by ResetIMAPResults; unlike the running flag, it
    /// survives a restart through the state file.
    /// </summary>
    private bool _isInitialSync;
    /// <summary>
    /// Not part of PersistedSyncState, so Restore never sets it and it starts false after a
    /// restart.
    /// </summary>
    private bool _didCompleteInitialSync;
    /// <summary>
    /// A key present here means the account has reported, whether it succeeded or failed;
    /// AreAllExpectedDone relies on presence alone.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _syncResults = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, int> _syncCounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The logged-in accounts of the current round; completion is judged only against this set, not
    /// against every linked account.
    /// </summary>
    private readonly HashSet<string> _expectedAccounts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stops the same account from syncing twice at once, for example when the initial round and a
    /// link event both reach it.
    /// </summary>
    private readonly HashSet<string> _accountSyncInFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly IDisposable _linkSub;
    private readonly IDisposable _logoutSub;

    public IMAPSyncCoordinator(UserManager users,
        ParallelHeaderSyncManager parallel,
        IMAPStorageManager storage,
        EventBus bus,
        AppPaths paths,
        ImapLogger log,
        GraphMailSyncManager graphSync,
        Sync.GraphMailDeltaSyncManager graphDelta,
        Sync.SyncStateManager syncState,
        Idle.CustomImapIdleManager imapIdle)
    {
        _users = users;
        _parallel = parallel;
        _storage = storage;
        _bus = bus;
        _paths = paths;
        _log = log;
        _graphSync = graphSync;
        _graphDelta = graphDelta;
        _syncState = syncState;
        _imapIdle = imapIdle;
        // Restore runs before the subscriptions, so a link event handled immediately already sees
        // the restored results and expected set.
        Restore();
        // The task is discarded; OnEmailLinkCompletedAsync catches its own exceptions, so nothing
        // surfaces as an unobserved fault.
        _linkSub = _bus.On<EmailLinkCompleted>().Subscribe(evt => _ = OnEmailLinkCompletedAsync(evt.AccountEmail));
        _logoutSub = _bus.On<SessionExpired>().Subscribe(_ =>
        {
            // On session expiry only Graph delta sync is stopped; a failure is logged rather than
            // thrown back into the bus handler.
            try { _graphDelta.StopAll(); } catch (Exception ex) { _log.Warn("[Graph] delta StopAll on logout failed: {Err}", ex.Message); }
        });
    }

    private string MetaPath => Path.Combine(_paths.RootDir, "imap-sync-meta.json");
    private string StatePath => Path.Combine(_paths.RootDir, "imap-sync-state.json");

    /// <summary>
    /// Each getter takes the lock so readers see values consistent with the writers, which also
    /// hold _gate.
    /// </summary>
    public bool IsInitialSyncRunning { get { lock (_gate) return _isInitialSyncRunning; } }
    public bool IsInitialSync { get { lock (_gate) return _isInitialSync; } }
    public bool DidCompleteInitialSync { get { lock (_gate) return _didCompleteInitialSync; } }

    public async Task<bool> StartInitialSyncAsync(CancellationToken ct = default)
    {
        // The check and the set happen under one lock, so exactly one caller starts a round and a
        // second caller returns false without touching any state.
        lock (_gate)
        {
            if (_isInitialSyncRunning)
            {
                _log.Info("Initial sync already running");
                return false;
            }
            _isInitialSyncRunning = true;
            _isInitialSync = true;
            // Written inside the lock so the state file never disagrees with the in-memory flags.
            Persist();
        }
        try
        {
            // If this throws, the finally block still clears the running flag, so a later call can
            // start a new round.
            var users = await _users.GetLinkedEmailsAsync(ct).ConfigureAwait(false);
            var loggedIn = users.Where(a => a.IsLoggedIn).Select(a => a.Email).ToList();
            lock (_gate)
            {
                // Clearing earlier results forces AreAllExpectedDone to wait for this round's
                // accounts instead of finishing on stale entries.
                _expectedAccounts.Clear();
                _syncResults.Clear(); _syncCounts.Clear();
                foreach (var e in loggedIn) _expectedAccounts.Add(e);
                PersistMeta();
            }
            // Example: 5 linked accounts with 3 logged in logs N=3 and Skipped=2.
            _log.Info("Initial sync begin for {N} accounts (skipped not-logged-in {Skipped})", loggedIn.Count, users.Count() - loggedIn.Count);
            // Each account runs on the thread pool. The host falls back to one derived from the
            // provider, and the port falls back to 993 when the stored port is zero or negative.
            // WhenAll waits for every account before the finally block runs.
            await Task.WhenAll(
                users.Where(a => a.IsLoggedIn).Select(a =>
                    Task.Run(() => CoordinateAccountSyncAsync(a.Email, a.ImapHost ?? DeriveImapHost(a.Provider), a.ImapPort > 0 ? a.ImapPort : 993, ct), ct))
                    .ToList());
            // Returns true even when accounts failed; per-account outcomes are available through
            // ResultsSnapshot.
            return true;
        }
        finally
        {
            // Flushes before clearing the running flag. The last account's finally may already
            // have flushed and cleared it, in which case this repeats harmlessly.
            _bus.FlushEmailChanges();
            lock (_gate)
            {
                _isInitialSyncRunning = false;
                Persist();
            }
        }
    }

    /// <summary>
    /// Exponential backoff in seconds: attempt 1 waits 2 s, attempt 2 waits 4 s, attempt 3 waits 8
    /// s.
    /// </summary>
    internal static TimeSpan RetryDelayAfter(int attempt) => TimeSpan.FromSeconds(Math.Pow(2, attempt));

    // `CoordinateAccountSyncAsync` — 한 계정의 IMAP 동기화와 그 재시도를 Policy 기반으로 조율. (실행 순서: 백필 → 재시도 루프 → 실패 시 플래그 마킹)
    public async Task<(bool Success, int Count)> CoordinateAccountSyncAsync(string email, string host, int port, CancellationToken ct = default)
    {
        // A duplicate call returns before the try block, so it neither records a result nor
        // removes the in-flight entry owned by the running call.
        lock (_gate)
        {
            if (_accountSyncInFlight.Contains(email))
            {
                _log.Info("Account sync already in flight: {Email}", email);
                return (false, 0);
            }
            _accountSyncInFlight.Add(email);
        }
        try
        {
            // Microsoft 계정은 IMAP 대신 Graph API 로 동기화한다.
            if (IsImapSkippedProvider(email)) return await CoordinateGraphAccountSyncAsync(email).ConfigureAwait(false);

            try
            {
                // Any failure other than cancellation is only logged, so a failed backfill never
                // blocks the header sync.
                await _storage.BackfillMissingThreadIdsAsync(email, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { _log.Warn("ThreadID backfill failed for {Email}: {Err}", email, ex.Message); }

            var attempt = 0;
            while (attempt < MaxRetries)
            {
                attempt++;
                try
                {
                    // A false result and a thrown exception are handled separately below. Only
                    // exceptions are classified by policy.
                    var (ok, count) = await _parallel.StartParallelSyncAsync(email, host, port, null, ct).ConfigureAwait(false);
                    if (ok)
                    {
                        MarkAccountSyncCompleted(email, true, count);
                        return (true, count);
                    }
                    _log.Warn("ParallelSync returned false (attempt {A}/{Max}) for {Email}", attempt, MaxRetries, email);
                    // After the third false result there is no wait; the loop exits and gives up
                    // at once.
                    if (attempt < MaxRetries) await Task.Delay(RetryDelayAfter(attempt), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    // Reauth and Permanent stop immediately with a recorded failure, while any
                    // other policy waits and retries. The exception path waits even after the last
                    // attempt, for example 8 s after attempt 3.
                    var policy = ex.GetImapPolicy();
                    _log.Warn("Sync attempt {A}/{Max} failed ({Policy}) for {Email} code={Code}: {Err}",
                        attempt, MaxRetries, policy, email, ex.GetType().Name, ex.Message);
                    var shouldStop = policy is IMAPErrorPolicy.Reauth or IMAPErrorPolicy.Permanent;
                    if (shouldStop)
                    {
                        MarkAccountSyncCompleted(email, false, 0);
                        return (false, 0);
                    }
                    await Task.Delay(RetryDelayAfter(attempt), ct).ConfigureAwait(false);
                }
            }
            // Reached after three failed attempts without a stopping policy; the failure is
            // recorded so the round can still finish.
            _log.Warn("Account sync gave up after {Max} attempts for {Email}", MaxRetries, email);
            MarkAccountSyncCompleted(email, false, 0);
            return (false, 0);
        }
        finally
        {
            // The in-flight entry is released on every exit, cancellation included, so the account
            // can be synced again.
            lock (_gate) { _accountSyncInFlight.Remove(email); }
            // Runs on every non-duplicate call, including link-event syncs. Because results remain
            // until the next round, a later call also finds all expected accounts done and repeats
            // this block; with an empty expected set All is true as well.
            if (AreAllExpectedDone())
            {
                // Publish the terminal event only after the storage flush: any consumer
                // reacting to InitialImapSyncCompleted reads the DB and must see every synced message.
                _bus.FlushEmailChanges();
                bool didComplete;
                bool allFailed;
                int failedCount;
                int expectedCount;
                lock (_gate)
                {
                    // The count and the evaluation are read together under the lock so the log
                    // figures match the decision.
                    expectedCount = _expectedAccounts.Count;
                    (didComplete, allFailed, failedCount) = EvaluateInitialRound(_expectedAccounts, _syncResults);
                    // Cleared here so IsInitialSyncRunning turns false as soon as the last account
                    // reports, before StartInitialSyncAsync's finally runs.
                    _isInitialSyncRunning = false;
                    if (didComplete) _didCompleteInitialSync = true;
                    Persist();
                }
                // Published whatever the outcome, carrying the email of the account that happened
                // to finish last.
                _bus.Publish(new InitialImapSyncCompleted(email));
                if (didComplete) _log.Info("All accounts synced — initial sync complete");
                else if (allFailed)
                {
                    // Every account failed — do NOT mark the initial sync complete; signal the
                    // failure so the UI shows an error state instead of waiting forever for headers.
                    _log.Error("Initial sync — every expected account failed ({Failed}/{Expected}) — not marking complete, signaling failure", failedCount, expectedCount);
                    // Carries the number of failed accounts so the UI can report it.
                    _bus.Publish(new InitialSyncAllAccountsFailed(failedCount));
                }
                else _log.Warn("Initial sync — {Failed}/{Expected} accounts failed — not marking complete (screen waits for headers or its deadline)", failedCount, expectedCount);
            }
        }
    }

    /// <summary>
    /// Microsoft 계정(Outlook/Hotmail/Live)은 IMAP 경로가 아니라 Microsoft Graph API로 메일을 가져온다.
    /// 저장된 공급자와 계정 도메인으로 판정한다.
    /// </summary>
    public bool IsImapSkippedProvider(string email)
        => IsMicrosoftProvider(AsyncBridge.RunSync(() => _users.GetAsync(email))?.Provider, email);

    /// <summary>
    /// Graph로 처리해야 하는 Microsoft 계정인지 판정한다. 공급자명 `microsoft`/`outlook` 을
    /// 우선 사용하고, 공급자가 비었거나 `unknown` 일 때만 이메일 도메인을 fallback 으로 쓴다.
    /// </summary>
    private static bool IsMicrosoftProvider(string? provider, string email)
    {
        // Examples: provider "Outlook" gives true; provider "gmail" gives false even for a
        // hotmail.com address; a null, empty or "unknown" provider falls through to the domain
        // check.
        var p = (provider ?? string.Empty).ToLowerInvariant();
        if (p is "microsoft" or "outlook") return true;          // 명시 공급자명
        if (p.Length > 0 && p != "unknown") return false;        // 공급자가 명시됐는데 Microsoft 가 아님 → 도메인 무시
        var domain = (email ?? string.Empty).ToLowerInvariant().Split('@').LastOrDefault() ?? string.Empty;
        return MicrosoftConsumerDomains.Contains(domain);        // 공급자 미상 → 도메인 fallback
    }

    /// <summary>
    /// Matches exact domains only; a subdomain or a work domain hosted by Microsoft is not listed
    /// and takes the IMAP path.
    /// </summary>
    private static readonly HashSet<string> MicrosoftConsumerDomains = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlook.com", "outlook.kr", "outlook.jp", "outlook.co.uk", "outlook.de", "outlook.fr",
        "hotmail.com", "hotmail.co.kr", "hotmail.co.jp", "hotmail.co.uk", "hotmail.de", "hotmail.fr",
        "live.com", "live.co.kr", "live.co.uk", "live.de", "live.fr", "msn.com",
    };

    /// <summary>Graph API로 Microsoft 계정 인박스를 동기화하고 계정 동기화 완료를 마킹한다(onboarding 정지 방지).</summary>
    private async Task<(bool Success, int Count)> CoordinateGraphAccountSyncAsync(string email)
    {
        _log.Info("[Graph] {Email} Outlook → Graph inbox sync begin", email);
        // RunGraphSyncAndMarkAsync does not propagate exceptions from the start delegate, so the
        // gates are already marked when the result is read here.
        var (ok, count, error) = await RunGraphSyncAndMarkAsync(
            () => _graphSync.StartSyncAsync(email), _syncState, email, _log).ConfigureAwait(false);
        // A count of -1 means another call is syncing. Success is recorded with count 0 so the
        // round is not held open, but the caller gets (false, -1) and delta sync is not started on
        // this branch.
        if (count == -1)
        {
            // 이미 다른 호출이 동기화 중이다.
            _log.Info("[Graph] {Email} already syncing — gate marked idempotently (dup skipped)", email);
            MarkAccountSyncCompleted(email, true, 0); return (false, -1);
        }
        // 실시간 갱신 — 초기 시드 다음부터 Graph 델타 동기화를 건다.
        try { _graphDelta.StartDeltaSync(email); }
        catch (Exception ex) { _log.Warn("[Graph] {Email} delta start failed: {Err}", email, ex.Message); }
        // Delta sync was already started above, whether the seed succeeded or not.
        if (ok)
        {
            _log.Info("[Graph] {Email} sync complete: {Count} messages", email, count);
            MarkAccountSyncCompleted(email, true, count);
        }
        else
        {
            // 전파 금지 — 실패해도 초기 동기화를 막지 않는다. 게이트(실패 코드 기록)는 이미 열렸다.
            _log.Warn("[Graph] {Email} Graph sync failed (perm/transient) — onboarding proceeds, resync will refresh code={Code}",
                email, error);
            // Recorded as a failure, so EvaluateInitialRound counts it and the round is not marked
            // complete.
            MarkAccountSyncCompleted(email, false, 0);
        }
        return (ok, count);
    }

    /// <summary>
    /// Graph 인박스 시드를 실행하고 헤더/본문 게이트를 어떤 경우에도 마킹한다 — 예외를 전파하지 않는다:
    /// 시드가 실패하거나 예외를 던져도 게이트는 열리고 실패 코드가 기록된다.
    /// </summary>
    internal static async Task<(bool Success, int Count, string? FailureCode)> RunGraphSyncAndMarkAsync(
        Func<Task<(bool, int)>> start, Sync.SyncStateManager state, string email, ImapLogger log)
    {
        Exception? syncError = null;
        bool ok; int count;
        // Exceptions of every kind, cancellation included, are turned into ok=false and count=0
        // instead of being rethrown.
        try { (ok, count) = await start().ConfigureAwait(false); }
        catch (Exception ex)
        {
            // 전파 금지 — 예외는 실패로 기록한다.
            syncError = ex; ok = false; count = 0;
            log.Warn("[Graph] {Email} Graph sync 예외 — {Kind} · 실패로 적고 게이트는 연다", email, ex.GetType().Name);
        }
        // Called on every path, so the gates are marked whether the seed succeeded, failed or
        // threw.
        var failedCode = MarkGraphSyncGates(state, email, ok, count, syncError);
        return (ok, count, failedCode);
    }

    // 성공이거나 이미 실행 중(-1)이면 실패 코드 없이, 그 외에는 GraphSyncFailedPrefix 가 붙은 실패 코드로 게이트를 마킹한다.
    internal static string? MarkGraphSyncGates(Sync.SyncStateManager state, string email, bool success, int count, Exception? error)
    {
        // A null code means success, and count -1 also gives null even when success is false. Any
        // other outcome, such as (false, 5), gets the prefix plus the code derived from the error.
        var failedCode = success || count == -1 ? null : GraphSyncFailedPrefix + Sync.SyncStateManager.FailureCodeOf(error);
        // Both header gates receive the same code, so inbox and all_mail open together.
        state.MarkHeaderSyncCompleted(email, "inbox", failedCode);
        state.MarkHeaderSyncCompleted(email, "all_mail", failedCode);
        // 본문 게이트는 inbox 에만 마킹한다.
        if (failedCode is null) state.MarkBodySyncCompleted(email, "inbox");
        else state.MarkBodySyncFailed(email, "inbox", failedCode);
        return failedCode;
    }

    private async Task OnEmailLinkCompletedAsync(string accountEmail)
    {
        // Trimming means an all-space name also counts as empty below.
        var email = accountEmail?.Trim();
        if (string.IsNullOrEmpty(email))
        {
            // 계정명이 비면 동기화를 만들어 내지 않는다.
            _log.Warn("New-account header sync skipped — EmailLinkCompleted 의 계정이 비었다");
            return;
        }
        try
        {
            // No cancellation token is passed on this path, so a follow-up sync runs to its end.
            var user = await _users.GetAsync(email);
            if (user is null) { _log.Warn("Linked account not found in store — header sync skipped: {Email}", email); return; }
            _log.Info("New-account header sync begin: {Email}", email);
            // Uses the same host and port fallbacks as the initial round.
            var (ok, count) = await CoordinateAccountSyncAsync(email, user.ImapHost ?? DeriveImapHost(user.Provider), user.ImapPort > 0 ? user.ImapPort : 993);
            _log.Info("New-account header sync done: {Email} success={Ok} count={N}", email, ok, count);
            // 새로 연결한 계정을 즉시 IDLE에 투입 — 설정 저장 플로우에 의존하지 않고 실시간 동기화가 켜지도록 한다.
            if (ok)
            {
                // IDLE starts only after a successful sync; a duplicate in-flight call returns
                // false and skips it.
                try { await _imapIdle.StartForAccountAsync(email); }
                catch (Exception ex) { _log.Warn("New-account IDLE start failed for {Email}: {Err}", email, ex.Message); }
            }
        }
        catch (Exception ex) { _log.Warn("New-account header sync failed for {Email}: {Err}", email, ex.Message); }
    }

    private void MarkAccountSyncCompleted(string email, bool success, int count)
    {
        // Both writes go to concurrent dictionaries, so they are made without _gate; PersistMeta
        // then snapshots them.
        _syncResults[email] = success;
        _syncCounts[email] = count;
        PersistMeta();
        _log.Info("Account sync done: {Email} success={Ok} count={N}", email, success, count);
    }

    /// <summary>
    /// 라운드 평가 (순수): 실패로 기록된 계정 수를 센다 — 실패가 없으면 완료, 기대 계정이 모두 실패면 전부 실패다.
    /// 결과가 없는 계정은 실패로 세지 않는다.
    /// </summary>
    internal static (bool DidComplete, bool AllFailed, int FailedCount) EvaluateInitialRound(
        IReadOnlyCollection<string> expected, IReadOnlyDictionary<string, bool> results)
    {
        // An account without an entry is not counted: if a is true and b has no result, failed is
        // 0 and the round counts as complete.
        var failed = expected.Count(e => results.TryGetValue(e, out var ok) && !ok);
        // An empty expected set gives DidComplete true and AllFailed false.
        return (failed == 0, expected.Count > 0 && failed == expected.Count, failed);
    }

    // Completes once every expected account has reported (success OR failure) — the initial round is done.
    private bool AreAllExpectedDone()
    {
        // Presence of a result is enough; a failure counts as done just like a success.
        lock (_gate) return _expectedAccounts.All(e => _syncResults.ContainsKey(e));
    }

    /// <summary>
    /// Returns a copy, so later syncs do not change what the caller holds.
    /// </summary>
    public IReadOnlyDictionary<string, bool> ResultsSnapshot() => _syncResults.ToDictionary(kv => kv.Key, kv => kv.Value);

    public void ResetIMAPResults()
    {
        lock (_gate)
        {
            // Also clears in-flight entries; a sync still running later removes its already-absent
            // key without effect.
            _syncResults.Clear(); _syncCounts.Clear(); _expectedAccounts.Clear(); _accountSyncInFlight.Clear();
            _isInitialSyncRunning = false; _isInitialSync = false; _didCompleteInitialSync = false;
            Persist(); PersistMeta();
        }
        _log.Info("IMAP sync state reset");
    }

    // MARK: Persistence

    private void Persist()
    {
        try
        {
            Directory.CreateDirectory(_paths.RootDir);
            // Only the running and initial flags are stored; the completion flag is not.
            var state = new PersistedSyncState(_isInitialSyncRunning, _isInitialSync);
            AtomicFile.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex)
        {
            // A save failure is logged and reported to the status sensor but not rethrown, so sync
            // carries on with in-memory state.
            _log.Warn("Persist sync state failed: {Err}", ex.Message);
            SyncStateSensor.SaveFailed(Path.GetFileName(StatePath), ex);
        }
    }

    private void PersistMeta()
    {
        try
        {
            Directory.CreateDirectory(_paths.RootDir);
            // Copies are taken so serialisation works on a snapshot rather than on live
            // collections.
            var meta = new MetaState(
                new Dictionary<string, bool>(_syncResults),
                new Dictionary<string, int>(_syncCounts),
                _expectedAccounts.ToList());
            AtomicFile.WriteAllText(MetaPath, JsonSerializer.Serialize(meta));
        }
        catch (Exception ex)
        {
            _log.Warn("Persist sync meta failed: {Err}", ex.Message);
            SyncStateSensor.SaveFailed(Path.GetFileName(MetaPath), ex);
        }
    }

    private void Restore()
    {
        try
        {
            // A missing file leaves the defaults in place.
            if (File.Exists(StatePath))
            {
                var s = JsonSerializer.Deserialize<PersistedSyncState>(File.ReadAllText(StatePath));
                if (s is not null)
                {
                    // 부팅 시 실행 플래그는 진실이 아니다 — 이전 동기화는 종료로 소멸했다. IsInitialSync 만 복원한다.
                    _isInitialSyncRunning = false; _isInitialSync = s.IsInitialSync;
                }
            }
            if (File.Exists(MetaPath))
            {
                // Entries are merged into collections that are still empty at construction time.
                var m = JsonSerializer.Deserialize<MetaState>(File.ReadAllText(MetaPath));
                if (m is not null)
                {
                    foreach (var (k, v) in m.SyncResults) _syncResults[k] = v;
                    foreach (var (k, v) in m.SyncCounts) _syncCounts[k] = v;
                    foreach (var e in m.ExpectedAccounts) _expectedAccounts.Add(e);
                }
            }
        }
        catch (Exception ex)
        {
            // 먼저 로그, 그 다음 상태창 센서에 알린다.
            _log.Warn(ex, "Restore sync state 실패 — 새 상태로 시작 restoredResults={N}", _syncResults.Count);
            // Values restored before an exception stay in memory; the sensor is given the state
            // file name even when the meta file caused the failure.
            SyncStateSensor.LoadCorrupted(Path.GetFileName(StatePath), ex);
        }
    }

    /// <summary>
    /// The first item of the resolved host pair is used as the IMAP host.
    /// </summary>
    private static string DeriveImapHost(string provider) =>
        MailProviderPolicy.ResolveHosts(provider).Item1;

    /// <summary>
    /// Shape of the meta JSON file: per-account results, counts and the expected list.
    /// </summary>
    private sealed record MetaState(
        Dictionary<string, bool> SyncResults,
        Dictionary<string, int> SyncCounts,
        List<string> ExpectedAccounts);

    /// <summary>
    /// Shape of the state JSON file; on load the running flag is ignored and forced to false.
    /// </summary>
    private sealed record PersistedSyncState(bool IsInitialSyncRunning, bool IsInitialSync);
}

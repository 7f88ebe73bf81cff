using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Serilog;
using Lanrera.Windows.Core;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// 워크플로우 중복 실행 방지 + 실행 빈도 제한.
/// Windows Services SessionManager 포팅.
/// </summary>
public sealed class WorkflowSessionManager
{
    private readonly object _lock = new();
    private readonly Dictionary<string, DateTime> _recentRuns = new();
    private readonly Dictionary<string, List<DateTime>> _workflowRunHistory = new();
    private bool _loaded;
    private string _persistenceUrl = string.Empty; // empty until BindToAccount() runs in the constructor

    private const double RateLimitWindowSeconds = 300; // 5분
    private const int RateLimitMaxRuns = 10; // 5분 내 최대 10회
    private const int MaxCacheEntries = 5000; // dedup 캐시 상한 (초과분은 오래된 순 삭제)

    private readonly string _rootDir;
    private bool _baselineLoaded;
    private string _baselineUrl = string.Empty;

    // 원장 손상 사후설명에 붙이는 고정 꼬리표(이후 호출부가 바꾸지 않도록 상수화).
    private const string LedgerLossNote = " — 원장 손상: 빈 원장으로 시작(재발화 위험: 이미 처리한 메일로 다시 실행될 수 있음)";

    // 원장 3종은 GuardedJsonFile — Load의 .corrupt 격리는 "원장을 잃었다"는 신호라 로그에도 그렇게
    // 박았다(이 클래스들의 전신은 Load 중 손상을 리셋으로 처리했던 블록이다).
    private readonly Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, double>> _dedupFile;
    private readonly Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, BaselineEntry>> _baselineFile;
    private readonly Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, DateTime>> _sentIdsFile;

    public WorkflowSessionManager(AppPaths paths) : this(paths.RootDir) { }

    private void BindToAccount()
    {
        _persistenceUrl = AccountDataFolder.PathUnder(_rootDir, "workflow-dedup-cache.json");
        _baselineUrl = AccountDataFolder.PathUnder(_rootDir, "workflow-baseline-uid.json");
        _sentIdsUrl = AccountDataFolder.PathUnder(_rootDir, "workflow-sent-message-ids.json");
    }

    private void ReloadForAccount()
    {
        lock (_lock)
        {
            _recentRuns.Clear();
            _workflowRunHistory.Clear();
            _loaded = false;
            _baselines.Clear();
            _baselineLoaded = false;
            _sentMessageIds.Clear();
            _sentIdsLoaded = false;
            BindToAccount();
        }
    }

    internal WorkflowSessionManager(string rootDir)
    {
        _rootDir = rootDir;
        BindToAccount();
        AccountDataFolder.Subscribe(this, s => s.ReloadForAccount());

        _dedupFile = new Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, double>>(
            () => _persistenceUrl, "[WorkflowSession] 중복 방지", lossNote: LedgerLossNote);
        _baselineFile = new Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, BaselineEntry>>(
            () => _baselineUrl, "[WorkflowSession] baseline UID", lossNote: LedgerLossNote);
        _sentIdsFile = new Lanrera.Windows.EmailControl.GuardedJsonFile<Dictionary<string, DateTime>>(
            () => _sentIdsUrl, "[WorkflowSession] 자기 발송", lossNote: LedgerLossNote);
    }

    // --- 워크플로우 중복 방지 ---

    /// <summary>워크플로우 실행 허용 여부 확인 (중복 + 빈도 제한)</summary>
    public bool ShouldExecute(string workflowId, string emailId)
    {
        lock (_lock)
        {
            LoadIfNeeded();

            // The key pairs workflow and message, so one message can still start several different
            // workflows, each once.
            var cacheKey = $"{workflowId}:{emailId}";
            if (_recentRuns.ContainsKey(cacheKey))
            {
                Log.Verbose("[WorkflowSession] 중복 실행 방지: {Key}", cacheKey);
                return false;
            }

            if (IsRateLimited(workflowId))
            {
                Log.Warning("[WorkflowSession] 워크플로우 실행 빈도 초과 ({Max}회/{Window}초): {Id}",
                    RateLimitMaxRuns, (int)RateLimitWindowSeconds, workflowId);
                return false;
            }

            // The key is stored before the run happens, so a run that later fails is not retried
            // for this message.
            _recentRuns[cacheKey] = DateTime.UtcNow;
            RecordRun(workflowId);
            EvictIfNeeded();
            // Saved on every allowed run so that a restart, or the other process, sees the key and
            // does not fire again.
            SaveToDisk();
            return true;
        }
    }

    /// <summary>실행 완료 알림 (현재 아무 동작도 하지 않음)</summary>
    public void MarkCompleted(string workflowId, string emailId)
    {
    }

    // --- LRU eviction ---

    private void EvictIfNeeded()
    {
        // With 5001 entries, one oldest key is dropped; a dropped key can fire again if that
        // message shows up once more.
        if (_recentRuns.Count <= MaxCacheEntries) return;

        var sorted = _recentRuns.OrderBy(kv => kv.Value).ToList();
        var removeCount = sorted.Count - MaxCacheEntries;
        foreach (var kv in sorted.Take(removeCount))
            _recentRuns.Remove(kv.Key);

        Log.Verbose("[WorkflowSession] 캐시 초과로 {N}개 항목 제거", removeCount);
    }

    // --- 실행 빈도 제한 ---

    private bool IsRateLimited(string workflowId)
    {
        // The window slides: a run 301 seconds ago no longer counts, so after ten quick runs the
        // next one is allowed five minutes after the first.
        var cutoff = DateTime.UtcNow.AddSeconds(-RateLimitWindowSeconds);
        var history = _workflowRunHistory.GetValueOrDefault(workflowId, new List<DateTime>());
        return history.Count(d => d > cutoff) >= RateLimitMaxRuns;
    }

    private void RecordRun(string workflowId)
    {
        // Old entries are only trimmed when that workflow runs again, so a history list stays
        // small but never goes away.
        var cutoff = DateTime.UtcNow.AddSeconds(-RateLimitWindowSeconds);
        var history = (_workflowRunHistory.GetValueOrDefault(workflowId, new List<DateTime>()))
            .Where(d => d > cutoff).ToList();
        history.Add(DateTime.UtcNow);
        _workflowRunHistory[workflowId] = history;
    }

    // --- 디스크 persistence ---

    private void LoadIfNeeded()
    {
        // The flag is set before loading, so a file that fails to load is not tried again until
        // the account changes.
        if (_loaded) return;
        _loaded = true;

        var disk = _dedupFile.Load();
        if (disk == null) return;
        MergeDedup(disk);
        Log.Verbose("[WorkflowSession] 디스크에서 {N}개 중복 방지 키 로드", _recentRuns.Count);
    }

    // 디스크에서 읽어온 dedup 원장을 in-memory 에 병합 — 각 key 별 디스크와 in-memory timestamp 중 최신 값 사용.
    // SaveToDisk 의 test-and-merge lambda 와 LoadIfNeeded 가 공유 (중복 로직 통합).
    private void MergeDedup(Dictionary<string, double> disk)
    {
        foreach (var (key, unix) in disk)
        {
            // The file keeps seconds as a double; 1700000000.5 becomes 1700000000500 ms, so
            // precision below a millisecond is lost.
            var dt = DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).UtcDateTime;
            // On a clash the later time wins, so merging the in-memory state with the disk copy in
            // either order gives the same result.
            if (!_recentRuns.ContainsKey(key) || _recentRuns[key] < dt)
                _recentRuns[key] = dt;
        }
    }

    private void SaveToDisk()
    {
        try
        {
            _dedupFile.Save(
                snapshot: () => _recentRuns.ToDictionary(
                    kv => kv.Key, kv => new DateTimeOffset(kv.Value, TimeSpan.Zero).ToUnixTimeMilliseconds() / 1000.0),
                onRecovered: disk => MergeDedup(disk));
        }
        catch (Exception ex) { LogLedgerSaveFailed("중복 방지", _recentRuns.Count, ex); }
    }

    // --- baseline UID 관리 ---
    // 계정별 "지금까지 본 마지막 UID" 를 추적해 새 메일만 트리거에 잡히도록.
    // uidValidity 가 바뀌면 baseline 도 리셋.

    public sealed class BaselineEntry
    {
        public uint UidValidity { get; set; }
        public long Uid { get; set; }
    }

    private readonly Dictionary<string, BaselineEntry> _baselines = new();

    public void SetBaseline(string accountEmail, long uid, uint uidValidity)
    {
        // A UIDVALIDITY of zero is rejected, so a stored baseline always has a nonzero value to
        // compare with later.
        if (uidValidity == 0)
        {
            Log.Warning("[WorkflowSession] setBaseline 거부: uidValidity == 0 ({Email})", LogPrivacy.MaskEmails(accountEmail));
            return;
        }
        lock (_lock)
        {
            LoadBaselineIfNeeded();
            // Account keys are lowercased everywhere, so addresses that differ only in case share
            // one baseline.
            _baselines[accountEmail.ToLowerInvariant()] = new BaselineEntry { UidValidity = uidValidity, Uid = uid };
            SaveBaselineToDisk();
        }
        Log.Information("[WorkflowSession] baseline 설정: {Email} → uid={Uid}, uidValidity={Validity}", LogPrivacy.MaskEmails(accountEmail.ToLowerInvariant()), uid, uidValidity);
    }

    public BaselineEntry? Baseline(string accountEmail)
    {
        lock (_lock)
        {
            LoadBaselineIfNeeded();
            return _baselines.GetValueOrDefault(accountEmail.ToLowerInvariant());
        }
    }

    /// <summary>
    /// 워크플로우가 새 메일을 dispatch 했을 때 baseline 을 그 UID 까지 전진.
    /// 기존 baseline 보다 작은 UID 가 들어와도 내림 방지 (Math.Max 유지).
    /// </summary>
    public void AdvanceBaseline(string accountEmail, long uid, uint uidValidity)
    {
        if (uidValidity == 0)
        {
            Log.Warning("[WorkflowSession] advanceBaseline 거부: uidValidity == 0 ({Email})", LogPrivacy.MaskEmails(accountEmail));
            return;
        }
        lock (_lock)
        {
            LoadBaselineIfNeeded();
            var key = accountEmail.ToLowerInvariant();
            var existing = _baselines.GetValueOrDefault(key);
            // The UID never moves down: with a baseline at 120 and an incoming 118, 120 is kept.
            // The validity is still replaced by the given value.
            var safeUid = Math.Max(existing?.Uid ?? 0L, uid);
            _baselines[key] = new BaselineEntry { UidValidity = uidValidity, Uid = safeUid };
            SaveBaselineToDisk();
        }
    }

    /// <summary>
    /// uidValidity 가 변경됐는지 확인하고, 변경됐으면 baseline 을 재설정 (uid=0).
    /// 변경됐으면 true 반환 → 호출자는 다음 메일을 baseline 으로 처리해 historical backfill 방지.
    /// </summary>
    public bool ResetBaselineIfValidityChanged(string accountEmail, uint currentValidity)
    {
        lock (_lock)
        {
            LoadBaselineIfNeeded();
            var key = accountEmail.ToLowerInvariant();
            // An account with no baseline reports false here, so the first sync is not treated as
            // a change.
            if (!_baselines.TryGetValue(key, out var existing)) return false;
            if (existing.UidValidity != currentValidity)
            {
                Log.Warning("[WorkflowSession] uidValidity 변경 감지: {Email} {Old} → {New}, baseline 리셋",
                    LogPrivacy.MaskEmails(key), existing.UidValidity, currentValidity);
                // The UID drops to 0 under the new validity; the caller then treats the next mail
                // as the baseline rather than firing for old mail.
                _baselines[key] = new BaselineEntry { UidValidity = currentValidity, Uid = 0 };
                SaveBaselineToDisk();
                return true;
            }
            return false;
        }
    }

    private void LoadBaselineIfNeeded()
    {
        if (_baselineLoaded) return;
        _baselineLoaded = true;

        var disk = _baselineFile.Load();
        if (disk == null) return;
        MergeBaselines(disk);
        Log.Verbose("[WorkflowSession] baseline 디스크 로드: {N}개 계정", _baselines.Count);
    }

    private void MergeBaselines(Dictionary<string, BaselineEntry> disk)
    {
        // TryAdd lets the in-memory value win over the disk copy for the same account, so a reset
        // to 0 is not undone by an older, higher UID on disk.
        foreach (var (k, v) in disk)
            _baselines.TryAdd(k, v);
    }

    private void SaveBaselineToDisk()
    {
        try
        {
            _baselineFile.Save(
                snapshot: () => _baselines,
                onRecovered: MergeBaselines);
        }
        catch (Exception ex) { LogLedgerSaveFailed("baseline UID", _baselines.Count, ex); }
    }

    // --- 자기 발송 메시지 Message-ID 원장 ---
    // 목적: 가짜 트리거(자기 발송 회신에 "원본 메일"이 자동추출됨) 방지.
    // 인메모리 없이 디스크 직행 — CLI(워크플로우 실행)와 앱(감지 스캔)이 서로 다른 프로세스라
    // 공유 상태가 파일 하나뿐이다(= 언어 경계를 넘어, 당시 Swift의 이중 구현과 같은 모양).
    // 파일: workflow-sent-message-ids.json = { "<normalized-message-id>": unixSecondsEpoch }
    // 원장은 두 프로세스가 기록하므로 쓰기 경로는 GuardedJsonFile.Save가 소유한 .lock
    // 아래에서 디스크 원장과 본인 증분을 병합해 저장한다(lost update 방지).

    private readonly Dictionary<string, DateTime> _sentMessageIds = new();
    private bool _sentIdsLoaded;
    private string _sentIdsUrl = string.Empty;

    // 상한·만료 출처: RetentionPolicy.device.sent_ids (계약 device-surface.md "원장 보관한도").
    private static readonly int MaxSentMessageIds = RetentionPolicy.Count("device.sent_ids", 500);
    private static readonly TimeSpan SentMessageIdTtl = RetentionPolicy.Keep("device.sent_ids", TimeSpan.FromDays(3));

    /// <summary>
    /// Message-ID 정규화: trim + 바깥 꺾쇠(&lt;...&gt;) 1회 제거 + 소문자.
    /// 원본 메일 헤더의 angle bracket 유무가 그대로 전달되는 경우가 있어(SMTP 원문) 비교 전 정규화해야
    /// 동일 메시지를 일관되게 판정할 수 있다.
    /// </summary>
    public static string? NormalizeMessageId(string? messageId)
    {
        var trimmed = messageId?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return null;
        // Only one outer pair of angle brackets is removed: "<<a>>" becomes "<a>". A lone "<" with
        // length 1 stays as it is.
        if (trimmed.Length > 1 && trimmed[0] == '<' && trimmed[^1] == '>')
            trimmed = trimmed[1..^1].Trim();
        return trimmed.Length == 0 ? null : trimmed.ToLowerInvariant();
    }

    /// <summary>우리가 보낸 메일의 Message-ID를 원장에 기록한다(단일 출처 — 모든 발송 경로 공통).</summary>
    public void RecordSentMessageId(string? messageId)
    {
        var key = NormalizeMessageId(messageId);
        if (key == null) return;

        lock (_lock)
        {
            LoadSentIdsIfNeeded();
            _sentMessageIds[key] = DateTime.UtcNow;
            // Pruning happens before the save, so the file holds no more than the entry cap.
            PruneSentIdsLocked();
            SaveSentIdsToDisk();
        }
        Log.Verbose("[WorkflowSession] 자기 발송 원장 기록: {MessageId}", key);
    }

    /// <summary>이 Message-ID가 우리가 발송한 메일의 것인지(만료 지난 항목은 제외 후 판정).</summary>
    public bool IsOwnSentMessage(string? messageId)
    {
        var key = NormalizeMessageId(messageId);
        if (key == null) return false;

        lock (_lock)
        {
            LoadSentIdsIfNeeded();
            // Expired IDs are removed before the check, so a reply to our own mail counts as a new
            // trigger once the retention time has passed.
            PruneSentIdsLocked();
            return _sentMessageIds.ContainsKey(key);
        }
    }

    // TTL 만료 제거 + 개수 초과 시 오래된 순 제거. _lock 보유 상태에서만 호출.
    private void PruneSentIdsLocked()
    {
        // The age limit is applied first and the count limit second, so the count limit only drops
        // entries that are still valid, oldest first.
        var cutoff = DateTime.UtcNow - SentMessageIdTtl;
        foreach (var key in _sentMessageIds.Where(kv => kv.Value < cutoff).Select(kv => kv.Key).ToList())
            _sentMessageIds.Remove(key);

        if (_sentMessageIds.Count <= MaxSentMessageIds) return;
        foreach (var key in _sentMessageIds.OrderBy(kv => kv.Value).Take(_sentMessageIds.Count - MaxSentMessageIds).Select(kv => kv.Key).ToList())
            _sentMessageIds.Remove(key);
    }

    private void LoadSentIdsIfNeeded()
    {
        if (_sentIdsLoaded) return;
        _sentIdsLoaded = true;

        var disk = _sentIdsFile.Load();
        if (disk == null) return;
        MergeSentIds(disk);
        Log.Verbose("[WorkflowSession] 자기 발송 원장 디스크 로드: {N}건", _sentMessageIds.Count);
    }

    private void MergeSentIds(Dictionary<string, DateTime> disk)
    {
        foreach (var (key, time) in disk)
            _sentMessageIds.TryAdd(key, time);
    }

    private void SaveSentIdsToDisk()
    {
        try
        {
            _sentIdsFile.Save(
                snapshot: () => _sentMessageIds,
                onRecovered: MergeSentIds);
        }
        catch (Exception ex) { LogLedgerSaveFailed("자기 발송", _sentMessageIds.Count, ex); }
    }

    // 원장 3종이 공유하는 실패 로그 본문. 형태는 이전 코드 그대로 — 로그에 남는 IOException 메시지를
    // 경로까지 포함해 펼치던 예전 형태로 되돌리지 않는다(260d33a 보수).
    private static void LogLedgerSaveFailed(string ledger, int count, Exception ex)
    {
        try
        {
            Log.Warning(ex, "[WorkflowSession] {Ledger} 원장 저장 실패 — 재발화 위험(재시작 뒤 이번 기록 {N}건을 잃음) 원인={Kind}",
                ledger, count, ex.GetType().Name);
        }
        catch { /* 파일 기록 불가. 기존 동작 유지 */ }
    }

    // --- 로그아웃 시 전체 초기화 ---

    public void ClearAllForLogout()
    {
        lock (_lock)
        {
            // The in-memory maps are cleared before the files are deleted; if a delete fails, the
            // old ledger is read back on the next load.
            _recentRuns.Clear();
            _workflowRunHistory.Clear();
            _baselines.Clear();
            _baselineLoaded = false;
            _sentMessageIds.Clear();
            _sentIdsLoaded = false;
            foreach (var path in new[] { _persistenceUrl, _baselineUrl, _sentIdsUrl })
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[WorkflowSession] 로그아웃 원장 삭제 실패 — 디스크에 남음 file={File}", Path.GetFileName(path));
                }
            }
        }
    }

    /// <summary>
    /// Forces the dedup load, so the count includes keys written by an earlier session.
    /// </summary>
    public int PendingCount { get { lock (_lock) { LoadIfNeeded(); return _recentRuns.Count; } } }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Lanrera.Windows.Core;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Imap.Sync;

/// <summary>계정/레인별 마지막 동기화 상태의 메모리 장부(순수 값 — UI·네트워크 무관).</summary>
/// <remarks>
/// <para>이 클래스는 새 원천을 만들지 않는다 — 호출부가 성공/실패를 적는 같은 순간에 그 옆을 따라 적을 뿐이다.</para>
///
/// <para><see cref="TakeWindow"/> 가 파라미터로 받는 시각은 경과 시간 계산의 <b>상대 비교</b>에만 쓰인다.</para>
/// </remarks>
public sealed class SyncHealthLedger : ILogoutResettable
{
    /// <summary>
    /// Caps the failure kinds that FormatFailureKinds lists; extra kinds are counted in a suffix.
    /// For example, 6 kinds show the top 4 plus "(+2종)".
    /// </summary>
    internal const int MaxFailureKinds = 4;

    public static SyncHealthLedger Shared { get; } = CreateShared();

    private static SyncHealthLedger CreateShared()
    {
        var ledger = new SyncHealthLedger();
        RuntimeStateRegistry.Shared.Register(ledger);
        return ledger;
    }

    /// <summary>키 = 계정|레인 (ordinal, 계정은 소문자로 정규화해 받는다).</summary>
    private readonly Dictionary<string, Cell> _cells = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards both _cells and _windowFailures, which are plain dictionaries, so every read and
    /// write of either must hold it.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>계정별 구간 실패 카운터 — 「레인[오류 코드]」 별로 센다.</summary>
    /// <remarks>
    /// 쓰기: <see cref="RecordFailure"/>, 구간을 닫을 때 <see cref="TakeWindow"/> 가 빼 쓰고 지운다.
    /// </remarks>
    private readonly Dictionary<string, Dictionary<string, int>> _windowFailures =
        new(StringComparer.Ordinal);

    /// <summary>성공 — 호출부가 성공을 기록하는 자리의 옆에서 호출한다.</summary>
    public void RecordSuccess(string account, string lane)
    {
        // A blank account or lane is dropped silently. No cell is made and no window failure is
        // counted.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(lane)) { return; }
        lock (_gate)
        {
            var cell = CellOf(account, lane);
            cell.LastSuccessUtc        = DateTime.UtcNow;
            cell.ConsecutiveFailures   = 0;          // 성공 한 번이면 막힘이 풀린 것
            cell.FailingSinceUtc       = null;
        }
    }

    /// <summary>실패 — 호출부가 오류 코드를 기록하는 자리의 옆에서 호출한다.</summary>
    public void RecordFailure(string account, string lane, string code)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(lane)) { return; }
        lock (_gate)
        {
            var cell = CellOf(account, lane);
            var now  = DateTime.UtcNow;
            cell.LastFailureUtc      = now;
            cell.LastErrorCode       = string.IsNullOrWhiteSpace(code) ? "unknown" : code;
            // FailingSinceUtc is set only on the 0→1 step, so it marks the start of the current
            // run. RecordSuccess clears it again.
            if (cell.ConsecutiveFailures == 0) { cell.FailingSinceUtc = now; }   // 연속 실패의 시작 — 0→1 에서만
            cell.ConsecutiveFailures++;
            // 계정 단위 구간 실패 카운터 — 키는 「레인[오류 코드]」.
            var per = _windowFailures.TryGetValue(cell.Account, out var m) ? m
                : (_windowFailures[cell.Account] = new Dictionary<string, int>(StringComparer.Ordinal));
            // The failure kind uses the normalized lane and the stored code, which is "unknown"
            // for a blank code. For example, lane "inbox" with code "timeout" counts under
            // "inbox[timeout]".
            var fk = cell.Lane + "[" + cell.LastErrorCode + "]";
            per[fk] = per.TryGetValue(fk, out var n) ? n + 1 : 1;
        }
    }

    /// <summary>불변 스냅샷 반환. 순서: 계정 tag → 레인(사전순, 결정적 순서).</summary>
    public IReadOnlyList<SyncHealthEntry> Snapshot()
    {
        List<Cell> copy;
        lock (_gate)
        {
            // Cells are mutable, so fields are copied under the lock. SafeTag then runs on the
            // copies outside it.
            copy = _cells.Values.Select(c => new Cell      // 계정 표식 산출은 잠금 밖에서
            {
                Account = c.Account, Lane = c.Lane,
                LastSuccessUtc = c.LastSuccessUtc, LastFailureUtc = c.LastFailureUtc,
                LastErrorCode = c.LastErrorCode, ConsecutiveFailures = c.ConsecutiveFailures,
                FailingSinceUtc = c.FailingSinceUtc,
            }).ToList();
        }
        // Sorting is by the pseudonym tag, not the raw account, so the order follows the tags.
        return copy
            .Select(c => new SyncHealthEntry(
                AccountTag: SafeTag(c.Account), Lane: c.Lane,
                LastSuccessUtc: c.LastSuccessUtc, LastFailureUtc: c.LastFailureUtc,
                LastErrorCode: c.LastErrorCode, ConsecutiveFailures: c.ConsecutiveFailures,
                FailingSinceUtc: c.FailingSinceUtc))
            .OrderBy(e => e.AccountTag, StringComparer.Ordinal).ThenBy(e => e.Lane, StringComparer.Ordinal)
            .ToList();
    }

    public void Clear() { lock (_gate) { _cells.Clear(); _windowFailures.Clear(); } }

    /// <summary>계정의 구간 실패를 빼 돌리고(지워진다) 구간 요약을 만든다.</summary>
    /// <remarks>
    /// 파라미터로 받는 시각은 경과 시간의 <b>상대 비교</b>에만 쓰인다(<see cref="FormatAgo"/>).
    /// </remarks>
    public SyncWindowSummary TakeWindow(string? account, DateTime? nowUtc = null)
    {
        if (string.IsNullOrWhiteSpace(account)) { return SyncWindowSummary.Empty; }   // 계정이 없으면 빈 요약
        try
        {
            var key = account.Trim().ToLowerInvariant();
            var now = nowUtc ?? DateTime.UtcNow;
            lock (_gate)
            {
                // Removing the note makes each call close its window, and the next call starts
                // from zero. _cells is kept, so LastOk and Blocked reflect all state since the
                // last Clear.
                _windowFailures.Remove(key, out var note);

                string? okLane = null; DateTime? okAt = null;
                var blocked = new List<(string Lane, int Count, DateTime? Since)>();
                foreach (var cell in _cells.Values)
                {
                    if (!string.Equals(cell.Account, key, StringComparison.Ordinal)) { continue; }
                    // Picks the lane with the latest success. On equal times, the first cell met
                    // in dictionary order stays.
                    if (cell.LastSuccessUtc is { } ok && (okAt is null || ok > okAt.Value))
                    { okAt = ok; okLane = cell.Lane; }
                    if (cell.ConsecutiveFailures > 0)
                    { blocked.Add((cell.Lane, cell.ConsecutiveFailures, cell.FailingSinceUtc)); }
                }

                // For example, a success 150 seconds before now gives LastOk "inbox 2분 전".
                return new SyncWindowSummary(
                    Failures:     note is null ? 0 : note.Values.Sum(),
                    FailureKinds: FormatFailureKinds(note),
                    LastOk:       okLane is null ? "-" : okLane + " " + FormatAgo(now - okAt!.Value) + " 전",
                    Blocked:      FormatBlocked(blocked, now));
            }
        }
        catch (Exception ex)
        {
            // 구간이 못 읽히면 「?」로 남긴다.
            Log.Debug("[동기화요약] 장부 구간 읽기 실패 — 「?」 로 남긴다 code={Code}", ex.GetType().Name);
            // Unknown reports Failures as -1 so an unreadable window is not shown as 0 failures.
            return SyncWindowSummary.Unknown;
        }
    }

    /// <summary>개수 내림차순(동률 시 라벨 오름차순 — 결정적 순서).</summary>
    internal static string FormatFailureKinds(IReadOnlyDictionary<string, int>? kinds)
    {
        if (kinds is null || kinds.Count == 0) { return "-"; }
        // For example, {b×2, a×2, c×5} orders as c×5 · a×2 · b×2.
        var ordered = kinds.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).ToList();
        var head = string.Join(" · ", ordered.Take(MaxFailureKinds).Select(kv => $"{kv.Key}×{kv.Value}"));
        return ordered.Count <= MaxFailureKinds ? head : $"{head} (+{ordered.Count - MaxFailureKinds}종)";
    }

    internal static string FormatAgo(TimeSpan span)
    {
        if (span < TimeSpan.Zero) { span = TimeSpan.Zero; }   // 시각이 미래면 0으로 받침
        // Values are truncated, not rounded. 89 seconds gives "89초", 90 seconds gives "1분", and 90
        // minutes gives "1시간".
        if (span.TotalSeconds < 90) { return $"{(int)span.TotalSeconds}초"; }
        if (span.TotalMinutes < 90) { return $"{(int)span.TotalMinutes}분"; }
        return $"{(int)span.TotalHours}시간";
    }

    private static string FormatBlocked(List<(string Lane, int Count, DateTime? Since)> blocked, DateTime now)
    {
        if (blocked.Count == 0) { return "-"; }
        return string.Join(" · ", blocked.OrderBy(b => b.Lane, StringComparer.Ordinal)
            .Select(b => b.Since is { } s ? $"{b.Lane} {b.Count}회·{FormatAgo(now - s)}째" : $"{b.Lane} {b.Count}회"));
    }

    /// <summary>로그아웃/종료 시 장부를 지운다.</summary>
    /// <remarks>
    /// <para>이 장부는 프로세스 수명(싱글턴)이라 지우지 않으면 전 계정의 성공/실패 기록이 새 로그인 계정의 요약에 비친다.</para>
    /// </remarks>
    public void ResetForLogout(LogoutResetScope scope)
    {
        // Other scopes leave the ledger untouched.
        if (scope is LogoutResetScope.Hard or LogoutResetScope.Delete) { Clear(); }
    }

    /// <summary>테스트 전용 초기화.</summary>
    internal void ResetForTests() => Clear();

    private Cell CellOf(string account, string lane)
    {
        var key = KeyOf(account, lane);
        // Account is trimmed and lowercased, while lane is only trimmed. So "Inbox" and "inbox"
        // are separate cells of the same account.
        if (!_cells.TryGetValue(key, out var cell)) { _cells[key] = cell = new Cell { Account = account.Trim().ToLowerInvariant(), Lane = lane.Trim() }; }
        return cell;
    }

    private static string KeyOf(string account, string lane) => account.Trim().ToLowerInvariant() + "|" + lane.Trim();

    /// <summary>계정 식별자 → 가명 tag. 실패하면 「?」.</summary>
    private static string SafeTag(string account)
    {
        // On failure the entry is still listed under "?". Several such accounts all sort together
        // under that tag.
        try { return LogPrivacy.Pseudonym(account); }
        catch (Exception ex) { Log.Debug("[동기화장부] 계정 표식 실패 — 「?」 로 code={Code}", ex.GetType().Name); return "?"; }
    }

    private sealed class Cell
    {
        public string  Account = string.Empty;
        public string  Lane    = string.Empty;
        public DateTime? LastSuccessUtc;
        public DateTime? LastFailureUtc;
        public string? LastErrorCode;
        public int     ConsecutiveFailures;
        public DateTime? FailingSinceUtc;
    }
}

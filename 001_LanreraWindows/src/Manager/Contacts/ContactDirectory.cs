/*
 * Keeps an in-memory contact directory built from the linked accounts' network contact tables.
 * RebuildAsync resolves account addresses, runs the contact sync, merges each account store's rows
 * into one frequency-ordered list, and then swaps three caches under _lock. Search, display-name
 * and sent-to reads take the current references under the same lock. Builds start at construction,
 * after throttled InitialImapSyncCompleted events, and through EnsureBuildScheduled.
 * ResetForLogout empties the caches and advances a generation counter, so a build already in
 * flight discards its result.
 */
using System.Reactive.Linq;
using Microsoft.EntityFrameworkCore;
using Lanrera.Windows.AppStatus.Sensors;
using Lanrera.Windows.Core;
using Lanrera.Windows.Data;
using Lanrera.Windows.Models.NetworkCanvas;
using Lanrera.Windows.NetworkCanvas;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Windows.Manager.Contacts;

public sealed class ContactDirectory : IDisposable, ISentRecipientHistory, Core.ILogoutResettable
{
    private readonly NetworkContactSync _sync;
    private readonly PersistenceController _persistence;
    private readonly UserManager? _users;
    private readonly IDisposable _syncSub;

    /// <summary>
    /// Volatile because EnsureBuildScheduled and IsDataAvailable read it without the lock. It
    /// becomes true only after a successful swap and is cleared on logout.
    /// </summary>
    private volatile bool _hasBuiltOnce;
    /// <summary>
    /// Holds 0 when idle and 1 while a build runs. A call that arrives during a build returns at
    /// once, so a forced rebuild requested mid-build is dropped rather than queued.
    /// </summary>
    private int _building;
    // 구축 세대 — 로그아웃 전환 때 증가해 구 계정 구축 결과가 새 상태를 못 덮게(ResetForLogout이 비우고, 구축이 뒤늦게 되쓰는 역방향).
    private int _resetGeneration;

    private readonly object _lock = new();
    // ↓ 이하, ResetForLogout가 `new`로 교체(볼 참조 교체 — snapshot 독자 경로의 참조 캡처가 늘 일관 상태를 보게)하므로 readonly가 아님(로그아웃 비우기 대상).
    private IReadOnlyList<ContactRecord> _byFrequency = Array.Empty<ContactRecord>();
    private Dictionary<string, string> _nameByEmail = new(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _sentTo = new(StringComparer.OrdinalIgnoreCase);

    // 연락처 이벤트 합류(#4-i) — 2초 창.
    private static readonly TimeSpan RebuildCoalesce = TimeSpan.FromSeconds(2);

    public ContactDirectory(NetworkContactSync sync, PersistenceController persistence, EventBus bus,
        UserManager? users = null)
    {
        _sync = sync;
        _persistence = persistence;
        _users = users;
        // Throttle emits only after 2 seconds pass with no further event, so a burst of sync
        // completions yields a single forced rebuild. The returned Task is discarded, and
        // RebuildAsync handles its own exceptions.
        _syncSub = bus.On<InitialImapSyncCompleted>()
            .Throttle(RebuildCoalesce)
            .Subscribe(_ => RebuildAsync(force: true));
        RuntimeStateRegistry.Shared.Register(this); // 로그아웃 전환 때 비움
        // This first build is not forced. If it finds no accounts, _hasBuiltOnce stays false, so
        // later non-forced calls still try again.
        _ = Task.Run(() => RebuildAsync(force: false));
    }

    public async Task RebuildAsync(bool force = true, CancellationToken ct = default)
    {
        if (Interlocked.CompareExchange(ref _building, 1, 0) != 0)
            return;

        try
        {
            if (_hasBuiltOnce && !force)
                return;

            // The generation is captured before the first await. A logout during any later await
            // makes the check under the lock fail.
            var generation = Volatile.Read(ref _resetGeneration); // 구축 시작 세대 — 말미에서 어긋나면 버린다.
            var accounts = await _sync.ResolveAccountEmailsAsync(ct).ConfigureAwait(false);
            // Returning here leaves _hasBuiltOnce unchanged, so the directory keeps reporting no
            // data until a build finds accounts.
            if (accounts.Count == 0)
            {
                Log.Debug("[ContactDirectory] 연동 계정 없음 — 구축 중단(다음 동기화 완료 때 다시)");
                return;
            }

            // 러너 실패는 부분 표로 진행 — 결과 계정만 표에 합류합니다.
            try { await _sync.SyncAsync(accounts, false, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                Log.Warning("[ContactDirectory] 연락처 집계 실패 — 있는 표로 진행 ({Kind}) 계정 {Accounts}개", ex.GetType().Name, accounts.Count);
                CanvasSensor.Failed("ContactDirectory", "buildContactData");
            }

            List<ContactRecord> byFrequency;
            try { byFrequency = await LoadFromTableAsync(accounts, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                CanvasSensor.Failed("ContactDirectory", "buildNameCache");
                // The rethrown exception reaches the outer catch, which logs a warning and keeps
                // the previous caches.
                throw;
            }

            var nameByEmail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var sentTo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each email appears once, because LoadFromTableAsync keys its results by email. The
            // entry for each address is therefore written once, not overwritten.
            foreach (var c in byFrequency)
            {
                if (!string.IsNullOrEmpty(c.DisplayName)) nameByEmail[c.Email] = c.DisplayName!;
                if (c.SentCount > 0) sentTo.Add(c.Email);
            }

            // 교체 직전 세대 재확인 — 구축 중 계정이 떠났으면 이 결과를 버린다(비운 상태를 옛 결과로 되쓰지 않게).
            int before;
            bool firstBuild;
            lock (_lock)
            {
                // The build and ResetForLogout take the same lock. Either this swap happens before
                // the reset, which then clears it, or the check sees the new generation and drops
                // the result.
                if (generation != Volatile.Read(ref _resetGeneration))
                {
                    Log.Information("[ContactDirectory] 구축 결과 버림 — 구축 중에 계정이 떠났다(다음 동기화 완료 때 다시) 연락처 {Count}명", byFrequency.Count);
                    return;
                }
                before = _byFrequency.Count;
                _byFrequency = byFrequency;
                _nameByEmail = nameByEmail;
                _sentTo = sentTo;
                firstBuild = !_hasBuiltOnce;
                _hasBuiltOnce = true;
            }
            // Information is logged only on the first build or when the contact count changes.
            // Otherwise the log entry is Debug.
            if (firstBuild || before != byFrequency.Count)
                Log.Information("[ContactDirectory] 연락처 원천 갱신 — 계정 {Accounts}개 · 연락처 {Before} → {After}명", accounts.Count, before, byFrequency.Count);
            else
                Log.Debug("[ContactDirectory] 연락처 원천 그대로 — {Count}명", byFrequency.Count);
        }
        catch (OperationCanceledException)
        {
            Log.Debug("[ContactDirectory] 연락처 구축 취소 — 기존 캐시 유지");
        }
        catch (Exception ex)
        {
            Log.Warning("[ContactDirectory] 연락처 구축 실패 — 기존 캐시 유지 ({Kind})", ex.GetType().Name);
        }
        finally
        {
            // Runs on every exit path, including the early returns and the discarded result, so
            // the next call can start.
            Interlocked.Exchange(ref _building, 0);
        }
    }

    private async Task<List<ContactRecord>> LoadFromTableAsync(IReadOnlyList<string> accounts, CancellationToken ct)
    {
        // Normalized own addresses, used below to keep the user's own mailboxes out of the
        // directory.
        var accountSet = accounts
            .Select(NetworkContactSync.NormalizeEmail)
            .Where(e => e.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var accs = new Dictionary<string, Acc>(StringComparer.OrdinalIgnoreCase);
        // 저장소 = PersistenceController(저장소별 풀) — 이미 다른 곳이 여는 계정 DB 연결도 경로 기준
        // 공유라 도메인마다 Sqlite 명시가 필요 없다. 멤버 DB는 집계에 안 들어옴.
        foreach (var account in accounts)
        {
            // Opens and disposes one context per account. An exception here ends the whole load,
            // and no partial list is returned.
            await using var db = _persistence.OpenStoreFor(account).Create();
            // Count sums sent and received over metrics with PeriodType "all", and Sent sums only
            // the sent side. A contact with no such metrics gets 0 for both.
            var rows = await db.NetworkContacts.AsNoTracking()
                .Where(c => c.AccountEmail == account)
                .Select(c => new
                {
                    c.PrimaryEmail,
                    c.DisplayName,
                    c.LastSeenAt,
                    Count = c.Metrics.Where(m => m.PeriodType == "all").Sum(m => m.SentCount + m.ReceivedCount),
                    Sent = c.Metrics.Where(m => m.PeriodType == "all").Sum(m => m.SentCount)
                })
                .ToListAsync(ct)
                .ConfigureAwait(false);

            foreach (var r in rows)
            {
                var email = NetworkContactSync.NormalizeEmail(r.PrimaryEmail);
                // Skips rows whose address normalizes to empty and rows that are one of the linked
                // accounts.
                if (email.Length == 0 || accountSet.Contains(email))
                    continue;

                if (!accs.TryGetValue(email, out var acc))
                    accs[email] = acc = new Acc();
                // The name comes from the row with the highest Count, and on a tie the earlier row
                // wins. Example: account A has "Kim" at 5 and account B has "K. Kim" at 12. B's
                // name is used, and the merged Count is 17.
                if (!string.IsNullOrEmpty(r.DisplayName) &&
                    (string.IsNullOrEmpty(acc.Name) || r.Count > acc.NameCount))
                {
                    acc.Name = r.DisplayName!;
                    acc.NameCount = r.Count;
                }
                acc.Count += r.Count;
                acc.Sent += r.Sent;
                // The latest LastSeenAt across accounts wins. Acc starts at DateTime.MinValue, so
                // any real timestamp replaces it.
                if (r.LastSeenAt > acc.LastSeen)
                    acc.LastSeen = r.LastSeenAt;
            }
        }

        // The most messages come first, and on equal counts the most recently seen contact comes
        // first.
        return accs.Select(kv => new ContactRecord(kv.Key, kv.Value.Name, kv.Value.Count, kv.Value.LastSeen, kv.Value.Sent))
            .OrderByDescending(c => c.MessageCount)
            .ThenByDescending(c => c.LastSeen)
            .ToList();
    }

    /// <summary>연락처 조회가 처음 쓰일 때 표가 아직 없으면 표를 채웁니다(시작 때가 아님 — #5-a).</summary>
    public void EnsureBuildScheduled()
    {
        // A cheap unlocked check. The flag is rechecked inside RebuildAsync.
        if (_hasBuiltOnce)
            return;
        _ = Task.Run(() => RebuildAsync(force: false)); // 동시 실행은 _building이 막습니다.
    }

    /// <summary>
    /// MessageCount is the sent-plus-received total summed over all linked accounts.
    /// </summary>
    private sealed record ContactRecord(string Email, string? DisplayName, int MessageCount, DateTime LastSeen, int SentCount = 0);

    private sealed class Acc
    {
        public string? Name;
        public int NameCount;
        public int Count;
        public int Sent;
        public DateTime LastSeen = DateTime.MinValue;
    }

    public bool IsDataAvailable => _hasBuiltOnce;
    bool ISentRecipientHistory.IsAvailable => IsDataAvailable;

    public bool HasContacts
    {
        get
        {
            lock (_lock)
                return _byFrequency.Count > 0;
        }
    }

    public IReadOnlyList<ContactSuggestion> SearchContacts(string query, int limit = 20)
    {
        IReadOnlyList<ContactRecord> snapshot;
        // The lists are replaced, never modified in place. Enumerating the captured list outside
        // the lock therefore sees one build's result.
        lock (_lock) snapshot = _byFrequency;

        var trimmed = (query ?? string.Empty).Trim();
        // A blank or null query returns the top contacts by frequency, up to limit.
        if (trimmed.Length == 0)
            return snapshot.Take(limit).Select(ToSuggestion).ToList();

        var normalized = KoreanSearch.Normalize(trimmed);
        var q = normalized.ToLowerInvariant();
        // When ChosungRange yields a range, names are matched by an ordinal comparison in the
        // half-open range [Low, High). Otherwise they are matched by a lowercase substring test.
        var range = KoreanSearch.ChosungRange(normalized);

        bool NameMatches(ContactRecord c)
        {
            var name = c.DisplayName;
            if (string.IsNullOrEmpty(name)) return false;
            if (range is { } r)
                return string.CompareOrdinal(name, r.Low) >= 0 && string.CompareOrdinal(name, r.High) < 0;
            return name.ToLowerInvariant().Contains(q, StringComparison.Ordinal);
        }

        // Sorted by RelevanceScore ascending, and then by message count within equal scores.
        return snapshot
            .Where(c => c.Email.Contains(q, StringComparison.OrdinalIgnoreCase) || NameMatches(c))
            .OrderBy(c => RelevanceScore(c, q, normalized))
            .ThenByDescending(c => c.MessageCount)
            .Take(limit)
            .Select(ToSuggestion)
            .ToList();
    }

    public string? CachedDisplayName(string email)
    {
        // Null or blank input returns null without taking the lock.
        var key = StringNormalizer.NormalizeEmail(email ?? string.Empty);
        if (key.Length == 0) return null;
        lock (_lock)
            return _nameByEmail.TryGetValue(key, out var name) ? name : null;
    }

    public bool HasSentTo(string email)
    {
        var key = StringNormalizer.NormalizeEmail(email ?? string.Empty);
        if (key.Length == 0) return false;
        lock (_lock)
            return _sentTo.Contains(key);
    }

    // 연동된 내 메일함 — 로컬 계정(UserManager)에서 이미 정규화된 연동 주소를 읽습니다
    // (#4-i 과제 1).
    public IReadOnlyList<string> OwnMailboxes => _users?.FetchLinkedEmails() ?? Array.Empty<string>();

    /// <summary>
    /// All lookups happen under one lock, so every name comes from the same build. Unknown or blank
    /// addresses are left out, and keys are the normalized addresses.
    /// </summary>
    public IReadOnlyDictionary<string, string> DisplayNames(IEnumerable<string> emails)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        lock (_lock)
        {
            foreach (var raw in emails)
            {
                var key = StringNormalizer.NormalizeEmail(raw ?? string.Empty);
                if (key.Length != 0 && _nameByEmail.TryGetValue(key, out var name))
                    result[key] = name;
            }
        }
        return result;
    }

    /// <summary>
    /// Lower scores mean more relevant. Example for query "park": the name "Park Jisoo" scores 0,
    /// the unnamed address parkj@x scores 1, the name "Jiwon Park" scores 2, and xpark@y scores 3.
    /// When a range applies, named contacts score 0 and unnamed ones score 3.
    /// </summary>
    private static int RelevanceScore(ContactRecord c, string query, string originalQuery)
    {
        var nameLower = c.DisplayName?.ToLowerInvariant() ?? string.Empty;
        var localLower = c.Email.Split('@')[0].ToLowerInvariant();
        if (KoreanSearch.ChosungRange(originalQuery).HasValue)
            return nameLower.Length > 0 ? 0 : 3;
        if (nameLower.Length > 0 && nameLower.StartsWith(query, StringComparison.Ordinal)) return 0;
        if (localLower.StartsWith(query, StringComparison.Ordinal)) return 1;
        if (nameLower.Length > 0 && nameLower.Contains(query, StringComparison.Ordinal)) return 2;
        if (c.Email.ToLowerInvariant().Contains(query, StringComparison.Ordinal)) return 3;
        return 9;
    }

    private static ContactSuggestion ToSuggestion(ContactRecord c) => new(c.Email, c.DisplayName, c.MessageCount);

    /// <summary>로그아웃: 연락처 캐시를 비움(false 사용자 존재). 구축 경로의 읽기도 `lock (_lock)`라 구분이 필요 없으니 범위 구분 없음;
    /// 구축 중 낡은 결과는 세대 비교로 버립니다.</summary>
    public void ResetForLogout(LogoutResetScope scope)
    {
        int count;
        lock (_lock)
        {
            // The increment happens under the lock that the build's generation check also holds.
            Interlocked.Increment(ref _resetGeneration);
            count = _byFrequency.Count;
            _byFrequency = Array.Empty<ContactRecord>();
            _nameByEmail = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            _sentTo = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Clearing the flag lets non-forced builds and EnsureBuildScheduled run again for the
            // next account.
            _hasBuiltOnce = false;
        }
        Log.Information("[ContactDirectory] 연락처 캐시 비움 — 계정이 떠남 scope={Scope} 연락처 {Count}명", scope.ToString(), count);
    }

    /// <summary>
    /// Disposing stops rebuilds driven by sync events. A build already running is not cancelled.
    /// </summary>
    public void Dispose() => _syncSub?.Dispose();
}

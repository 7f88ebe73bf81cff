/*
 * Builds diagnostic bundles on its own, on the device, for two triggers: a crash recovered from
 * the previous session, and one error code repeating during the session. After login,
 * OnLoginCompletedAsync waits for the user tag, records it in the user scope, tries the crash
 * bundle, and then starts a one-minute timer that calls CheckErrorStormsAsync. Both paths share
 * the ledger file in the reports folder, and the _gate semaphore serialises them so each read, add
 * and write of the ledger finishes before the next begins. MakeAsync composes and saves the zip,
 * appends a ledger entry and writes the pending mark that leads to the send card.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.AppStatus.Diagnostics;

// 문제가 났을 때 이 사람의 진단 묶음을 자동으로 만든다 — 크래시·같은 오류 반복.
// - **크래시**: 이 사람의 직전 세션이 죽었으면(`CrashReporter.LastRecoveredCrash`) 한 건. 크래시
//   기준 시각은 *이번 시작*이 아니라 *그때*다.
// - **같은 오류 반복**: 접속 중에 10분 창 안에 같은 ErrorCode 가 5건 쌓이면 그 코드로 한 건.
//
// 양쪽 다 같은 안전장치 — 만드는 건 *로컬*에서 끝낸다.
// - *이 사람* 것만: 크래시는 사용자 표식 대조, 오류 링은 이번 접속의 사용자 표식 범위부터의 것만 센다.
// - 하루 최대 3건: 기록부(`auto-bundles.json`)의 하루 건수.
// - 보내기는 카드의 [보내기] 를 누를 때만.
public sealed class DiagnosticAutoBundler : IDisposable
{
    public const string LedgerFileName = "auto-bundles.json";
    public const int StormThreshold = 5;
    public const int MaxAutoBundlesPerDay = 3;

    public static readonly TimeSpan MaxCrashAge = TimeSpan.FromDays(7);
    public static readonly TimeSpan StormWindow = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan StormCheckInterval = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Storm checks read only the last two hours of the error ring, and the user scope start can
    /// shorten that further.
    /// </summary>
    private static readonly TimeSpan StormLookback = TimeSpan.FromHours(2);

    /// <summary>
    /// The ledger retention span comes from RetentionPolicy under the "device.diagnostic_auto"
    /// name, with 30 days passed in; older entries are dropped both on load and on save.
    /// </summary>
    private static readonly TimeSpan LedgerKeep = RetentionPolicy.Keep("device.diagnostic_auto", TimeSpan.FromDays(30));

    private static readonly int LedgerMaxEntries = RetentionPolicy.Count("device.diagnostic_auto", 200);
    /// <summary>
    /// A ledger file larger than 256 KiB is not parsed and is treated as empty.
    /// </summary>
    private const int LedgerMaxBytes = 262_144;

    // 같은 오류 반복에 앱 로그·망 관측(`NetworkOffline` 등)·사용자 흐름(`SessionRestored`)·동기화 끊김 코드는
    // 일감이 아니다 — 망이 흔들리는 날 안내가 뜨지 않게 뺀다.
    private static readonly HashSet<string> StormIgnoredCodes = new(StringComparer.Ordinal)
    {
        ErrorCodes.Wire(ErrorCode.NetworkOffline),
        ErrorCodes.Wire(ErrorCode.NetworkOnline),
        ErrorCodes.Wire(ErrorCode.NetworkFlapping),
        ErrorCodes.Wire(ErrorCode.SessionRestored),
        ErrorCodes.Wire(ErrorCode.SyncDisconnected),
        ErrorCodes.Wire(ErrorCode.AppLog)
    };

    /// <summary>
    /// Only entries whose day has the yyyy-MM-dd shape produced by DayKey survive loading.
    /// </summary>
    private static readonly Regex DayRx = new(@"^\d{4}-\d{2}-\d{2}$", RegexOptions.CultureInvariant);

    private readonly string _logDir;
    private readonly string _reportsDir;
    private readonly Func<DiagnosticStateSnapshot?> _stateFactory;
    private readonly Func<DateTimeOffset> _clock;
    private readonly Func<DateTime, DateTime, IReadOnlyList<RecentErrorEntry>> _errors;
    private readonly Func<CrashReporter.RecoveredCrash?> _crash;
    private readonly TimeSpan _tagWait;
    /// <summary>
    /// Supplies the UTC time from which the error ring counts as this user's; storm checks never
    /// count errors before it.
    /// </summary>
    private readonly DiagnosticUserScope _scope;
    /// <summary>
    /// Serialises crash and storm bundling so the load, add and save steps on the ledger never
    /// interleave. _sync separately guards the timer, the tag provider and the noted set.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Log marks already written, so a skip repeated every minute is logged once per day, reason
    /// and code.
    /// </summary>
    private readonly HashSet<string> _noted = new(StringComparer.Ordinal);
    /// <summary>
    /// Once set, later crash calls in this process return Handled without reading the ledger again.
    /// The NoUserTag and OtherUser skips leave it unset so a later login can still bundle.
    /// </summary>
    private bool _crashDone;
    /// <summary>
    /// The last reason|tag pair logged by SkipCrash; the same pair is not logged twice in a row.
    /// </summary>
    private string? _crashSkipNoted;
    private Timer? _stormTimer;
    private Func<string?>? _tagProvider;
    /// <summary>
    /// 1 while a storm tick runs; a timer tick that fires during a long compose exits at once
    /// instead of overlapping.
    /// </summary>
    private int _stormTicking;
    private bool _disposed;

    /// <summary>
    /// Wires the production sources: the app-data logs folder, the default reports folder, the
    /// local clock, the shared error ring, the last recovered crash, a five-second tag wait and the
    /// shared user scope.
    /// </summary>
    public DiagnosticAutoBundler(IServiceProvider services)
        : this(
            Path.Combine(AppDataFolder.Root, "logs"),
            DiagnosticBundleBuilder.DefaultReportsDirectory,
            () => new DiagnosticStateSnapshot(services, SafeScreen()),
            () => DateTimeOffset.Now,
            AppErrorObservability.SnapshotRecentErrors,
            () => CrashReporter.LastRecoveredCrash,
            TimeSpan.FromSeconds(5),
            DiagnosticUserScope.Shared)
    {
    }

    /// <summary>
    /// Every source is a delegate, so the clock, the error ring and the crash record can be
    /// replaced without touching files other than the two folders.
    /// </summary>
    internal DiagnosticAutoBundler(
        string logDir,
        string reportsDir,
        Func<DiagnosticStateSnapshot?> stateFactory,
        Func<DateTimeOffset> clock,
        Func<DateTime, DateTime, IReadOnlyList<RecentErrorEntry>> errors,
        Func<CrashReporter.RecoveredCrash?> crash,
        TimeSpan tagWait,
        DiagnosticUserScope? userScope = null)
    {
        _logDir = logDir;
        _reportsDir = reportsDir;
        _stateFactory = stateFactory;
        _clock = clock;
        _errors = errors;
        _crash = crash;
        _tagWait = tagWait;
        _scope = userScope ?? new DiagnosticUserScope(null);
    }

    // 로그인 뒤 1회 — 사용자 표식이 비동기로 채워지니 잠깐 기다린다. 크래시 만들기를 끝낸 *다음*
    // 같은 오류 반복 지켜보기를 시작한다.
    public async Task<DiagnosticAutoResult> OnLoginCompletedAsync(Func<string?> tagProvider, CancellationToken ct = default)
    {
        var tag = await WaitTagAsync(tagProvider, ct).ConfigureAwait(false);
        // The scope sees the tag before the crash check and the storm watch begin, so the first
        // storm tick already counts from this login's scope start.
        _scope.Observe(tag, _clock().UtcDateTime);
        var result = await BundleRecoveredCrashAsync(tag, ct).ConfigureAwait(false);
        StartStormWatch(tagProvider);
        return result;
    }

    /// <summary>
    /// Reads the tag up to four times, with a _tagWait delay after each empty read, the fourth
    /// included. With the five-second default, a tag that never appears costs about 20 seconds. A
    /// zero or negative wait gives a single read. Cancellation during a delay ends the call with
    /// OperationCanceledException.
    /// </summary>
    private async Task<string?> WaitTagAsync(Func<string?> provider, CancellationToken ct)
    {
        string? tag = null;
        for (var attempt = 0; attempt < 4 && !ct.IsCancellationRequested; attempt++)
        {
            tag = SafeTag(provider);
            if (tag != null || _tagWait <= TimeSpan.Zero) break;
            await Task.Delay(_tagWait, ct).ConfigureAwait(false);
        }
        return tag;
    }

    public async Task<DiagnosticAutoResult> BundleRecoveredCrashAsync(string? userTag, CancellationToken ct = default)
    {
        var crash = SafeCrash();
        if (crash is null)
            return new DiagnosticAutoResult(DiagnosticReportOrigin.Crash, DiagnosticAutoDecision.NoCrash, null, null);

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The check runs inside the gate, so two concurrent calls for the same crash cannot
            // both reach MakeAsync.
            if (_crashDone)
                return new DiagnosticAutoResult(DiagnosticReportOrigin.Crash, DiagnosticAutoDecision.Handled, null, null);

            var now = _clock();
            // The stored crash time is taken as UTC and shifted to the clock's offset so the age
            // test subtracts like values. The key is the UTC millisecond text from Iso, and it
            // keeps the same value whatever the local offset.
            var at = new DateTimeOffset(DateTime.SpecifyKind(crash.CrashedAtUtc, DateTimeKind.Utc)).ToOffset(now.Offset);
            var key = Iso(at);
            // A crash more than seven days old is never bundled, and _crashDone stops later logins
            // from checking it again.
            if (now - at > MaxCrashAge)
            {
                _crashDone = true;
                return SkipCrash(DiagnosticAutoDecision.TooOld, "too_old", key, userTag);
            }

            if (crash.UserTag is null)
            {
                _crashDone = true;
                return SkipCrash(DiagnosticAutoDecision.NoCrashUserTag, "no_crash_user_tag", key, userTag);
            }

            if (string.IsNullOrEmpty(userTag))
            {
                // 아직 사용자 표식이 없다(부팅 직후 안 읽힘) — 표식이 있는 로그인을 기다렸다가 한다.
                return SkipCrash(DiagnosticAutoDecision.NoUserTag, "no_user_tag", key, userTag);
            }

            if (!string.Equals(crash.UserTag, userTag, StringComparison.Ordinal))
                return SkipCrash(DiagnosticAutoDecision.OtherUser, "other_user", key, userTag);

            // A ledger entry of kind "crash" with the same key means an earlier run already made
            // this bundle, possibly before a restart.
            var ledger = LoadLedger(now);
            if (ledger.Any(e => e.Kind == "crash" && e.Key == key))
            {
                _crashDone = true;
                return SkipCrash(DiagnosticAutoDecision.AlreadyMade, "already_made", key, userTag);
            }

            var day = DayKey(now);
            // The cap counts every ledger entry for today's local day, crash and storm alike. With
            // three storm bundles already made today, the crash is skipped for good in this
            // process.
            if (ledger.Count(e => e.Day == day) >= MaxAutoBundlesPerDay)
            {
                _crashDone = true;
                return SkipCrash(DiagnosticAutoDecision.DailyCap, "daily_cap", key, userTag);
            }

            // Set before composing, so a failed compose or save is not retried in this process;
            // the ledger is written only on success.
            _crashDone = true;
            return await MakeAsync(
                DiagnosticReportOrigin.Crash, null, at, userTag, "auto_crash", ledger, now,
                kind: "crash", key, $"크래시={key} · 종류={crash.Type}", ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private DiagnosticAutoResult SkipCrash(DiagnosticAutoDecision decision, string reason, string crashKey, string? userTag)
    {
        // The note includes the tag, so a skip followed by another login with a different tag logs
        // again.
        var note = reason + "|" + (userTag ?? "-");
        if (!string.Equals(note, _crashSkipNoted, StringComparison.Ordinal))
        {
            _crashSkipNoted = note;
            Log.Information(
                "[문제 보고] 자동 묶음 건너뜀 — 종류=crash · 사유={Reason} · 크래시={At} · 지금 사용자 표식 {HasTag}",
                reason, crashKey, string.IsNullOrEmpty(userTag) ? "없음" : "있음");
        }
        return new DiagnosticAutoResult(DiagnosticReportOrigin.Crash, decision, null, null);
    }

    // ─── 같은 오류 반복 지켜보기 ─────────────────────────────────────────────────────
    public void StartStormWatch(Func<string?> tagProvider)
    {
        lock (_sync)
        {
            // The provider is replaced even when the timer already runs, so each tick reads the
            // tag from the latest login.
            _tagProvider = tagProvider;
            // The disposed check under the same lock as Dispose keeps a late login from starting a
            // timer after disposal.
            if (_stormTimer != null || _disposed) return;
            // 백그라운드 전용 흐름이라 ExecutionContext(AsyncLocal)가 새지 않게 표시.
            if (ExecutionContext.IsFlowSuppressed())
            {
                // The first tick comes one interval after the start, then one every minute. The
                // returned task is discarded, so StormTickAsync catches its own exceptions.
                _stormTimer = new Timer(_ => _ = StormTickAsync(), null, StormCheckInterval, StormCheckInterval);
            }
            else
            {
                using (ExecutionContext.SuppressFlow())
                    _stormTimer = new Timer(_ => _ = StormTickAsync(), null, StormCheckInterval, StormCheckInterval);
            }
        }
        Log.Debug("[문제 보고] 같은 오류 반복 지켜보기 시작 — {Threshold}번/{Window}분 · 하루 {Cap}개까지 · 기기에만",
            StormThreshold, (int)StormWindow.TotalMinutes, MaxAutoBundlesPerDay);
    }

    private async Task StormTickAsync()
    {
        // Exchange returns the previous value, so only the caller that turns 0 into 1 goes on; the
        // finally block puts it back to 0.
        if (Interlocked.Exchange(ref _stormTicking, 1) == 1) return;
        try
        {
            Func<string?>? provider;
            lock (_sync) provider = _tagProvider;
            // The tag is read again on every tick, so a change of user moves the scope start
            // through Observe.
            await CheckErrorStormsAsync(provider is null ? null : SafeTag(provider)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 같은 오류 반복 확인 실패 — {Error}", ex.GetType().Name);
        }
        finally
        {
            Interlocked.Exchange(ref _stormTicking, 0);
        }
    }

    public async Task<IReadOnlyList<DiagnosticAutoResult>> CheckErrorStormsAsync(string? userTag, CancellationToken ct = default)
    {
        var now = _clock();
        var nowUtc = now.UtcDateTime;
        var from = nowUtc - StormLookback;

        // 오류 링은 이 PC(계정 공용) 것이라, 표식이 바뀐 지점 앞건은 다른 사람 것을
        // 이 사람 묶음으로 묶지 않게 잘라낸다.
        var scopeStart = _scope.Observe(userTag, nowUtc);
        // The later of the two-hour lookback and the scope start bounds the read. The snapshot is
        // filtered again by from below, so entries the source returns from before it are not
        // counted either.
        if (scopeStart > from) from = scopeStart;

        IReadOnlyList<RecentErrorEntry> snapshot;
        try { snapshot = _errors(from, nowUtc); }
        catch (Exception ex)
        {
            Log.Debug("[문제 보고] 오류 링을 못 읽음 — {Error}", ex.GetType().Name);
            return Array.Empty<DiagnosticAutoResult>();
        }

        var storms = FindStorms(snapshot.Where(e => e.AtUtc >= from), StormThreshold, StormWindow);
        if (storms.Count == 0) return Array.Empty<DiagnosticAutoResult>();

        var day = DayKey(now);
        var results = new List<DiagnosticAutoResult>();

        // With no tag there is no user to check against, so each storm only gets a NoUserTag
        // result and one log per day and code; the ledger is not touched.
        if (string.IsNullOrEmpty(userTag))
        {
            foreach (var storm in storms)
            {
                NoteOnce(day + "|no_user_tag|" + storm.Code, () => Log.Information(
                    "[문제 보고] 자동 묶음 건너뜀 — 종류=error_storm · 코드={Code} · {Count}번/{Window}분 · 사유=no_user_tag(같은 사용자를 확인할 수 없다)",
                    storm.Code, storm.Count, (int)StormWindow.TotalMinutes));
                results.Add(new DiagnosticAutoResult(DiagnosticReportOrigin.ErrorStorm, DiagnosticAutoDecision.NoUserTag, null, storm.Code));
            }
            return results;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            foreach (var storm in storms)
            {
                // Reloaded for each storm, so a bundle made earlier in this loop counts toward the
                // daily cap and the duplicate check.
                var ledger = LoadLedger(now);
                var firstAt = new DateTimeOffset(DateTime.SpecifyKind(storm.FirstAtUtc, DateTimeKind.Utc)).ToOffset(now.Offset);
                // A code counts as already handled if it was bundled today, or if its entry is no
                // older than this storm's first error. The second test covers a storm that started
                // before local midnight and is seen again after it.
                if (ledger.Any(e => e.Kind == "error_storm" && e.Key == storm.Code && (e.Day == day || e.At >= firstAt)))
                {
                    NoteOnce(day + "|already_made|" + storm.Code, () => Log.Debug(
                        "[문제 보고] 자동 묶음 건너뜀 — 종류=error_storm · 코드={Code} · 사유=already_made(오늘 이미)", storm.Code));
                    results.Add(new DiagnosticAutoResult(DiagnosticReportOrigin.ErrorStorm, DiagnosticAutoDecision.AlreadyMade, null, storm.Code));
                    continue;
                }

                if (ledger.Count(e => e.Day == day) >= MaxAutoBundlesPerDay)
                {
                    NoteOnce(day + "|daily_cap|" + storm.Code, () => Log.Information(
                        "[문제 보고] 자동 묶음 건너뜀 — 종류=error_storm · 코드={Code} · {Count}번/{Window}분 · 사유=daily_cap(오늘 {Cap}개)",
                        storm.Code, storm.Count, (int)StormWindow.TotalMinutes, MaxAutoBundlesPerDay));
                    results.Add(new DiagnosticAutoResult(DiagnosticReportOrigin.ErrorStorm, DiagnosticAutoDecision.DailyCap, null, storm.Code));
                    continue;
                }

                results.Add(await MakeAsync(
                    DiagnosticReportOrigin.ErrorStorm, storm.Code, firstAt, userTag, "auto_error_storm", ledger, now,
                    kind: "error_storm", key: storm.Code, detail: $"코드={storm.Code} · {storm.Count}번/{(int)StormWindow.TotalMinutes}분", ct).ConfigureAwait(false));
            }
        }
        finally
        {
            _gate.Release();
        }
        return results;
    }

    // 코드마다 [at, at+window] 창 안에 threshold건 이상인 첫 창을 찾으면 그 시각에서 멈춘다.
    internal static IReadOnlyList<DiagnosticErrorStorm> FindStorms(IEnumerable<RecentErrorEntry> errors, int threshold, TimeSpan window)
    {
        var result = new List<DiagnosticErrorStorm>();
        if (threshold < 1) return result;
        foreach (var group in errors
                     .Where(e => e is { Code.Length: > 0 and <= 96 } && !StormIgnoredCodes.Contains(e.Code))
                     .GroupBy(e => e.Code, StringComparer.Ordinal))
        {
            var times = group.Select(e => e.AtUtc).OrderBy(t => t).ToList();
            // Slides over the sorted times, comparing each time with the one threshold-1 places
            // later. Example with threshold 5 and window 10 minutes, times at minutes 0, 2, 3, 4,
            // 9, 11: at i=0 the fifth time is 9, and 9-0 ≤ 10, so the storm starts at 0.
            for (var i = 0; i + threshold - 1 < times.Count; i++)
            {
                if (times[i + threshold - 1] - times[i] <= window)
                {
                    var start = times[i];
                    // Count takes every time from the start up to start+window, not just
                    // threshold. In the example that is 0, 2, 3, 4 and 9, which is 5, and minute
                    // 11 is left out.
                    result.Add(new DiagnosticErrorStorm(group.Key, start, times.Skip(i).TakeWhile(t => t - start <= window).Count()));
                    break;
                }
            }
        }
        return result.OrderBy(s => s.FirstAtUtc).ThenBy(s => s.Code, StringComparer.Ordinal).ToList();
    }

    private async Task<DiagnosticAutoResult> MakeAsync(
        DiagnosticReportOrigin origin,
        string? code,
        DateTimeOffset incidentAt,
        string? userTag,
        string status,
        List<LedgerEntry> ledger,
        DateTimeOffset now,
        string kind,
        string key,
        string detail,
        CancellationToken ct)
    {
        // SafeState can give null, and the bundle is then built without state.
        var builder = new DiagnosticBundleBuilder(_logDir, _reportsDir, SafeState(), _clock);
        // Stays empty until Begin returns, so the failure paths below can tell whether a report id
        // exists.
        var reportId = string.Empty;
        try
        {
            reportId = builder.Begin(SafeScreen(), origin, code);
            builder.SetIncidentAt(incidentAt);
            // Auto bundles leave out detail lines, org proposal traces and attachments.
            var options = new DiagnosticBundleOptions
            {
                IncludeDetailLines = false,
                IncludeOrgProposalTraces = false,
                Attachments = null
            };
            var draft = await builder.ComposeAsync(options, ct).ConfigureAwait(false);
            var save = builder.Save(draft);
            if (save.Status != DiagnosticBundleStatus.Ok)
            {
                // Only a ComposeFailed status from the builder maps to ComposeFailed; every other
                // non-Ok status becomes WriteFailed. No ledger entry is written, so a storm still
                // inside the window is tried again on the next tick.
                var saveFailed = save.Status == DiagnosticBundleStatus.ComposeFailed
                    ? DiagnosticAutoDecision.ComposeFailed
                    : DiagnosticAutoDecision.WriteFailed;
                Log.Warning("[문제 보고] 자동 묶음 실패 — 종류={Origin} · report={Report} · 결과={Status} · {Error}",
                    DiagnosticBundleBuilder.OriginWire(origin), reportId, save.Status.ToString(), save.ErrorType ?? "-");
                return new DiagnosticAutoResult(origin, saveFailed, reportId, code);
            }

            // The entry is added to the caller's list and the whole list is saved, so the list
            // loaded at the start of this bundle is what gets written.
            ledger.Add(new LedgerEntry(kind, key, DayKey(now), reportId, now));
            SaveLedger(ledger, now);

            // A bundle is Made only when the pending mark is written; without it the user is
            // never asked, and the result is MarkFailed though the zip and ledger entry remain.
            var marked = new DiagnosticPendingReports(_reportsDir).MarkAuto(reportId, userTag, status);
            Log.Information("[문제 보고] 자동 묶음 만듦 — 종류={Origin} · report={Report} · 기준 시각={Incident} · {Detail} · 크기={Bytes}B · 기기에만{Marked}",
                DiagnosticBundleBuilder.OriginWire(origin), reportId, Iso(builder.IncidentAt), detail, save.ZipBytes,
                marked ? "(보내기는 카드의 [보내기] 를 누를 때만)" : " · 다음에 물을 표시를 못 써 카드가 뜨지 않는다");
            return new DiagnosticAutoResult(origin, marked ? DiagnosticAutoDecision.Made : DiagnosticAutoDecision.MarkFailed, reportId, code);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 자동 묶음 실패 — 종류={Origin} · report={Report} · {Error}",
                DiagnosticBundleBuilder.OriginWire(origin), reportId.Length == 0 ? "-" : reportId, ex.GetType().Name);
            return new DiagnosticAutoResult(origin, DiagnosticAutoDecision.ComposeFailed, reportId.Length == 0 ? null : reportId, code);
        }
    }

    // ─── 기록부(auto-bundles.json) ──────────────────────────────────────────────────
    private string LedgerPath => Path.Combine(_reportsDir, LedgerFileName);

    private List<LedgerEntry> LoadLedger(DateTimeOffset now)
    {
        var result = new List<LedgerEntry>();
        var path = LedgerPath;
        try
        {
            // A missing file, a non-object root or a missing entries array all give an empty
            // ledger, and the caps then start from zero.
            if (!File.Exists(path)) return result;
            if (new FileInfo(path).Length > LedgerMaxBytes)
            {
                Log.Warning("[문제 보고] 자동 묶음 기록부가 너무 커서 비우고 다시 시작 — {Bytes}B", new FileInfo(path).Length);
                return result;
            }
            if (JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8)) is not JsonObject root
                || root["entries"] is not JsonArray entries) return result;
            foreach (var node in entries)
            {
                if (node is not JsonObject item) continue;
                var kind = Str(item, "kind");
                var key = Str(item, "key");
                var day = Str(item, "day");
                var report = Str(item, "report");
                // An entry is kept only if it has a known kind, a key of 1 to 96 characters, a
                // well-formed day, a report id that IsReportId accepts and a parsable time.
                // Invalid entries are skipped one by one, and the rest of the file still loads.
                if (kind is not ("crash" or "error_storm") || key is not { Length: > 0 and <= 96 }
                    || day is null || !DayRx.IsMatch(day) || !DiagnosticBundleBuilder.IsReportId(report)) continue;
                // AssumeUniversal treats a time without an offset as UTC; the times written by Iso
                // carry a Z suffix.
                if (!DateTimeOffset.TryParse(Str(item, "at"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)) continue;
                if (now - at > LedgerKeep) continue;
                result.Add(new LedgerEntry(kind, key, day, report!, at));
            }
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 자동 묶음 기록부를 못 읽음 — {Error} (빈 기록부로)", ex.GetType().Name);
            // Any read or parse error throws away the partly filled list, so a half-read ledger is
            // never used.
            result.Clear();
        }
        return result;
    }

    private void SaveLedger(List<LedgerEntry> entries, DateTimeOffset now)
    {
        var path = LedgerPath;
        var tempPath = path + ".tmp";
        try
        {
            Directory.CreateDirectory(_reportsDir);
            // Keeps entries inside the retention span, takes the newest LedgerMaxEntries of them,
            // then writes them back oldest first.
            var trimmed = entries
                .Where(e => now - e.At <= LedgerKeep)
                .OrderByDescending(e => e.At)
                .Take(LedgerMaxEntries)
                .OrderBy(e => e.At)
                .ToList();
            var array = new JsonArray();
            foreach (var e in trimmed)
            {
                array.Add(new JsonObject
                {
                    ["kind"] = e.Kind, ["key"] = e.Key, ["day"] = e.Day, ["report"] = e.ReportId, ["at"] = Iso(e.At)
                });
            }
            // The schema field is written but LoadLedger does not read it.
            var json = new JsonObject { ["schema"] = 1, ["entries"] = array }.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
            // Writes to a .tmp file and then moves it over the ledger, so a crash during the write
            // leaves the old file in one piece. UTF-8 without a BOM.
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Warning("[문제 보고] 자동 묶음 기록부를 못 씀 — {Error}", ex.GetType().Name);
            // On failure only the temp file is removed; the earlier ledger stays as it was.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch (Exception cleanupEx) { Log.Debug("[문제 보고] 기록부 임시 파일을 못 지움 — {Error}", cleanupEx.GetType().Name); }
        }
    }

    private void NoteOnce(string mark, Action log)
    {
        lock (_sync)
        {
            if (!_noted.Add(mark)) return;
            // Caps memory at 500 marks. On overflow the set is cleared and keeps only the current
            // mark, so earlier skips can be logged once more.
            if (_noted.Count > 500) { _noted.Clear(); _noted.Add(mark); }
        }
        // The log call runs outside the lock.
        log();
    }

    /// <summary>
    /// The day comes from the clock's own offset, so the daily cap resets at local midnight, not
    /// UTC midnight.
    /// </summary>
    private static string DayKey(DateTimeOffset at) => at.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Always UTC with milliseconds and a Z suffix; crash keys and ledger times use this form.
    /// </summary>
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static string? SafeTag(Func<string?> provider)
    {
        try
        {
            var value = provider();
            // An empty tag is returned as null, so callers treat it the same as a missing tag.
            return string.IsNullOrEmpty(value) ? null : value;
        }
        catch (Exception ex)
        {
            Log.Debug("[문제 보고] 사용자 표식을 못 읽음 — {Error}", ex.GetType().Name);
            return null;
        }
    }

    private CrashReporter.RecoveredCrash? SafeCrash()
    {
        try { return _crash(); }
        catch (Exception ex)
        {
            Log.Debug("[문제 보고] 직전 크래시 기록을 못 읽음 — {Error}", ex.GetType().Name);
            return null;
        }
    }

    private DiagnosticStateSnapshot? SafeState()
    {
        try { return _stateFactory(); }
        catch (Exception ex)
        {
            Log.Debug("[문제 보고] 상태 수집기를 못 만듦 — {Error} (state 없이 묶는다)", ex.GetType().Name);
            return null;
        }
    }

    private static string SafeScreen()
    {
        try
        {
            var screen = TelemetryRuntime.CurrentScreenName;
            // Falls back to "-" when the screen name is empty or reading it throws.
            return string.IsNullOrEmpty(screen) ? "-" : screen;
        }
        catch { return "-"; }
    }

    /// <summary>
    /// Disposing stops the timer from scheduling new ticks.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _stormTimer?.Dispose();
            _stormTimer = null;
        }
    }

    private sealed record LedgerEntry(string Kind, string Key, string Day, string ReportId, DateTimeOffset At);

    private static string? Str(JsonObject obj, string key) =>
        obj[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}

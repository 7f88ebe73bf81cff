using System.Reactive.Linq;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.Manager.Auth;
using Lanrera.Windows.Models;
using Serilog;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// 사람이 달력을 열 필요 없이 연동 계정의 일정을 주기적으로 동기화한다.
/// 전송(Google REST · Outlook Graph)과 인증은 bridge 가 계정의 provider 로 가른다.
/// 오프라인이면 그 회는 건너뛴다.
/// </summary>
public sealed partial class CalendarBackgroundScheduler : IDisposable
{
    /// <summary>주기.</summary>
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    /// <summary>앱이 막 올랐을 때의 첫 회까지의 지연.</summary>
    internal static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(15);

    /// <summary>직전 회 직후에는 강제가 아닌 당김이 곧바로 또 달리지 않게 한다.</summary>
    internal static readonly TimeSpan KickMinGap = TimeSpan.FromMinutes(2);

    private readonly GoogleCalendarBridge _bridge;
    private readonly CalendarNetworkMonitor _network;
    private readonly PendingOperationStore _pendingOps;
    private readonly RemindStore _store;
    private readonly ICalendarAccountDirectory _accounts;
    private readonly EventBus? _bus;
    private readonly Func<CachedCalendarState> _loadState;
    private readonly Action<IReadOnlyList<SidebarCalendarItem>> _saveCalendars;
    private int _started; // 0/1 — 주기 루프는 단 한 벌
    private int _running; // 0/1 — 두 회가 겹치지 않는다
    private int _rerunRequested; // 도는 회 중 들어온 강제 당김은 기억했다가 한 번 더 돈다
    private IDisposable? _linkSub;
    private long _lastPassTicks;
    private CancellationTokenSource? _cts; // Dispose 가 취소한다

    public CalendarBackgroundScheduler(GoogleCalendarBridge bridge, CalendarNetworkMonitor network,
        PendingOperationStore pendingOps, RemindStore store, ICalendarAccountDirectory accounts, EventBus? bus = null)
        : this(bridge, network, pendingOps, store, accounts, bus, LoadFromStateStore, SaveToStateStore) { }

    internal CalendarBackgroundScheduler(GoogleCalendarBridge bridge, CalendarNetworkMonitor network,
        PendingOperationStore pendingOps, RemindStore store, ICalendarAccountDirectory accounts,
        EventBus? bus, Func<CachedCalendarState> loadState, Action<IReadOnlyList<SidebarCalendarItem>> saveCalendars)
    {
        _bridge = bridge;
        _network = network;
        _pendingOps = pendingOps;
        _store = store;
        _accounts = accounts;
        _bus = bus;
        _loadState = loadState;
        _saveCalendars = saveCalendars;
    }

    /// <summary>앱 생명주기에서 한 번 켠다. 거듭 불러도 주기 루프는 한 벌이다.</summary>
    public void Start()
    {
        // Only the first caller gets past this point. Later calls return without creating a second
        // loop, token source or bus subscription.
        if (Interlocked.Exchange(ref _started, 1) == 1) return;

        try { _network.Start(); }
        catch (Exception ex)
        {
            // 네트워크 감시를 못 켜도 주기는 연결됨으로 보고 계속 돈다.
            Log.Debug("[CalendarBackground] 네트워크 감시 켜기 실패 kind={Kind} — 연결됨으로 보고 계속", ex.GetType().Name);
        }

        _cts = new CancellationTokenSource();

        // 계정 연동이 끝나면 곧바로 강제로 불러 간다.
        if (_bus != null)
        {
            _linkSub = _bus.On<EmailLinkCompleted>().Subscribe(_ => Kick("account_linked", force: true));
        }

        // The loop is not awaited. LoopAsync catches every exception itself, so a dropped task
        // cannot hide an error.
        _ = LoopAsync(_cts.Token);
        Log.Information("[CalendarBackground] 시작 — 첫 회 {First}s 뒤 · 이후 {Interval}분마다",
            (int)FirstDelay.TotalSeconds, (int)Interval.TotalMinutes);
    }

    /// <summary>
    /// 주기 사이에서도 최신 상태로 — 연결이 되돌아왔을 때 · 계정이 바뀌었을 때 곧바로 불러 간다.
    /// 강제가 아니면 직전 회 뒤 KickMinGap 안에서는 건너뛴다.
    /// </summary>
    public void Kick(string trigger, bool force = false)
    {
        if (Volatile.Read(ref _started) == 0)
        {
            Log.Debug("[CalendarBackground] 당김 건너뜀 reason=not_started trigger={Trigger}", trigger);
            return;
        }

        var last = Interlocked.Read(ref _lastPassTicks);
        // Zero means no pass has run yet, so the first kick is never throttled. Example: a pass at
        // 10:00:00 blocks an unforced kick at 10:01:30 but allows one at 10:02:00.
        if (!force && last != 0 && DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc) < KickMinGap)
        {
            Log.Debug("[CalendarBackground] 당김 건너뜀 reason=recent trigger={Trigger}", trigger);
            return;
        }

        // 이미 도는 회의 스냅숏으로는 막 들어온 계정을 쓸 수 없다 — 회가 끝난 뒤 한 번 더 부른다.
        if (force && Volatile.Read(ref _running) == 1)
        {
            Interlocked.Exchange(ref _rerunRequested, 1);
            Log.Debug("[CalendarBackground] 당김 — 도는 회가 끝나면 한 번 더 trigger={Trigger}", trigger);
            return;
        }

        // This is not awaited. The pass runs on its own and Kick returns at once. Before Start or
        // after Dispose, the token falls back to None.
        RunPassAsync(trigger, _cts?.Token ?? CancellationToken.None);
    }

    public void Dispose()
    {
        _linkSub?.Dispose();
        _linkSub = null;
        // Cancelling stops the loop's delay and any pass using this token. Pushes and deletes in
        // the replay ignore the token.
        try { _cts?.Cancel(); }
        catch (ObjectDisposedException)
        {
            // 두 번 끄면 이미 해제된 캔슬러에 닿는다 — 멎는 중이라 무해.
            Log.Debug("[CalendarBackground] 끄기 — 이미 해제된 취소 토큰(두 번 끔) · 무시");
        }
        _cts?.Dispose();
        _cts = null;
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(FirstDelay, ct);
            while (!ct.IsCancellationRequested)
            {
                await RunPassAsync("timer", ct);
                // The delay is measured from the end of a pass, so a slow pass pushes the next one
                // later instead of stacking passes.
                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            Log.Debug("[CalendarBackground] 주기 루프 끝 — 취소(앱 종료 · Dispose)");
        }
        catch (Exception ex)
        {
            // Any exception that is not a cancellation ends the loop for good. Kicks can still run
            // passes.
            Log.Error(ex, "[CalendarBackground] 주기 루프 중단 — 이번 실행 동안 백그라운드 동기화 없음");
        }
    }

    /// <summary>
    /// 한 회: ① 대기열의 쓰기 되갚기 ② 연동 계정 → 캘린더 → 구간 읽기 → 캐시 갱신.
    /// 반환값은 이 회가 어떻게 끝났는지의 라벨이다.
    /// </summary>
    internal async Task<string> RunPassAsync(string trigger, CancellationToken ct = default)
    {
        // Claims the single running slot atomically. A second caller gets "busy" without waiting,
        // so a timer pass and a kick never overlap.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            Log.Debug("[CalendarBackground] 건너뜀 reason=busy trigger={Trigger}", trigger);
            return "busy";
        }

        // The timestamp is taken before the offline and no-account exits, so even a pass that ends
        // early holds off unforced kicks for KickMinGap.
        Interlocked.Exchange(ref _lastPassTicks, DateTime.UtcNow.Ticks);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            if (!_network.IsConnected)
            {
                Log.Information("[CalendarBackground] 건너뜀 reason=offline trigger={Trigger}", trigger);
                return "offline";
            }

            // 갇혀 있던 쓰기(오프라인 중 저장 실패 → 대기열)를 되갚는다 — 달력 탭이 한 번도 안 열린 계정도 되갚아진다.
            await CalendarPendingReplay.ReplayAsync(_pendingOps, _bridge, _store, "background", ct);

            // Entries that are blank after trimming are dropped before any count, so a directory
            // holding only whitespace counts as no accounts.
            var accounts = (await _accounts.LinkedEmailsAsync(ct))
                .Select(a => a.Trim()).Where(a => a.Length > 0).ToList();
            if (accounts.Count == 0)
            {
                Log.Information("[CalendarBackground] 건너뜀 reason=no_accounts trigger={Trigger}", trigger);
                return "no_accounts";
            }

            // 연동 계정만. 연동이 풀린 계정의 캐시 달력은 버린다.
            var linked = accounts.Select(NormalizeAccount).ToHashSet(StringComparer.Ordinal);
            var state = _loadState();
            var visible = VisibleRemote(state.Calendars, state.Visibility, state.AccountVisibility)
                .Where(c => linked.Contains(NormalizeAccount(c.AccountEmail)))
                .ToList();
            var fromCache = visible.Count;

            // 캐시에 원격 달력이 하나도 없는 계정만 목록을 받아 메운다. 받은 목록은 캐시가 비어 있을 때만 저장한다.
            var cachedRemote = state.Calendars.Where(IsRemote).Select(c => NormalizeAccount(c.AccountEmail)).ToHashSet(StringComparer.Ordinal);
            // 사람이 권한설정에서 뺀 계정(Missing)은 건너뛴다 — 매 주기 재동의 팝업이 뜨지 않게. 모르는 상태는 묻는다.
            var missing = accounts
                .Where(a => !cachedRemote.Contains(NormalizeAccount(a)) && HasCalendarProvider(a) && !CalendarPermissionMissing(a))
                .ToList();
            var listSource = "cache";
            if (missing.Count > 0)
            {
                var fetched = await _bridge.FetchCalendarsAsync(missing, ct);
                // Fetched lists are saved only when the cache held no calendars at all. Otherwise
                // they feed this pass only and are fetched again next time.
                var savedAsFresh = fetched.Count > 0 && state.Calendars.Count == 0;
                if (savedAsFresh) _saveCalendars(fetched);
                visible.AddRange(VisibleRemote(fetched, state.Visibility, state.AccountVisibility));
                listSource = savedAsFresh ? "fetched_saved"
                    : fromCache > 0 ? "cache+fetched" : "fetched";
            }

            if (visible.Count == 0)
            {
                Log.Information("[CalendarBackground] 건너뜀 reason=no_remote_calendars accounts={Accounts} asked={Asked} trigger={Trigger}",
                    accounts.Count, missing.Count, trigger);
                return "no_remote_calendars";
            }

            var now = DateTime.UtcNow;
            // The window runs twelve months either side of now. Example: now 15 Mar gives 15 Mar
            // of last year to 15 Mar of next year.
            var changed = await _bridge.SyncEventsAsync(visible, now.AddMonths(-12), now.AddMonths(12), force: true, ct: ct);
            Log.Information("[CalendarBackground] 동기화 → calendars={Calendars} changed={Changed} list={List} trigger={Trigger} {Ms}ms",
                visible.Count, changed, listSource, trigger, sw.ElapsedMilliseconds);
            // 백그라운드에서 낸 바뀜도 알린다 — 구독하는 쪽이 보는 신호는 하나다.
            if (changed > 0) _bus?.Publish(new CalendarBackgroundSyncCompleted(changed));
            return "synced";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return "cancelled";
        }
        catch (Exception ex)
        {
            Log.Warning("[CalendarBackground] 동기화 실패 trigger={Trigger} kind={Kind} {Ms}ms — 다음 회에 다시",
                trigger, ex.GetType().Name, sw.ElapsedMilliseconds);
            return "failed";
        }
        finally
        {
            Volatile.Write(ref _running, 0);
            // 도는 회 중에 들어온 강제 당김이 있으면 한 번 더 돈다.
            if (Interlocked.Exchange(ref _rerunRequested, 0) == 1) RunPassAsync("rerun", ct);
        }
    }

    /// <summary>
    /// 원격 캘린더 중 보이는 것만(캘린더별 보임 · 계정별 보임 포함).
    /// </summary>
    internal static List<SidebarCalendarItem> VisibleRemote(
        IEnumerable<SidebarCalendarItem> calendars,
        IReadOnlyDictionary<string, bool> visibility,
        IReadOnlyDictionary<string, bool> accountVisibility)
        => calendars.Where(c => IsRemote(c)
                                && (!visibility.TryGetValue(c.Id, out var visible) || visible)
                                && (!accountVisibility.TryGetValue(NormalizeAccount(c.AccountEmail), out var accVisible) || accVisible))
            .ToList();

    private static bool IsRemote(SidebarCalendarItem c)
    {
        // A null provider counts as not remote. The comparison ignores case.
        var p = (c.Provider ?? "").ToLowerInvariant();
        return p == "google" || p == "outlook";
    }

    /// <summary>
    /// 달력 제공자(Google·Outlook)를 아는 계정인지 — 계정 설정의 제공자, 없으면 주소 도메인으로 판별한다.
    /// </summary>
    private bool HasCalendarProvider(string account)
    {
        string? raw = null;
        try { raw = _accounts.ProviderFor(account); } catch (Exception) { /* 모르는 계정 — 도메인으로 */ }
        return (CalendarProviderExtensions.Parse(raw) ?? CalendarProviderExtensions.Detect(account)) is not null;
    }

    /// <summary>
    /// 사람이 뺀 계정(Missing)인지. 상태 조회가 실패하면 막지 않는다.
    /// </summary>
    private static bool CalendarPermissionMissing(string account)
    {
        try { return FeaturePermissionGate.Shared.StateOf(account, AccountFeature.Calendar) == FeaturePermissionState.Missing; }
        catch (Exception ex)
        {
            Log.Debug("[CalendarBackground] 권한 상태 조회 실패 kind={Kind} — 묻는다", ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// A null email becomes an empty key, so such a calendar matches no linked account.
    /// </summary>
    private static string NormalizeAccount(string email) => (email ?? "").Trim().ToLowerInvariant();

    // 기본 생성자의 저장소 어댑터.
    private static CachedCalendarState LoadFromStateStore()
    {
        var store = new CalendarSidebarStateStore();
        return new CachedCalendarState(store.LoadCalendars(), store.LoadVisibility(), store.LoadAccountVisibility());
    }

    private static void SaveToStateStore(IReadOnlyList<SidebarCalendarItem> calendars)
        => new CalendarSidebarStateStore().SaveCalendars(calendars);
}

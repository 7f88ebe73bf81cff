/*
 * Loads reminder items for the visible month grid or week from every linked account plus the
 * signed-in user's own store, and deletes a chosen item locally and, for synced items, remotely. A
 * change to AnchorDate or IsWeekView, a background sync that changed something, or a direct call
 * all lead into RefreshAsync. RefreshAsync uses a generation counter so that only the newest load
 * replaces Items. _accountOf is rebuilt on every load that publishes, and DeleteItemAsync uses it
 * to know which account's store an item came from. AccountOf falls back to other rules for items
 * this screen never loaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Manager;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// 캘린더 화면 — 기준 날짜(<see cref="AnchorDate"/>)와 보기 범위(월·주)에 맞춰 연동 계정들의 일정을 읽고,
/// 고른 일정을 지우는 일을 맡는다. 백그라운드 동기화가 끝나면 다시 읽는다.
/// </summary>
public sealed partial class CalendarViewModel : ObservableObject
{
    private readonly SessionManager _session;
    private readonly CalendarEngine _engine;
    private readonly CalendarRepository _repository;
    /// <summary>
    /// Called on every Accounts() call, so accounts linked later are included in the next refresh.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _linkedEmails;
    private readonly Func<DateTime> _now;
    private readonly IUiTimer _nowLineTimer;

    /// <summary>일정 id → 그 일정을 읽어 온 계정(일정 자체에는 계정이 없다).</summary>
    private readonly Dictionary<string, string> _accountOf = new(StringComparer.Ordinal);
    /// <summary>
    /// Incremented by each RefreshAsync call; a load publishes its results only while its captured
    /// value still equals this field.
    /// </summary>
    private int _loadGen;

    public CalendarViewModel(SessionManager session, CalendarEngine engine, CalendarRepository repository,
        Func<IReadOnlyList<string>> linkedEmails, EventBus? bus, Func<DateTime>? now = null)
    {
        _session = session;
        _engine = engine;
        _repository = repository;
        _linkedEmails = linkedEmails;
        _bus = bus;
        _now = now ?? (() => DateTime.Now);
        // 지금 선은 시간이 흐르는 대로 내려간다.
        _nowLineTimer = UiTimer.Every(TimeSpan.FromMinutes(1), () => OnPropertyChanged(nameof(NowLineTop)));
        // Raising Items on every add, remove or clear lets bindings that read the whole collection
        // re-evaluate too, not only those that listen to CollectionChanged.
        Items.CollectionChanged += (_, _) => OnPropertyChanged(nameof(Items));
        PrevCommand = new RelayCommand(() => ShiftBy(-1));
        NextCommand = new RelayCommand(() => ShiftBy(1));
        // When the anchor is already today, the generated setter sees no change, so no refresh
        // runs.
        TodayCommand = new RelayCommand(() => AnchorDate = DateOnly.FromDateTime(DateTime.Today));
        bus?.On<CalendarBackgroundSyncCompleted>().Subscribe(e =>
        {
            // Only syncs that report changes trigger a reload. The reload is posted to the UI
            // thread because it mutates Items and bound properties.
            if (e.ChangedCount > 0) UiThread.Post(() => _ = RefreshAsync());
        });
    }

    /// <summary>보이는 범위의 일정.</summary>
    public ObservableCollection<RemindItem> Items { get; } = new();

    /// <summary>
    /// After the anchor changes, the generated setter raises these two properties and then calls
    /// OnAnchorDateChanged, which starts a refresh.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(MonthDates), nameof(AnchorLabel))]
    private DateOnly _anchorDate = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Switching scope also changes VisibleRange, so OnIsWeekViewChanged reloads the items.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMonthScope), nameof(IsWeekScope))]
    private bool _isWeekView;

    [ObservableProperty] private RemindItem? _selectedItem;
    [ObservableProperty] private bool _isLoading;

    public bool IsMonthScope => !IsWeekView;
    public bool IsWeekScope => IsWeekView;

    /// <summary>월 격자의 42일(일요일 시작 6주).</summary>
    public IReadOnlyList<DateOnly> MonthDates
    {
        get
        {
            var start = _engine.MonthGridStart(AnchorDate);
            // Builds a new list on every read: the engine's grid start, then one more day for each
            // cell.
            return Enumerable.Range(0, CalendarEngine.MonthGridCellCount).Select(start.AddDays).ToList();
        }
    }

    public IRelayCommand PrevCommand { get; }
    public IRelayCommand NextCommand { get; }
    public IRelayCommand TodayCommand { get; }

    public CalendarEngine GetEngine() => _engine;

    /// <summary>
    /// The task is discarded; RefreshAsync catches and logs its own load failures.
    /// </summary>
    partial void OnAnchorDateChanged(DateOnly value) => _ = RefreshAsync();
    partial void OnIsWeekViewChanged(bool value) => _ = RefreshAsync();

    public void ShowMonth() => IsWeekView = false;
    public void ShowWeek() => IsWeekView = true;

    /// <summary>보기 범위 단위(월 또는 주)로 기준 날짜를 옮긴다.</summary>
    public void ShiftBy(int steps) =>
        AnchorDate = IsWeekView ? AnchorDate.AddDays(7 * steps) : AnchorDate.AddMonths(steps);

    public void SelectItem(RemindItem? item) => SelectedItem = item;

    /// <summary>보이는 범위(월 격자 또는 주)의 일정을 모든 연동 계정에서 다시 읽는다.</summary>
    public async Task RefreshAsync()
    {
        // Claims a new generation before the first await, so any load still running becomes stale.
        var gen = ++_loadGen;
        // The range and account list are fixed at call time; later changes start their own
        // refresh.
        var (from, to) = VisibleRange();
        var accounts = Accounts();
        IsLoading = true;
        try
        {
            var loaded = new List<(string Account, RemindItem Item)>();
            foreach (var account in accounts)
            {
                // Accounts are read one after another. One failure jumps to the catch and leaves
                // the previous Items in place.
                var items = await _repository.GetItemsInRangeAsync(account, from, to);
                loaded.AddRange(items.Select(i => (account, i)));
            }
            // 늦게 끝난 예전 읽기는 새 범위를 덮지 않는다.
            if (gen != _loadGen) return;
            // Both are cleared together so that the id map describes exactly the items shown.
            _accountOf.Clear();
            Items.Clear();
            // Items from all accounts are merged by Date; OrderBy is stable, so items with the
            // same date keep their account order.
            foreach (var (account, item) in loaded.OrderBy(l => l.Item.Date))
            {
                // If two accounts return the same id, both items are shown but the map keeps the
                // later account.
                _accountOf[item.Id] = account;
                Items.Add(item);
            }
            // A selection survives a reload only if an item with the same id is still visible.
            if (SelectedItem is { } selected && !Items.Any(i => i.Id == selected.Id)) SelectedItem = null;
        }
        catch (Exception ex)
        {
            Log.Warning("[Calendar] 일정 읽기 실패 — {Kind} 계정 {N}개", ex.GetType().Name, accounts.Count);
        }
        finally
        {
            // Only the newest call clears the flag, so an older load that finishes late cannot
            // hide the spinner while a newer one runs.
            if (gen == _loadGen) IsLoading = false;
        }
    }

    /// <summary>
    /// 일정을 지운다 — 원격 일정이면 원격에서 먼저 지우고(실패하면 로컬도 두고 false), 로컬 저장소와 화면에서 뺀다.
    /// </summary>
    public async Task<bool> DeleteItemAsync(RemindItem item)
    {
        // With no resolvable account the item is not deleted anywhere, remotely or locally.
        var account = AccountOf(item);
        if (account is null)
        {
            Log.Warning("[Calendar] 일정 삭제 거절 reason=no_account id={Id}", item.Id);
            return false;
        }
        // Remote deletion is tried only for items with an external id and only when a bridge is
        // registered. Without a bridge the item is deleted locally only.
        if (!string.IsNullOrEmpty(item.ExternalEventId)
            && AppServices.Get<GoogleCalendarBridge>() is { } bridge
            && !await bridge.DeleteAsync(item, null))
        {
            Log.Warning("[Calendar] 원격 일정 삭제 실패 — 로컬 유지 id={Id}", item.Id);
            return false;
        }
        // Exceptions from the local delete are not caught here and reach the caller.
        await _repository.DeleteItemAsync(account, item.Id);
        // Matches by id rather than by instance, because the item passed in may not be the object
        // held in Items.
        var shown = Items.FirstOrDefault(i => i.Id == item.Id);
        if (shown is not null) Items.Remove(shown);
        _accountOf.Remove(item.Id);
        if (SelectedItem?.Id == item.Id) SelectedItem = null;
        Log.Information("[Calendar] 일정 삭제 id={Id} account={Account}", item.Id, ActionLog.Account(account));
        return true;
    }

    private string? AccountOf(RemindItem item)
    {
        if (_accountOf.TryGetValue(item.Id, out var account)) return account;
        // 화면에 읽은 적 없는 일정(예: 튜토리얼이 저장소에서 찾은 것)은 일정이 담은 계정, 없으면 하나뿐인 계정.
        var accounts = Accounts();
        // The account list is compared case-insensitively, but the item's own spelling of the
        // address is returned.
        if (!string.IsNullOrEmpty(item.EmailId) && accounts.Contains(item.EmailId, StringComparer.OrdinalIgnoreCase))
            return item.EmailId;
        // With several accounts and no match, the account is ambiguous, so null is returned.
        return accounts.Count == 1 ? accounts[0] : null;
    }

    /// <summary>연동 계정들, 그리고 로그인 사용자 자신의 저장소(첫 연동 전에 만든 일정이 거기 남는다).</summary>
    public IReadOnlyList<string> Accounts()
    {
        var linked = _linkedEmails();
        var own = _session.CurrentUserEmail;
        return string.IsNullOrEmpty(own) || linked.Contains(own, StringComparer.OrdinalIgnoreCase) ? linked : linked.Append(own).ToList();
    }

    private (DateTime From, DateTime To) VisibleRange()
    {
        if (!IsWeekView) return _engine.MonthGridRange(AnchorDate);
        var week = _engine.WeekDates(AnchorDate);
        // The week is covered from midnight of its first day to midnight after its last day, so
        // the whole last day is included.
        return (week[0].ToDateTime(TimeOnly.MinValue), week[^1].AddDays(1).ToDateTime(TimeOnly.MinValue));
    }
}

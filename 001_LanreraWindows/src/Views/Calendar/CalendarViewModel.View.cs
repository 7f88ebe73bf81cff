/*
 * Derives what the calendar screen draws from Items: the month cells, the week timeline's timed
 * and all-day layouts, and the inspector list, each rebuilt on every read from the items the
 * sidebar leaves visible and that pass Filter. The OnPropertyChanged override relays a change of a
 * source property to the computed properties that depend on it. Drag, resize, duplicate and delete
 * calls arrive from the view with an item id, which Find resolves. Changes then go through
 * UpdateAsync or CreateAsync, which check the read-only guard, write to _repository, start a
 * sidebar sync and refresh. Inspector editing runs from BeginInspectorEdit to
 * SaveInspectorEditAsync or CancelInspectorEditAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Core;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Manager.Notifications;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// 캘린더 화면의 나머지 — 스코프·필터 노브, 타임라인(주) 열, 월 격자 드래그(이동·늘이기·여러 날 만들기),
/// 타임라인 드래그 미리보기와 확정, 인스펙터 편집, id 로 부르는 일정 조작.
/// </summary>
public sealed partial class CalendarViewModel
{
    /// <summary>
    /// Calendar id to colour hex, compared ordinally; SetCalendarColors replaces the whole map each
    /// time.
    /// </summary>
    private readonly Dictionary<string, string> _calendarColors = new(StringComparer.Ordinal);
    /// <summary>
    /// Null until WireRemoteSync is called; while null, PushRemote does nothing and changes are
    /// only saved locally.
    /// </summary>
    private CalendarSidebarViewModel? _remoteSync;
    /// <summary>
    /// When null, OpenLinkedEmailAsync publishes nothing.
    /// </summary>
    private readonly EventBus? _bus;

    /// <summary>사이드바가 넘기는 보임 판단(숨긴 캘린더의 일정은 빠진다).</summary>
    public Func<RemindItem, bool>? ItemVisibilityFilter { get; set; }
    /// <summary>읽기 전용 캘린더의 일정이면 true — 고치기 전에 묻는다.</summary>
    public Func<RemindItem, bool>? ItemReadOnlyGuard { get; set; }
    /// <summary>
    /// Called by Blocked when the read-only guard stops an edit, so the view can say why nothing
    /// changed.
    /// </summary>
    public Action<RemindItem>? ReadOnlyBlocked { get; set; }
    /// <summary>
    /// Receives the label GuardAsync was given, not the exception.
    /// </summary>
    public Action<string>? OperationFailed { get; set; }
    /// <summary>새로 만든 일정을 뷰의 편집기로 연다.</summary>
    public Action<string>? RequestEditItemById { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FilterAll), nameof(FilterKnobIndex))]
    private CalendarEventFilter _filter;
    [ObservableProperty] private string _inspectorQuery = "";
    [ObservableProperty] private double _monthCellHeight;
    /// <summary>
    /// -1 in both highlight fields means no highlight; SetMonthHighlight stores the smaller index
    /// here, so a drag from cell 10 back to cell 3 stores 3 and 10.
    /// </summary>
    [ObservableProperty] private int _monthHighlightStart = -1;
    [ObservableProperty] private int _monthHighlightEnd = -1;
    /// <summary>
    /// Day indexes and minutes of the dragged block plus the dragged item's id (null while
    /// creating); the whole tuple is null when no preview is shown.
    /// </summary>
    [ObservableProperty] private (int StartDay, int EndDay, int StartMinute, int EndMinute, string? ItemId)? _dragPreview;
    [ObservableProperty] private int _visibleAllDayRows = CalendarEngine.DefaultVisibleAllDayRows;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsInspectorEditCardShown))]
    private EventEditorViewModel? _inspectorEditor;
    [ObservableProperty] private bool _isInspectorShowingGuide;
    [ObservableProperty] private bool _isInspectorDetailExpanded;

    /// <summary>기준 날짜·보기 범위에서 나오는 값들도 바뀌었다고 알린다(뷰는 "Scope" 이름으로 노브를 옮긴다).</summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The base call runs first, so the changed property notifies before the names derived from
        // it.
        base.OnPropertyChanged(e);
        // "Scope" is raised as a bare string for the view's scope knob; it is not a property
        // declared here.
        if (e.PropertyName == nameof(IsWeekView))
            foreach (var name in new[] { "Scope", nameof(ScopeKnobIndex), nameof(IsTimelineScope), nameof(IsDayScope), nameof(TimelineDayCount), nameof(AnchorLabel) })
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(name));
        if (e.PropertyName is nameof(IsWeekView) or nameof(AnchorDate))
            foreach (var name in new[] { nameof(TimelineSelectedIndex), nameof(NowDayIndex), nameof(ShowNowLine) })
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(name));
        if (e.PropertyName == nameof(InspectorEditor))
            base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(IsInspectorEditing)));
        // InspectorItems depends on these because each inspector row carries the filter result,
        // the query match and the isEditing flag.
        if (e.PropertyName is nameof(Filter) or nameof(InspectorQuery) or nameof(InspectorEditor) or nameof(IsLoading) or nameof(SelectedItem))
            base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(nameof(InspectorItems)));
        // MonthCells and both layouts recompute on every read, so raising these names makes the
        // bound views rebuild the grid.
        if (e.PropertyName is nameof(Items) or nameof(Filter) or nameof(AnchorDate) or nameof(IsWeekView) or nameof(VisibleAllDayRows))
            foreach (var name in new[] { nameof(MonthCells), nameof(TimedLayouts), nameof(AllDayLayouts) })
                base.OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>격자에 그리는 일정 — 사이드바에서 보이는 캘린더의 일정 중 필터에 맞는 것.</summary>
    private List<RemindItem> GridItems() =>
        _engine.ApplyFilter(Items.Where(i => ItemVisibilityFilter?.Invoke(i) ?? true), Filter).ToList();

    /// <summary>월 격자 42칸과 칸마다 그날의 일정 배지(<see cref="MonthDates"/> 와 같은 순서).</summary>
    public IReadOnlyList<MonthCellViewModel> MonthCells => _engine.BuildMonthGrid(AnchorDate, GridItems())
        .Select(c => new MonthCellViewModel(c.Day, c.InCurrentMonth, c.IsToday, c.IsWeekend, c.Day.Day.ToString(), 0,
            c.Events.Select(e => new EventBadgeViewModel(e, e.Title ?? "", e.IsAllDay ? "" : $"{e.Date:HH:mm}",
                0x33855EF7, 0xFF855EF7, 0xFF1F1F24, 0xFF5C5C66)).ToList(), "",
            IsSelectedDay(c.Day), c.Day < DateOnly.FromDateTime(_now())))
        .ToList();
    /// <summary>타임라인(주)의 시간 일정 배치.</summary>
    public IReadOnlyList<TimedLayout> TimedLayouts => _engine.BuildTimedLayouts(TimelineDates, GridItems());
    /// <summary>타임라인(주)의 종일 일정 배치.</summary>
    public IReadOnlyList<AllDayLayout> AllDayLayouts => _engine.BuildAllDayLayouts(TimelineDates, GridItems(), VisibleAllDayRows);

    /// <summary>인스펙터 목록 — 사이드바에서 보이는 캘린더의 일정 중 필터와 검색어에 맞는 것.</summary>
    public IReadOnlyList<InspectorItem> InspectorItems =>
        _engine.ApplySearch(_engine.ApplyFilter(Items.Where(i => ItemVisibilityFilter?.Invoke(i) ?? true), Filter), InspectorQuery)
            .Select(i =>
            {
                // The computed end becomes the row's displayEnd; the item's own EndDate may be
                // null.
                var (start, end) = _engine.EventTiming(i);
                // A row shows a jump button when its start day is outside MonthDates; a date
                // change from the row runs through GuardAsync, so a failure reaches
                // OperationFailed instead of throwing into the view.
                return new InspectorItem(i, i.Title ?? "", start, _engine.FormatDay(DateOnly.FromDateTime(start)), i.Location ?? "",
                    isEditing: InspectorEditor?.EventId == i.Id, isLinkedEmail: CalendarEmailLink.IsLinked(i),
                    calendarAccountText: AccountOf(i), showsJump: !MonthDates.Contains(DateOnly.FromDateTime(start)),
                    displayEnd: end, isAllDay: i.IsAllDay,
                    onDateChange: (item, s, e) => _ = GuardAsync("일정 날짜 변경", () => UpdateAsync(item, x => { x.Date = s; x.EndDate = e; })));
            })
            .ToList();

    public bool FilterAll => Filter == CalendarEventFilter.All;
    /// <summary>필터 노브는 3칸(전체·시간·종일) — 그 밖의 필터면 -1(노브 숨김).</summary>
    public int FilterKnobIndex => (int)Filter < 3 ? (int)Filter : -1;
    /// <summary>스코프 노브는 2칸(월·주).</summary>
    public int ScopeKnobIndex => IsWeekView ? 1 : 0;
    public bool IsTimelineScope => IsWeekView;
    public bool IsDayScope => IsTimelineScope && TimelineDayCount == 1;

    /// <summary>
    /// The key is matched case-insensitively; null or an unknown key falls back to All, so "AllDay"
    /// gives AllDay and "x" gives All.
    /// </summary>
    [RelayCommand]
    private void SetFilter(string? key) => Filter = key?.ToLowerInvariant() switch
    {
        "timed" => CalendarEventFilter.Timed,
        "allday" => CalendarEventFilter.AllDay,
        "linked" or "linkedemail" => CalendarEventFilter.LinkedEmail,
        _ => CalendarEventFilter.All,
    };

    public bool IsInspectorEditing => InspectorEditor is not null;
    /// <summary>
    /// Both flags give the same value; IsInspectorEditing is notified through the override, this
    /// one through the attribute on the field.
    /// </summary>
    public bool IsInspectorEditCardShown => InspectorEditor is not null;

    /// <summary>
    /// Labels are looked up on each read, so a language change shows after the next notification.
    /// </summary>
    public string OpenLinkedEmailLabel => AppCopy.L("cal.openLinkedEmail");
    public string CtxDuplicateLabel => AppCopy.L("cal.duplicate");
    public string CtxDeleteLabel => AppCopy.L("cal.delete");

    /// <summary>툴바의 오늘 단추와 기준 날짜 — 앱 언어의 문화로(월 보기는 그 문화의 해·달, 주 보기는 날짜 칩).</summary>
    public string TodayLabel => new CalendarDateFormat(InsightLocalizer.Culture, AppCopy.L).TodayLabel;
    public string AnchorLabel
    {
        get
        {
            // Week view shows the culture's date chip for the anchor day; month view uses the
            // culture's year-month pattern.
            var (culture, day) = (InsightLocalizer.Culture, AnchorDate.ToDateTime(TimeOnly.MinValue));
            return IsWeekView
                ? new CalendarDateFormat(culture, AppCopy.L).DisplayChipText(day, true)
                : day.ToString(culture.DateTimeFormat.YearMonthPattern, culture);
        }
    }

    // ── 타임라인(주) ──
    private IReadOnlyList<DateOnly> TimelineDates => IsWeekView ? _engine.WeekDates(AnchorDate) : Array.Empty<DateOnly>();
    /// <summary>
    /// TimelineDates is empty in month view, so this is 0 there and IsDayScope is false.
    /// </summary>
    public int TimelineDayCount => TimelineDates.Count;
    public DateTime? TimelineDateAt(int index)
    {
        var dates = TimelineDates;
        // Null for an index outside the shown days, so SelectTimelineDayByIndex ignores such
        // indexes.
        return index >= 0 && index < dates.Count ? dates[index].ToDateTime(TimeOnly.MinValue) : null;
    }
    public int TimelineSelectedIndex => IndexIn(TimelineDates, AnchorDate);
    /// <summary>
    /// -1 when today is not among the shown days, which also hides the now line.
    /// </summary>
    public int NowDayIndex => IndexIn(TimelineDates, DateOnly.FromDateTime(DateTime.Today));
    public bool ShowNowLine => IsTimelineScope && NowDayIndex >= 0;
    /// <summary>지금 시각의 타임라인 세로 위치(시간당 <see cref="CalendarMetrics.HourHeight"/>).</summary>
    public double NowLineTop => _now().TimeOfDay.TotalHours * CalendarMetrics.HourHeight;
    public void SelectTimelineDayByIndex(int index)
    {
        if (TimelineDateAt(index) is { } day) AnchorDate = DateOnly.FromDateTime(day);
    }
    private static int IndexIn(IReadOnlyList<DateOnly> dates, DateOnly day)
    {
        // Linear scan over the few shown days; -1 means not found.
        for (var i = 0; i < dates.Count; i++) if (dates[i] == day) return i;
        return -1;
    }

    public bool IsSelectedDay(DateOnly day) => day == AnchorDate;
    public void SelectMonthDay(DateOnly day) => AnchorDate = day;
    public void NavigateMonthDay(int deltaDays) => AnchorDate = AnchorDate.AddDays(deltaDays);

    /// <summary>뒤로: 편집 중이면 편집을, 고른 일정이 있으면 선택을 푼다. 푼 것이 없으면 false.</summary>
    public bool NavigateBack()
    {
        // Only one layer is undone per call: an open editor closes first, and the selection is
        // kept until the next call.
        if (InspectorEditor is not null) { InspectorEditor = null; return true; }
        if (SelectedItem is not null) { SelectedItem = null; return true; }
        return false;
    }

    public void SetMonthCellHeight(double height) => MonthCellHeight = height;
    public void SetMonthHighlight(int a, int b) { MonthHighlightStart = Math.Min(a, b); MonthHighlightEnd = Math.Max(a, b); }
    public void ClearMonthHighlight() { MonthHighlightStart = -1; MonthHighlightEnd = -1; }
    public void SetDragPreviewFor(int startDay, int endDay, int startMinute, int endMinute, string? itemId) =>
        DragPreview = (startDay, endDay, startMinute, endMinute, itemId);
    public void ClearDragPreview() => DragPreview = null;
    /// <summary>
    /// The engine's step function decides the new row count from the current one and the step.
    /// </summary>
    public void StepAllDayRows(int step) => VisibleAllDayRows = CalendarEngine.StepVisibleAllDayRows(VisibleAllDayRows, step);

    public void SetCalendarColors(IEnumerable<SidebarCalendarItem> calendars)
    {
        // The map is cleared first so calendars missing from the new list lose their colour; a
        // repeated id keeps its last colour.
        _calendarColors.Clear();
        foreach (var c in calendars) _calendarColors[c.CalendarId] = c.ColorHex;
        // Raising Items also, through the override, rebuilds MonthCells, TimedLayouts and
        // AllDayLayouts.
        OnPropertyChanged(nameof(Items));
    }

    /// <summary>로컬에서 바꾼 일정은 사이드바의 원격 동기화로 올린다.</summary>
    public void WireRemoteSync(CalendarSidebarViewModel sidebar) => _remoteSync = sidebar;

    /// <summary>일정 작업을 돌리고, 실패하면 기록하고 <see cref="OperationFailed"/> 로 알린다.</summary>
    public async Task GuardAsync(string label, Func<Task> action)
    {
        // The action's exception stops here; callers that discard the returned task still see
        // failures through OperationFailed.
        try { await action(); }
        catch (Exception ex)
        {
            // Only the exception type name is logged.
            Log.Warning("[Calendar] {Label} 실패 — {Kind}", label, ex.GetType().Name);
            OperationFailed?.Invoke(label);
        }
    }

    /// <summary>
    /// The first item with the id, or null; every id-based method below treats null as nothing to
    /// do.
    /// </summary>
    private RemindItem? Find(string id) => Items.FirstOrDefault(i => i.Id == id);

    public void SelectItem(string id) => SelectItem(Find(id));
    public void JumpToItem(string id)
    {
        if (Find(id) is not { } item) return;
        // The anchor moves to the item's start day before selecting, so the grid shows the day of
        // the selected item.
        AnchorDate = DateOnly.FromDateTime(item.Date);
        SelectedItem = item;
    }

    public bool IsLinkedEmail(string id) => CalendarEmailLink.IsLinked(Find(id));

    public Task OpenLinkedEmailAsync(string id)
    {
        // The link is parsed from the item's stored link; if it does not parse or _bus is null,
        // nothing opens, and the task completes either way.
        if (CalendarEmailLink.TryParse(CalendarEmailLink.Of(Find(id)), out var account, out var emailId))
            _bus?.Publish(new OpenMailFromNotification(emailId, account));
        return Task.CompletedTask;
    }

    public async Task<bool> DeleteItemAsync(string id)
    {
        // False when the id is unknown, the item is read-only (the user is told via
        // ReadOnlyBlocked) or the delete itself reports failure.
        if (Find(id) is not { } item || Blocked(item) || !await DeleteItemAsync(item)) return false;
        OnPropertyChanged(nameof(InspectorItems));
        return true;
    }

    public async Task DuplicateItemAsync(string id)
    {
        // A copy needs the source item's account; without one nothing is created.
        if (Find(id) is not { } item || AccountOf(item) is not { } account) return;
        var copy = await CreateAsync(account, item.Title, item.Date, item.EndDate, item.IsAllDay, c =>
        {
            c.Note = item.Note; c.Location = item.Location; c.CalendarId = item.CalendarId; c.Provider = item.Provider;
        });
        // The copy is selected only when the save returned it.
        if (copy is not null) SelectedItem = copy;
    }

    // ── 월 격자 드래그 ──
    public int MonthResizeStartIndexOf(string id, int fallback) =>
        Find(id) is { } item ? _engine.MonthResizeStartIndex(item, MonthDates, fallback) : fallback;

    /// <summary>
    /// The end cell is the start cell plus the item's span minus one, capped at the last grid cell:
    /// start 5 with a 3-day span gives 7.
    /// </summary>
    public int MonthMoveEndIndexOf(string id, int index) =>
        Find(id) is { } item ? Math.Min(CalendarEngine.MonthGridCellCount - 1, index + _engine.MonthSpanDays(item) - 1) : index;

    public async Task MonthMoveItemAsync(string id, int startIndex, int targetIndex)
    {
        // A null answer from MonthMove means the drop changes nothing, and nothing is saved.
        if (Find(id) is not { } item || _engine.MonthMove(item, MonthDates, startIndex, targetIndex) is not { } moved) return;
        await UpdateAsync(item, i => { i.Date = moved.Item1; i.EndDate = moved.Item2; });
    }

    public async Task MonthResizeItemAsync(string id, int targetIndex)
    {
        if (Find(id) is not { } item || _engine.MonthResize(item, MonthDates, targetIndex) is not { } r) return;
        // Resizing in the month grid may also switch the item to all-day, as the engine's third
        // value decides.
        await UpdateAsync(item, i => { i.Date = r.Item1; i.EndDate = r.Item2; i.IsAllDay = r.Item3; });
    }

    public async Task MonthCreateMultiDayAsync(int startIndex, int endIndex)
    {
        if (_engine.MonthCreateRange(MonthDates, startIndex, endIndex) is not { } range) return;
        await CreateAndEditAsync(range.Item1, range.Item2, isAllDay: true);
    }

    /// <summary>그날 9시부터 한 시간짜리 일정을 만들고 편집기로 연다.</summary>
    public Task MonthQuickCreateAsync(DateOnly day)
    {
        // A 9:00 start plus one hour gives a 9:00 to 10:00 event that is not all-day.
        var start = day.ToDateTime(new TimeOnly(9, 0));
        return CreateAndEditAsync(start, start.AddHours(1), isAllDay: false);
    }

    // ── 타임라인 드래그 ──
    public Task CreateRangeAsync(DateTime start, DateTime end) => CreateAndEditAsync(start, end, isAllDay: false);

    public Task MoveItemAsync(string id, DateTime start, DateTime end) =>
        Find(id) is { } item ? UpdateAsync(item, i => { i.Date = start; i.EndDate = end; }) : Task.CompletedTask;

    public Task ResizeStartAsync(string id, DateTime start) =>
        Find(id) is { } item && start < _engine.EventTiming(item).Item2
            ? UpdateAsync(item, i => { i.EndDate = _engine.EventTiming(i).Item2; i.Date = start; })
            : Task.CompletedTask;

    /// <summary>
    /// The new end is compared with the raw start Date; an end at or before it is dropped.
    /// </summary>
    public Task ResizeEndAsync(string id, DateTime end) =>
        Find(id) is { } item && end > item.Date ? UpdateAsync(item, i => i.EndDate = end) : Task.CompletedTask;

    // ── 인스펙터 편집 ──
    public void BeginInspectorEdit(string id)
    {
        // Read-only or unknown items open no editor.
        if (Find(id) is not { } item || Blocked(item)) return;
        SelectedItem = item;
        var (start, end) = _engine.EventTiming(item);
        // The editor works on a new entity built from the item's fields, with Note mapped to
        // Description, not on the item itself.
        InspectorEditor = new EventEditorViewModel(new CalendarEventEntity
        {
            Id = item.Id, Title = item.Title, Location = item.Location, Description = item.Note,
            StartAt = start, EndAt = end, IsAllDay = item.IsAllDay,
        });
    }

    public async Task SaveInspectorEditAsync()
    {
        if (InspectorEditor is not { } editor || editor.EventId is not { } id) return;
        // Committing the inline form first makes ToEntity include what is still being typed.
        editor.CommitInlineForm();
        var e = editor.ToEntity();
        // The editor closes before the lookup, so if the item has vanished the edit is dropped
        // with the editor already gone.
        InspectorEditor = null;
        if (Find(id) is not { } item) return;
        await UpdateAsync(item, i =>
        {
            i.Title = e.Title; i.Location = e.Location; i.Note = e.Description; i.IsAllDay = e.IsAllDay;
            // A null StartAt keeps the old start, while EndAt is copied even when null.
            if (e.StartAt is { } s) i.Date = s;
            i.EndDate = e.EndAt;
        });
    }

    public Task CancelInspectorEditAsync()
    {
        InspectorEditor = null;
        return Task.CompletedTask;
    }

    public void ToggleInspectorDetail() => IsInspectorDetailExpanded = !IsInspectorDetailExpanded;

    // ── 저장 ──
    private bool Blocked(RemindItem item)
    {
        // A missing guard or a null answer counts as writable; only an explicit true blocks.
        if (ItemReadOnlyGuard?.Invoke(item) != true) return false;
        ReadOnlyBlocked?.Invoke(item);
        return true;
    }

    private async Task UpdateAsync(RemindItem item, Action<RemindItem> mutate)
    {
        // An item with no resolvable account is skipped without a message.
        if (Blocked(item) || AccountOf(item) is not { } account) return;
        // The same mutate runs on the in-memory item and is handed to the repository, so it may
        // run more than once and must give the same result each time.
        mutate(item);
        await _repository.UpdateItemAsync(account, item.Id, mutate);
        Log.Information("[Calendar] 일정 변경 id={Id}", item.Id);
        PushRemote();
        await RefreshAsync();
    }

    private async Task CreateAndEditAsync(DateTime start, DateTime end, bool isAllDay)
    {
        // New events go to the first account; with none, nothing is created.
        var account = Accounts().FirstOrDefault();
        if (account is null) return;
        var item = await CreateAsync(account, AppCopy.L("cal.newEvent"), start, end, isAllDay, null);
        if (item is not null) RequestEditItemById?.Invoke(item.Id);
    }

    private async Task<RemindItem?> CreateAsync(string account, string? title, DateTime start, DateTime? end, bool isAllDay,
        Action<RemindItem>? fill)
    {
        // EmailId holds the account passed in; fill then copies extra fields before the save.
        var item = new RemindItem { EmailId = account, Title = title, Date = start, EndDate = end, IsAllDay = isAllDay };
        fill?.Invoke(item);
        var saved = await _repository.SaveItemAsync(item);
        if (saved is null) return null;
        Log.Information("[Calendar] 일정 생성 id={Id}", saved.Id);
        PushRemote();
        await RefreshAsync();
        // After the refresh, Find returns the reloaded instance; the saved object is used only
        // when the refresh does not contain it.
        return Find(saved.Id) ?? saved;
    }

    private void PushRemote()
    {
        // The sync is started and not awaited, so its failures do not reach the caller.
        if (_remoteSync is { } sidebar) _ = sidebar.ManualSyncNowAsync();
    }
}

/*
 * Implements the calendar view's UI behaviour: item context menus, the sliding segment knobs,
 * month row and "now" line geometry, window-wide keyboard and side-button shortcuts,
 * tutorial-driven scope switches, and the vertical push animation between months. Loaded attaches
 * key and pointer handlers to the TopLevel in the tunnel phase and Unloaded detaches them, with
 * _backNavTop recording whether they are attached. Tour subscriptions are paired the same way
 * through _tourHooked. For a month push, the host is snapshotted into a ghost image and the live
 * parts are offset by one page. A per-frame spring then drives the shared PushStage position back
 * to zero, and settling clears the transforms and disposes the bitmaps.
 */
using System;
using System.Globalization;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;

using Serilog;

using Lanrera.Windows.Calendar;
using Lanrera.Windows.Views.Calendar;
using Lanrera.Windows.Views.Tour;

namespace Lanrera.Avalonia.Views.Calendar;

/// <summary>캘린더 창 — 월간 그리드 + 일정 편집. UI 전용(정책은 <see cref="CalendarViewModel"/>).</summary>
public partial class CalendarView : UserControl
{
    /// <summary>
    /// 보이는 ContextMenu 항목마다 라벨 재계산 — Items에 어긋난 라벨 한 줄 남지 않도록.
    /// 메일 연결 일정이 아니면 메일 열기 항목과 구분선은 숨긴다.
    /// </summary>
    private void OnEventContextMenuOpened(object? sender, RoutedEventArgs e)
    {
        // Any other sender or DataContext leaves the menu labels untouched.
        if (sender is not ContextMenu menu) return;
        if (DataContext is not CalendarViewModel vm) return;

        bool linked;
        {
            // The menu's DataContext is the item it was opened on; an unsupported item yields no
            // id, so it is treated as not linked and the email entries are hidden.
            if (ItemIdOf(menu.DataContext) is { } id) linked = vm.IsLinkedEmail(id); else linked = false;
        }
        // Every item is revisited on each open; items with other names keep their headers.
        foreach (var obj in menu.Items)
        {
            if (obj is Separator sep && sep.Name == "CtxOpenEmailSeparator")
            {
                sep.IsVisible = linked;
                continue;
            }
            if (obj is MenuItem mi)
            {
                if (mi.Name == "CtxOpenEmailItem")
                {
                    mi.Header = vm.OpenLinkedEmailLabel;
                    mi.IsVisible = linked;
                }
                else if (mi.Name == "CtxDuplicateItem") mi.Header = vm.CtxDuplicateLabel;
                else if (mi.Name == "CtxDeleteItem") mi.Header = vm.CtxDeleteLabel;
            }
        }
    }

    /// <summary>ContextMenu 대상 아이템의 일정 Id — 주간·월 배지·월 스팬·종일·인스펙터 항목(작업이 요구하는 유일 필드가 Id).</summary>
    private static string? ItemIdOf(object? dataContext)
    {
        // Any DataContext not listed returns null, which makes every caller below do nothing.
        return dataContext switch
        {
            TimedEventViewModel e => e.ItemId,
            EventBadgeViewModel b => b.ItemId,
            MonthSpanViewModel s => s.ItemId,
            AllDayEventViewModel a => a.ItemId,
            InspectorItem i => i.ItemId,
            _ => null,
        };
    }

    private async void OnEventDuplicate(object? sender, RoutedEventArgs e)
    {
        // The menu item inherits the target item as DataContext; the action runs through
        // GuardAsync with a label naming the operation.
        if (DataContext is CalendarViewModel vm && ItemIdOf((sender as Control)?.DataContext) is { } id)
            await vm.GuardAsync("일정 복제", () => vm.DuplicateItemAsync(id));
    }

    private async void OnEventDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm && ItemIdOf((sender as Control)?.DataContext) is { } id)
            await vm.GuardAsync("일정 삭제", () => vm.DeleteItemAsync(id));
    }

    private async void OnEventOpenEmail(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm && ItemIdOf((sender as Control)?.DataContext) is { } id)
            await vm.GuardAsync("메일 열기", () => vm.OpenLinkedEmailAsync(id));
    }

    /// <summary>노브 이동 전환 — Margin만 ThicknessTransition(CubicEaseOut)으로 민다.</summary>
    private static Transitions KnobTransitions() =>
    [
        new ThicknessTransition
        {
            Property = Layoutable.MarginProperty,
            Duration = KnobDuration,
            Easing = new CubicEaseOut(),
        },
    ];

    /// <summary>
    /// Sets the knob's left margin, either instantly or through the margin transition.
    /// </summary>
    private static void PlaceKnob(Border knob, double left, bool animate)
    {
        // 최초 배치(animate=false)는 Transitions=null로 전환 없이 바로 배치.
        var target = new Thickness(left, 0, 0, 0);
        // Clearing Transitions before setting Margin makes the jump instant; an installed
        // transition would otherwise animate the first placement.
        if (!animate)
        {
            knob.Transitions = null;
            knob.Margin = target;
            return;
        }
        // The transition list is built once per knob and reused for later animated moves.
        knob.Transitions ??= KnobTransitions();
        knob.Margin = target;
    }

    /// <summary>TabSegmented 연동: 스코프 노브는 등폭 2축(월/주) — 세그먼트 폭 = (그리드 실제 폭+스페이서) / 2.
    /// animate=false는 최초 적용 — 첫 페인트의 이동 애니메이션 차단.</summary>
    private void UpdateScopeKnob(bool animate = false)
    {
        if (DataContext is not CalendarViewModel vm) return;
        double gw = ScopeSwitcherGrid.Bounds.Width;
        if (gw <= 0) return; // 최초 측정 전
        // Adding the 2 px spacer before dividing and subtracting it from the width leaves a gap
        // per segment: gw=198 gives seg=100, knob width 98, and slot 1 sits at left 100.
        double seg = (gw + 2) / 2;
        ScopeKnob.Width = Math.Max(0, seg - 2);
        int slot = vm.ScopeKnobIndex;
        // A negative index hides the knob and skips placement, so its last margin is kept.
        ScopeKnob.IsVisible = slot >= 0;
        if (slot < 0) return; // 범위 밖 — 노브 숨김
        PlaceKnob(ScopeKnob, slot * seg, animate);
    }

    /// <summary>TabSegmented 연동(FilterKnob): 필터 노브는 등폭 3축 — 세그먼트 폭 = (그리드 실제 폭+스페이서) / 3.
    /// animate=false는 최초 적용 — 첫 페인트의 이동 애니메이션 차단.</summary>
    private void UpdateFilterKnob(bool animate = false)
    {
        if (DataContext is not CalendarViewModel vm) return;
        double gw = FilterSwitcherGrid.Bounds.Width;
        if (gw <= 0) return; // 최초 측정 전
        // Same rule with three segments: gw=298 gives seg=100, width 98, and slot 2 at left 200.
        double seg = (gw + 2) / 3;
        FilterKnob.Width = Math.Max(0, seg - 2);
        int slot = vm.FilterKnobIndex;
        FilterKnob.IsVisible = slot >= 0;
        if (slot < 0) return; // 범위 밖 — 노브 숨김
        PlaceKnob(FilterKnob, slot * seg, animate);
    }

    /// <summary>월간 본문 높이 ÷ 6행 실측을 뷰모델로(창 리사이즈·레이아웃 변경마다).</summary>
    private void PushMonthCellHeight()
    {
        if (DataContext is not CalendarViewModel vm) return; // 프리뷰 등 비뷰모델 DataContext는 건너뜀
        double h = MonthBody.Bounds.Height;
        if (h <= 0) return; // 최초 Measure 전
        // The body is split evenly into six week rows: a height of 600 pushes 100.
        vm.SetMonthCellHeight(h / 6);
    }

    /// <summary>
    /// "지금" 선 + 원 마커 기하 — 오늘 열 배경을 깔고, 선은 뷰모델의 NowLineTop 높이에, 스크롤 변위를 뺀 위치에서 거터~본문 폭 안으로 잘라 배치.
    /// 오늘 열이 보이는 영역을 완전히 벗어나면 숨기고, 원 마커는 열 시작이 거터에 가려지면 숨긴다.
    /// </summary>
    private void UpdateNowLineGeometry()
    {
        if (DataContext is not CalendarViewModel vm) return;
        // 오늘이 없는 주에서는 현재선·점·오늘 열 색을 숨기고, 오늘이 돌아오면 다시 보인다.
        TodayColumnBg.IsVisible = vm.ShowNowLine;
        if (!TodayColumnBg.IsVisible) { NowLineHost.IsVisible = false; return; }
        double dayWidth = WeekDayWidth(vm);
        // With no usable day width or no days, the previous geometry is left as it was.
        if (dayWidth <= 0 || vm.TimelineDayCount <= 0) return;

        // Canvas x of today's column: with dayWidth 100 and NowDayIndex 2, x is the gutter plus
        // 200.
        double x = CalendarMetrics.GutterWidth + vm.NowDayIndex * dayWidth;
        Canvas.SetLeft(TodayColumnBg, x);
        TodayColumnBg.Width = Math.Max(0, dayWidth);
        // 시각 위치 = 캔버스 위치 − 스크롤 변위
        double left = x - _weekScrollX;
        double right = left + dayWidth;
        // Falls back to TimelineBody's width until NowLineHost has been measured.
        double hostWidth = NowLineHost.Bounds.Width > 0 ? NowLineHost.Bounds.Width : TimelineBody.Bounds.Width;
        // Hidden when the column lies entirely under the gutter or starts past the host's right
        // edge.
        bool visible = right > CalendarMetrics.GutterWidth && left < hostWidth;
        NowLineHost.IsVisible = visible;
        if (!visible) return;
        double lineLeft = Math.Max(CalendarMetrics.GutterWidth, left);
        // The right margin is the host width beyond the column's right edge: host 800 and right
        // 600 give 200, while right ≥ 800 gives 0, so the line spans only the visible part of the
        // column.
        double lineRight = Math.Max(0, hostWidth - Math.Min(hostWidth, right));
        NowLine.Margin = new Thickness(lineLeft, vm.NowLineTop, lineRight, 0);
        // The dot is placed at fixed offsets left of and above the line's start.
        NowDot.Margin = new Thickness(lineLeft - 4, vm.NowLineTop - 3.25, 0, 0);
        // When the column start is scrolled under the gutter, the line is clipped there but the
        // dot is hidden.
        NowDot.IsVisible = left >= CalendarMetrics.GutterWidth;
    }

    /// <summary>전역 키·마우스 핸들러 부착 — 이미 부착돼 있으면 건너뜀.</summary>
    private void OnBackNavLoaded(object? sender, RoutedEventArgs e)
    {
        // Repeated Loaded events must not attach a second set of handlers.
        if (_backNavTop is not null) return;
        _backNavTop = TopLevel.GetTopLevel(this);
        // Outside a visual tree nothing is attached and _backNavTop stays null, so a later Loaded
        // retries.
        if (_backNavTop is null) return;
        // 키 입력 — 터널링으로 부착해 자식 컨트롤보다 먼저 받는다.
        _backNavTop.AddHandler(KeyDownEvent, OnBackNavKeyDown, RoutingStrategies.Tunnel);
        // 마우스 사이드 버튼(XButton1) — 뒤로 이동.
        _backNavTop.AddHandler(PointerPressedEvent, OnBackNavPointerPressed, RoutingStrategies.Tunnel);
    }

    /// <summary>Unload 시 핸들러 해제 — 창 수명에 풀어 두면 정적 VM 보유 뷰에 연쇄 부착이 쌓인다.</summary>
    private void OnBackNavUnloaded(object? sender, RoutedEventArgs e)
    {
        if (_backNavTop is null) return;
        _backNavTop.RemoveHandler(KeyDownEvent, OnBackNavKeyDown);
        _backNavTop.RemoveHandler(PointerPressedEvent, OnBackNavPointerPressed);
        // Resetting to null lets the next Loaded attach again, possibly to a different TopLevel.
        _backNavTop = null;
    }

    /// <summary>입력칸 포커스(본문 TextBox/AutoCompleteBox) — true면 전역 단일 키 단축은 글자 입력에 양보한다.</summary>
    private bool IsTextEntryFocused()
    {
        var f = _backNavTop?.FocusManager?.GetFocusedElement();
        return f is TextBox or AutoCompleteBox;
    }

    /// <param name="sender">이벤트 송신자.</param>
    /// <param name="e">키 이벤트 인자.</param>
    private void OnBackNavKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm)
        {
            return;
        }

        var curFocus = _backNavTop?.FocusManager?.GetFocusedElement();
        // Checked first, so Enter and Escape inside the edit card keep their own meaning.
        if (vm.IsInspectorEditing && IsInsideEditCard(curFocus))
        {
            // 편집카드 내부의 키는 이 핸들러가 손대지 않는다.
            return;
        }

        bool inptEditing = IsTextEntryFocused();
        // Meta counts as Ctrl, so Cmd combinations behave the same.
        bool ctrl = (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) != 0;
        bool bare = e.KeyModifiers == KeyModifiers.None;

        // Enter and Escape drive save and cancel only with no modifiers and no text box focused;
        // Enter also requires the edit card to be shown.
        if (vm.IsInspectorEditing && !inptEditing && bare)
        {
            if (e.Key == Key.Enter && vm.IsInspectorEditCardShown)
            {
                e.Handled = true;
                _ = vm.GuardAsync("일정 저장", () => vm.SaveInspectorEditAsync());
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                _ = vm.GuardAsync("일정 편집 취소", () => vm.CancelInspectorEditAsync());
                return;
            }
        }

        // This branch always returns, so an unhandled Ctrl combination never falls through to the
        // single-key shortcuts.
        if (ctrl)
        {
            // Ctrl/Cmd 조합 단축키.
            switch (e.Key)
            {
                case Key.D1:
                case Key.NumPad1:
                    vm.ShowMonth();
                    e.Handled = true;
                    break;
                case Key.D2:
                case Key.NumPad2:
                    vm.ShowWeek();
                    e.Handled = true;
                    break;
                // Ctrl+D is marked handled only when an item is selected; otherwise it passes on.
                case Key.D:
                    if (vm.SelectedItem is { } dup)
                    {
                        e.Handled = true;
                        _ = vm.GuardAsync("일정 복제", () => vm.DuplicateItemAsync(dup.Id));
                    }
                    break;
                case Key.F:
                    e.Handled = true;
                    InspectorSearchBox.Focus();
                    break;
            }
            return;
        }

        // Beyond here keys have no modifier requirement, so a focused text box must receive them
        // as typing.
        if (inptEditing) return; // 입력칸 포커스 — 단일 키 글자 입력에 양보

        switch (e.Key)
        {
            case Key.Escape:
                // Each press clears one layer: the filter first, then the search query; with both
                // already clear, Escape is left unhandled.
                if (!vm.FilterAll)
                {
                    vm.SetFilterCommand.Execute("all");
                    e.Handled = true;
                }
                else if (!string.IsNullOrEmpty(vm.InspectorQuery))
                {
                    vm.InspectorQuery = "";
                    e.Handled = true;
                }

                break;
            case Key.Back:
            case Key.Delete:
                // A selection takes priority over back navigation; with no selection, Delete does
                // nothing and Back tries to navigate back.
                if (vm.SelectedItem is { } del)
                {
                    e.Handled = true;
                    _ = vm.GuardAsync("일정 삭제", () => vm.DeleteItemAsync(del.Id));
                }
                else if (e.Key == Key.Back && TryNavigateBack())
                {
                    e.Handled = true;
                }
                break;
            case Key.Left:
                e.Handled = true;
                // Bare Left in month scope moves one day; with a modifier, or in week scope, it
                // steps the whole period.
                if (vm.IsMonthScope && bare)
                {
                    vm.NavigateMonthDay(-1);
                }
                else
                {
                    vm.PrevCommand.Execute(null);
                }
                break;
            case Key.Right:
                e.Handled = true;
                if (vm.IsMonthScope && bare)
                {
                    vm.NavigateMonthDay(1);
                }
                else
                {
                    vm.NextCommand.Execute(null);
                }
                break;
            case Key.Up:
                // Up and Down are ignored outside month scope; there they move a week (±7 days).
                if (!vm.IsMonthScope)
                {
                    break;
                }

                e.Handled = true;
                vm.NavigateMonthDay(-7);
                break;
            case Key.Down:
                if (!vm.IsMonthScope)
                {
                    break;
                }

                e.Handled = true;
                vm.NavigateMonthDay(7);
                break;
            case Key.T:
                e.Handled = true;
                vm.TodayCommand.Execute(null);
                break;
            case Key.N:
                e.Handled = true;
                // The guide is dismissed before quick-creating an item on the anchor date.
                vm.IsInspectorShowingGuide = false;
                _ = vm.GuardAsync("새 일정", () => vm.MonthQuickCreateAsync(vm.AnchorDate));
                break;
        }
    }

    private void OnBackNavPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the side "back" button (XButton1) is acted on; other presses pass through
        // untouched.
        if (!e.GetCurrentPoint(_backNavTop).Properties.IsXButton1Pressed) return;
        if (TryNavigateBack()) e.Handled = true;
    }

    /// <summary>
    /// Marked handled only when the view model reports that it actually navigated.
    /// </summary>
    private bool TryNavigateBack() =>
        DataContext is CalendarViewModel vm && vm.NavigateBack();

    /// <summary>튜토리얼 이벤트 구독 — 중복 구독 방지.</summary>
    private void OnTourLoaded(object? sender, RoutedEventArgs e)
    {
        // TourManager.Shared outlives the view, so the flag keeps one subscription and Unloaded
        // drops it.
        if (_tourHooked) return;
        _tourHooked = true;
        TourManager.Shared.Calendar.OnStepChanged += OnCalendarTourStepChanged;
        TourManager.Shared.Calendar.OnDismiss += OnCalendarTourDismiss;
    }

    /// <summary>튜토리얼 이벤트 구독 해제.</summary>
    private void OnTourUnloaded(object? sender, RoutedEventArgs e)
    {
        if (!_tourHooked) return;
        _tourHooked = false;
        TourManager.Shared.Calendar.OnStepChanged -= OnCalendarTourStepChanged;
        TourManager.Shared.Calendar.OnDismiss -= OnCalendarTourDismiss;
    }

    /// <summary>튜토리얼 단계에 맞춘 스코프 전환 — 2·5단계는 월, 4단계는 주.</summary>
    private void OnCalendarTourStepChanged(TourStep step)
    {
        if (DataContext is not CalendarViewModel vm) return;
        switch (step.Id)
        {
            // Other step ids leave the current scope as it is.
            case 2 or 5:
                vm.ShowMonth();
                break;
            case 4:
                vm.ShowWeek();
                break;
        }
    }

    /// <summary>튜토리얼 종료 — 월 스코프로 복귀.</summary>
    private void OnCalendarTourDismiss()
    {
        if (DataContext is CalendarViewModel vm) vm.ShowMonth();
    }

    /// <summary>월 본문 상하 밀기 무대 — 이전/다음 달 이동 연출.</summary>
    private PushStage MonthPush => _monthPush ??= new PushStage
    {
        Host = MonthPushHost,
        LiveParts = new Control[] { MonthBody },
        Ghost = MonthGhost,
        Horizontal = false,
    };
    private void OnPrevClick(object? sender, RoutedEventArgs e) => AnimateScopeSlide(forward: false);
    private void OnNextClick(object? sender, RoutedEventArgs e) => AnimateScopeSlide(forward: true);

    /// <summary>
    /// Only month scope has a stage; in week scope this yields null and no slide runs.
    /// </summary>
    private PushStage StageFor(CalendarViewModel vm) => vm.IsMonthScope ? MonthPush : null;

    private void AnimateScopeSlide(bool forward)
    {
        // Without a view model or stage, the click gets no slide.
        if (DataContext is not CalendarViewModel vm || StageFor(vm) is not { } st) return;
        StartPush(st, forward);
    }

    private void StartPush(PushStage st, bool forward, Bitmap preShot = null)
    {
        // Travel distance along the push axis, minus the inset strip.
        double size = (st.Horizontal ? st.Host.Bounds.Width : st.Host.Bounds.Height) - st.Inset;
        // A caller-supplied shot is disposed here because it will not be shown.
        if (size <= 1) { preShot?.Dispose(); return; }
        Bitmap shot = preShot ?? Snapshot(st.Host);
        if (shot == null) return;
        // A loop with no frame within PushStallMs is dropped so EnsureFrame starts a fresh one.
        if (st.Frame != null && Environment.TickCount64 - st.LastFrameMs > PushStallMs) st.Frame = null;
        // Keeps at most one old ghost bitmap pending: the previous leftover is disposed and the
        // current ghost image becomes the new leftover.
        st.Trash?.Dispose();
        st.Trash = st.Ghost.Source as IDisposable;
        st.Ghost.Source = shot;
        st.Ghost.Width = shot.Size.Width;
        st.Ghost.Height = shot.Size.Height;
        st.Ghost.IsVisible = true;
        // The clip hides the inset strip of the snapshot.
        st.Ghost.Clip = st.Inset > 0
            ? new RectangleGeometry(new Rect(st.Inset, 0, Math.Max(0, shot.Size.Width - st.Inset),
                shot.Size.Height))
            : null;
        // The diagnostic is logged once per view instance.
        if (!_pushProbed)
        {
            _pushProbed = true;
            Log.Information("[캘린더/밀기] 진단 host={Host} shot={Shot} size={Size} inset={Inset}",
                st.Host.Bounds, shot.Size, size, st.Inset);
        }
        st.Size = size;
        st.EnterSign = forward ? 1 : -1;
        // Forward with size 600: Pos=600, so the live parts start 600 px down and the ghost starts
        // at 0.
        st.Pos = st.EnterSign * size;
        ApplyPush(st);
        EnsureFrame(st);
    }

    private static void ApplyPush(PushStage st)
    {
        ITransform live = st.Horizontal ? TranslateX(st.Pos) : TranslateY(st.Pos);
        foreach (Control part in st.LiveParts) part.RenderTransform = live;
        // The ghost stays one page behind: as Pos goes from 600 to 0, the ghost moves from 0 to
        // −600.
        double gpos = st.Pos - st.EnterSign * st.Size;
        st.Ghost.RenderTransform = st.Horizontal ? TranslateX(gpos) : TranslateY(gpos);
    }

    private void EnsureFrame(PushStage st)
    {
        // A running loop simply continues from the new Pos.
        if (st.Frame != null) return;
        TopLevel top = TopLevel.GetTopLevel(this);
        if (top == null) { SettlePush(st); return; }
        st.LastTs = TimeSpan.Zero;
        st.LastFrameMs = Environment.TickCount64;
        // The closure compares itself with st.Frame, so a replaced or cleared loop stops at its
        // next tick.
        Action<TimeSpan> cb = null;
        cb = ts =>
        {
            if (!ReferenceEquals(st.Frame, cb)) return;
            st.LastFrameMs = Environment.TickCount64;
            StepPush(st, ts);
            if (!ReferenceEquals(st.Frame, cb)) return;
            TopLevel live = TopLevel.GetTopLevel(this);
            // If the view has left the tree, the push settles at once instead of requesting
            // another frame.
            if (live == null) SettlePush(st); else live.RequestAnimationFrame(cb);
        };
        st.Frame = cb;
        top.RequestAnimationFrame(cb);
    }

    private void StepPush(PushStage st, TimeSpan ts)
    {
        // The first frame assumes a 1/60 s step because there is no previous timestamp.
        double dt = st.LastTs == TimeSpan.Zero ? 1.0 / 60.0 : (ts - st.LastTs).TotalSeconds;
        st.LastTs = ts;
        if (dt <= 0) return;
        // Long gaps are clamped so the integration cannot jump past the target.
        if (dt > PushMaxFrameDt) dt = PushMaxFrameDt;
        // Spring toward 0 with angular frequency 2π/PushResponseSec and damping 2w (critical);
        // velocity is updated before position.
        double w = Math.PI * 2 / PushResponseSec;
        double a = w * w * (0 - st.Pos) - 2 * w * st.Vel;
        st.Vel += a * dt;
        st.Pos += st.Vel * dt;
        // Settles once within 0.5 px of rest and slower than 12 px/s.
        if (Math.Abs(st.Pos) < 0.5 && Math.Abs(st.Vel) < 12)
        {
            SettlePush(st);
            return;
        }
        ApplyPush(st);
    }

    private void SettlePush(PushStage st)
    {
        st.Frame = null;
        st.Pos = 0;
        st.Vel = 0;
        foreach (Control part in st.LiveParts) part.RenderTransform = null;
        st.Ghost.IsVisible = false;
        st.Ghost.RenderTransform = null;
        st.Ghost.Clip = null;
        // The ghost's current and leftover bitmaps are detached first; their disposal is posted at
        // Background priority instead of running inline.
        var old = st.Ghost.Source as IDisposable;
        var trash = st.Trash;
        st.Ghost.Source = null;
        st.Trash = null;
        Dispatcher.UIThread.Post(() => { old?.Dispose(); trash?.Dispose(); },
            DispatcherPriority.Background);
    }

    private void SettleAllPushes()
    {
        // Settles any month push and drops the week frame reference.
        if (_monthPush is { } m) SettlePush(m);
        _weekFrame = null;
    }

    /// <summary>영역 스냅숏 — 치수 무효·실패면 null(호출부가 연출 없이 스냅 폴백).</summary>
    private static Bitmap Snapshot(Control host)
    {
        double w = host.Bounds.Width, h = host.Bounds.Height;
        if (w < 1 || h < 1) return null;
        // 렌더 배율(DPI) 반영 — 0 이하면 1
        double scale = TopLevel.GetTopLevel(host)?.RenderScaling ?? 1.0;
        if (scale <= 0) scale = 1.0;
        try
        {
            // Pixel size is rounded up: w=100.4 at scale 1.5 gives 151 px and 144 DPI.
            var bmp = new RenderTargetBitmap(new PixelSize(
                Math.Max(1, (int)Math.Ceiling(w * scale)), Math.Max(1, (int)Math.Ceiling(h * scale))),
                new Vector(96 * scale, 96 * scale));
            bmp.Render(host);
            return bmp;
        }
        catch (Exception ex)
        {
            Log.Debug("[캘린더/밀기] 무대 스냅숏 실패 — 연출 건너뜀 kind={Kind} size={W}x{H} scale={Scale}",
                ex.GetType().Name, w, h, scale);
            return null;
        }
    }

    /// <summary>
    /// Invariant formatting keeps '.' as the decimal separator in the transform string whatever the
    /// culture.
    /// </summary>
    private static ITransform TranslateY(double y) =>
        TransformOperations.Parse(FormattableString.Invariant($"translateY({y}px)"));

    private static ITransform TranslateX(double x) =>
        TransformOperations.Parse(FormattableString.Invariant($"translateX({x}px)"));
}

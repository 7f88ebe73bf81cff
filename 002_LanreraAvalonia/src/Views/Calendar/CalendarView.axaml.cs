/*
 * Code-behind for the calendar page: it connects the page's CalendarViewModel to a sidebar view
 * model resolved from the service provider, and turns pointer, tap and key input into view model
 * calls. The constructor subscribes lifecycle and size handlers. OnLoaded runs its setup once: it
 * wires the sidebar, hooks the view model, awaits a refresh, then lays out the month cells, week
 * canvas, now line and switcher knobs. View model property changes are posted to the UI thread and
 * re-run the matching layout step. Inspector handlers find an item id from a DataContext or by
 * walking up the tree, then pass it to the view model, wrapping async work in GuardAsync.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Insights;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Calendar;
using Serilog;

namespace Lanrera.Avalonia.Views.Calendar;

public partial class CalendarView : UserControl
{
    /// <summary>
    /// Set only by WireSidebar, and a non-null value stops the sidebar from being wired a second
    /// time.
    /// </summary>
    private CalendarSidebarViewModel? _sidebarVm;
    /// <summary>
    /// The view model whose PropertyChanged is currently subscribed; HookEditRequest compares it by
    /// reference so the same view model is never subscribed twice.
    /// </summary>
    private CalendarViewModel? _hookedVm;
    /// <summary>
    /// Makes OnLoaded's setup run once even if the view is loaded again, and holds back knob
    /// updates in the SizeChanged handlers until that setup has run.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// Top padding given to the sidebar and inspector hosts when the title band does not span the
    /// window.
    /// </summary>
    private const double CaptionSafeTop = 33;

    // 부모 체인을 타고 오를 때의 길이 가드 — TopLevel에 닿지 못해도 Logical↔Visual이 루프로 이어져
    // 있으면 끝없이 돈다.
    private const int MaxAncestorSteps = 256;

    private TopLevel? _backNavTop;

    private bool _tourHooked;

    private const double PushResponseSec = 0.3;
    private const double PushDamping = 1;
    private const double PushMaxFrameDt = 0.05;
    private const long PushStallMs = 1000;
    private bool _pushProbed;
    private PushStage _monthPush;

    private const double WheelStepThreshold = 1;
    private const int WheelGestureGapMs = 450;
    private const int WheelMaxStepsPerEvent = 3;
    private double _wheelAccum;
    private long _wheelLastTickMs;

    private double _weekScrollX;
    private double _weekTargetX;
    private double _weekFromX;
    private TimeSpan _weekStartTs;
    private Action<TimeSpan>? _weekFrame;
    private bool _weekScrollDriven;

    private MonthDragKind _monthDrag;
    private string? _monthDragItemId;
    private bool _monthDragResizeZone;
    private int _monthDragStartIndex;
    private int _monthDragResizeStartIndex;
    private Point _monthDragStartPoint;
    private int _monthDownClickCount = 1;
    private IPointer? _monthPointer;
    private const double MonthDragThreshold = 5;
    private const double MonthResizeEdgeWidth = 14;

    private DragKind _drag;
    private string? _dragItemId;
    private int _dragStartDay;
    private int _dragEndDay;
    private int _dragStartMinute;
    private int _dragEndMinute;
    private int _dragDurationMinute;
    private int _dragGrabOffsetMinute;
    private int _dragFixedMinute;
    private IPointer? _timelinePointer;
    private const double ResizeHandle = 6;

    /// <summary>
    /// Shorthand for AppCopy.L, which turns a copy key into display text.
    /// </summary>
    private static string L(string key) => AppCopy.L(key);

    public CalendarView()
    {
        // Must run first, because the handlers below reach named controls such as
        // FilterSwitcherGrid, MonthBody and the scope roots.
        InitializeComponent();
        AddPageResources();
        ApplyTitleBand();
        Loaded += OnLoaded;
        DataContextChanged += OnDataContextChanged;
        // Loaded and Unloaded each have several handlers, and they run in the order they are
        // subscribed here.
        Loaded += OnTourLoaded;
        Unloaded += OnTourUnloaded;
        Unloaded += (_, _) => SettleAllPushes();
        Loaded += OnBackNavLoaded;
        Unloaded += OnBackNavUnloaded;
        // The week canvas and now line are recomputed on every resize, but the knobs are only
        // moved once OnLoaded has finished its first pass.
        SizeChanged += (_, _) =>
        {
            UpdateWeekCanvas(true, false);
            UpdateNowLineGeometry();
            if (!_loadedOnce)
            {
                return;
            }
            UpdateScopeKnob(false);
            UpdateFilterKnob(false);
        };
        FilterSwitcherGrid.SizeChanged += (_, _) =>
        {
            if (_loadedOnce)
            {
                UpdateFilterKnob(false);
            }
        };
        // The month cell template is built in code, and every size change of the month body pushes
        // a new cell height.
        MonthBody.ItemTemplate = CreateMonthCellTemplate();
        MonthBody.SizeChanged += (_, _) => PushMonthCellHeight();
        // Tunnel routing lets these wheel handlers see the event on the way down, before any child
        // control gets it.
        MonthScopeRoot.AddHandler(InputElement.PointerWheelChangedEvent, OnMonthWheel, RoutingStrategies.Tunnel);
        TimelineScopeRoot.AddHandler(InputElement.PointerWheelChangedEvent, OnTimelineWheel, RoutingStrategies.Tunnel);
    }

    /// <summary>
    /// An async void handler, so the try/catch is what keeps an exception from escaping onto the
    /// dispatcher; a failure is logged and the rest of the setup is skipped.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        try
        {
            if (_loadedOnce)
            {
                return;
            }
            // Set before the await, so a Loaded event that arrives during the refresh returns at
            // once instead of wiring everything again.
            _loadedOnce = true;
            // The sidebar is wired before the refresh, so the visibility filter, read-only guard
            // and calendar colors are already on the view model when RefreshAsync runs.
            WireSidebar();
            HookEditRequest();
            if (DataContext is CalendarViewModel vm)
            {
                await vm.RefreshAsync();
            }
            // These layout steps run after the refresh, so they measure the refreshed data.
            PushMonthCellHeight();
            UpdateWeekCanvas(true, false);
            UpdateNowLineGeometry();
            UpdateScopeKnob(false);
            UpdateFilterKnob(false);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[CalendarView] 화면 준비 실패 — 남은 준비를 건너뛴다");
        }
    }

    /// <summary>
    /// If there is no provider or no registered sidebar view model, this returns with nothing
    /// wired, and nothing else calls it again.
    /// </summary>
    private void WireSidebar()
    {
        if (_sidebarVm != null)
        {
            return;
        }
        var provider = AppServices.Provider;
        var sidebarVm = provider?.GetService<CalendarSidebarViewModel>();
        if (sidebarVm == null)
        {
            return;
        }
        _sidebarVm = sidebarVm;
        // The sidebar gets its DataContext even when the page's DataContext is not a
        // CalendarViewModel; in that case the body callbacks below are not attached.
        Sidebar.DataContext = sidebarVm;
        if (DataContext is not CalendarViewModel body)
        {
            return;
        }
        // The color update is posted to the UI thread, so SetCalendarColors runs there whichever
        // thread raises the sidebar callback.
        sidebarVm.CalendarsChangedHandler = (IEnumerable<SidebarCalendarItem> cals) =>
            Dispatcher.UIThread.Post(() => body.SetCalendarColors(cals));
        // Method groups are passed, so the body view model asks the sidebar for its current state
        // on every check.
        body.ItemVisibilityFilter = sidebarVm.IsItemVisible;
        body.ItemReadOnlyGuard = sidebarVm.IsItemCalendarReadOnly;
        // Both notices ignore their argument and show a fixed localized banner.
        body.ReadOnlyBlocked = (RemindItem _) =>
            UserNotice.Banner(L("cal.readOnlyBlockedTitle"), L("cal.readOnlyBlockedBody"));
        body.OperationFailed = (string _) =>
            UserNotice.Banner(L("cal.opFailedTitle"), L("cal.opFailedBody"));
        // Applies the current calendars at once, since the callback above only reports later
        // changes.
        body.SetCalendarColors(sidebarVm.Calendars);
        body.WireRemoteSync(sidebarVm);
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        HookEditRequest();
    }

    /// <summary>
    /// Called on first load and on every DataContext change; it drops the PropertyChanged
    /// subscription on the old view model before subscribing to the new one.
    /// </summary>
    private void HookEditRequest()
    {
        if (DataContext is not CalendarViewModel vm || ReferenceEquals(vm, _hookedVm))
        {
            return;
        }
        if (_hookedVm != null)
        {
            _hookedVm.PropertyChanged -= OnVmPropertyChanged;
        }
        _hookedVm = vm;
        // Lets the view model ask the view to open the editor for an item id.
        vm.RequestEditItemById = OpenEditorForItem;
        vm.PropertyChanged += OnVmPropertyChanged;
    }

    /// <summary>
    /// Matches property names as strings, and every case posts its work to the UI thread instead of
    /// running it inline.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case "ShowNowLine":
            case "NowDayIndex":
            case "NowLineTop":
                Dispatcher.UIThread.Post(UpdateNowLineGeometry);
                return;
            case "Scope":
                Dispatcher.UIThread.Post(() =>
                {
                    UpdateScopeKnob(true);
                    UpdateWeekCanvas(true, false);
                });
                return;
            case "TimelineSelectedIndex":
            case "TimelineDayCount":
                // _weekScrollDriven is read now, before the post, so the deferred handler sees the
                // value it had when the selection changed.
                var scrollDriven = _weekScrollDriven;
                Dispatcher.UIThread.Post(() => OnTimelineSelectionChanged(scrollDriven));
                return;
            case "TimedLayouts":
                Dispatcher.UIThread.Post(RenderTimelineEvents);
                return;
            case "Filter":
                Dispatcher.UIThread.Post(() => UpdateFilterKnob(true));
                break;
        }
    }

    /// <summary>
    /// Two layouts: a title band spanning the window is shown at the title strip height and the
    /// hosts get no padding; otherwise the hosts are padded by CaptionSafeTop and the band is left
    /// untouched.
    /// </summary>
    private void ApplyTitleBand()
    {
        var titleBar = WindowTitleBar.Current;
        if (titleBar.TitleBandSpansWindow)
        {
            TitleBand.Height = titleBar.TitleStripHeight;
            TitleBand.IsVisible = true;
            SidebarHost.Padding = default;
            InspectorHost.Padding = default;
            return;
        }
        SidebarHost.Padding = new Thickness(0, CaptionSafeTop, 0, 0);
        InspectorHost.Padding = new Thickness(0, CaptionSafeTop, 0, 0);
    }

    /// <summary>
    /// Selects the item before starting the inspector edit for the same id; the view model's
    /// RequestEditItemById also comes here.
    /// </summary>
    private void OpenEditorForItem(string itemId)
    {
        if (DataContext is not CalendarViewModel vm)
        {
            return;
        }
        vm.SelectItem(itemId);
        vm.BeginInspectorEdit(itemId);
    }

    private void OnInspectorEditToggleDetail(object? sender, RoutedEventArgs e)
    {
        (DataContext as CalendarViewModel)?.ToggleInspectorDetail();
    }

    /// <summary>
    /// Selects the day only when it is not already selected, but marks the tap handled either way
    /// so it goes no further.
    /// </summary>
    private void OnMonthCellTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is MonthCellViewModel cell
            && DataContext is CalendarViewModel vm)
        {
            if (!vm.IsSelectedDay(cell.Day))
            {
                vm.SelectMonthDay(cell.Day);
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only swallows the double tap, so it has no effect on the month cell.
    /// </summary>
    private void OnMonthCellDoubleTapped(object? sender, TappedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// A single tap on a chip selects the item, and a double tap opens its editor.
    /// </summary>
    private void OnEventChipTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm)
        {
            return;
        }
        var id = ItemIdOf((sender as Control)?.DataContext);
        if (id == null)
        {
            return;
        }
        vm.SelectItem(id);
        e.Handled = true;
    }

    private void OnEventChipDoubleTapped(object? sender, TappedEventArgs e)
    {
        var id = ItemIdOf((sender as Control)?.DataContext);
        if (id == null)
        {
            return;
        }
        OpenEditorForItem(id);
        e.Handled = true;
    }

    /// <summary>
    /// Only a left press counts, and the step comes from the control's Tag parsed as an invariant
    /// integer: a Tag of "-1" calls StepAllDayRows(-1), while a missing or non-numeric Tag does
    /// nothing.
    /// </summary>
    private void OnAllDayStepperPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not CalendarViewModel vm || sender is not Control control)
        {
            return;
        }
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }
        if (!int.TryParse(control.Tag as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var step))
        {
            return;
        }
        vm.StepAllDayRows(step);
        e.Handled = true;
    }

    /// <summary>
    /// Double taps that land inside an open edit card are ignored, so double-clicking in an edit
    /// field does not restart the edit.
    /// </summary>
    private async void OnInspectorItemDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (IsInsideEditCard(e.Source))
        {
            return;
        }
        if (DataContext is not CalendarViewModel vm)
        {
            return;
        }
        // Takes the id of the row that was hit, or else the selected item's id; a linked email
        // opens the mail instead of the editor.
        var id = RowItemIdOf(e.Source) ?? vm.SelectedItem?.Id;
        if (id == null)
        {
            return;
        }
        if (vm.IsLinkedEmail(id))
        {
            await vm.GuardAsync("메일 열기", () => vm.OpenLinkedEmailAsync(id));
        }
        else
        {
            OpenEditorForItem(id);
        }
    }

    /// <summary>
    /// Walks up from the event source and returns the first InspectorItem DataContext it meets,
    /// giving up after MaxAncestorSteps or at the top.
    /// </summary>
    private static string? RowItemIdOf(object? source)
    {
        var element = source as StyledElement;
        for (int step = 0; element != null && step < MaxAncestorSteps; step++, element = UpOne(element))
        {
            if (element.DataContext is InspectorItem item)
            {
                return item.ItemId;
            }
        }
        return null;
    }

    /// <summary>
    /// True when an ancestor is a Panel with the editCard class, or a ListBoxItem whose
    /// InspectorItem is being edited.
    /// </summary>
    private static bool IsInsideEditCard(object? element)
    {
        var current = element as StyledElement;
        for (int step = 0; current != null && step < MaxAncestorSteps; step++, current = UpOne(current))
        {
            if (current is Panel panel && panel.Classes.Contains("editCard"))
            {
                return true;
            }
            if (current is ListBoxItem && current.DataContext is InspectorItem { IsEditing: true })
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Prefers the logical parent and falls back to the visual parent; a TopLevel ends the walk by
    /// returning null.
    /// </summary>
    private static StyledElement? UpOne(StyledElement v)
    {
        if (v is TopLevel)
        {
            return null;
        }
        return v.Parent ?? (v is Visual visual ? visual.GetVisualParent() : null);
    }

    /// <summary>
    /// Acts only while the inspector is editing and only on keys no one has handled yet.
    /// </summary>
    private void OnEditCardKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled || DataContext is not CalendarViewModel vm || !vm.IsInspectorEditing)
        {
            return;
        }
        // This enum range covers the page, Home/End and arrow keys, which are marked handled so
        // they go no further.
        if (e.Key is >= Key.PageUp and <= Key.Down)
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            // Escape cancels the edit through GuardAsync without awaiting it.
            _ = vm.GuardAsync("일정 편집 취소", vm.CancelInspectorEditAsync);
            return;
        }
        if (e.Key != Key.Enter)
        {
            return;
        }
        // An Enter that confirms IME composition in a text box must not save the edit.
        if (e.Source is TextBox source && IsComposing(source))
        {
            return;
        }
        // Alt+Enter never saves; in a single-line title box it inserts a newline instead.
        if ((e.KeyModifiers & KeyModifiers.Alt) != 0)
        {
            if (e.Source is TextBox tb && !tb.AcceptsReturn && tb.Classes.Contains("editTitle"))
            {
                e.Handled = true;
                InsertNewline(tb);
            }
            return;
        }
        e.Handled = true;
        // Plain Enter saves, posted to run after this key event is done.
        Dispatcher.UIThread.Post(SaveInspectorEditAsync);
    }

    /// <summary>
    /// Composition is in progress when any TextPresenter inside the box holds non-empty preedit
    /// text.
    /// </summary>
    private static bool IsComposing(TextBox tb)
    {
        foreach (var visual in tb.GetVisualDescendants())
        {
            if (visual is TextPresenter presenter
                && !string.IsNullOrEmpty(presenter.GetValue(TextPresenter.PreeditTextProperty)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces the selection with a newline and puts the caret after it. For "abcd" with the
    /// selection from 4 back to 1, start is 1 and end is 4, giving "a\n" and a caret at 2. Clamping
    /// keeps stale indexes within the text.
    /// </summary>
    private static void InsertNewline(TextBox tb)
    {
        var text = tb.Text ?? "";
        int start = Math.Clamp(Math.Min(tb.SelectionStart, tb.SelectionEnd), 0, text.Length);
        int end = Math.Clamp(Math.Max(tb.SelectionStart, tb.SelectionEnd), 0, text.Length);
        tb.Text = text.Substring(0, start) + "\n" + text.Substring(end);
        tb.CaretIndex = start + 1;
        tb.SelectionStart = tb.SelectionEnd = start + 1;
    }

    private static string? ItemIdFromActionButton(object? sender)
    {
        if ((sender as Control)?.DataContext is not InspectorItem item)
        {
            return null;
        }
        return item.ItemId;
    }

    private void OnInspectorRowEdit(object? sender, RoutedEventArgs e)
    {
        var id = ItemIdFromActionButton(sender);
        if (id == null)
        {
            return;
        }
        OpenEditorForItem(id);
    }

    /// <summary>
    /// The item whose date popover was opened last; each pick writes its DisplayStart.
    /// </summary>
    private InspectorItem? _datePickItem;

    // The date chip opens its popover on the item's start; each pick moves the start, and closing commits.
    private void OnInspectorDateChipClick(object? sender, RoutedEventArgs e)
    {
        // Expects the chip's parent Panel to hold a Popup whose child is an InspectorDatePopover;
        // First throws if no Popup is there.
        if (sender is not Control { DataContext: InspectorItem item, Parent: Panel row }) return;
        var popup = row.Children.OfType<global::Avalonia.Controls.Primitives.Popup>().First();
        var picker = (InspectorDatePopover)popup.Child!;
        _datePickItem = item;
        // Removing before adding leaves exactly one handler on a popover that is opened again and
        // again.
        picker.ValueChanged -= OnInspectorDatePicked;
        picker.ValueChanged += OnInspectorDatePicked;
        picker.Show(item.DisplayStart, item.IsAllDay, null, new CalendarDateFormat(InsightLocalizer.Culture, AppCopy.L));
        popup.IsOpen = true;
    }

    private void OnInspectorDatePicked(DateTime value)
    {
        if (_datePickItem != null) _datePickItem.DisplayStart = value;
    }

    /// <summary>
    /// Dates are committed only when the popover closes, so picks made while it is open only move
    /// DisplayStart.
    /// </summary>
    private void OnInspectorDateChipClosed(object? sender, EventArgs e)
    {
        if ((sender as Control)?.DataContext is InspectorItem item)
        {
            item.CommitDates();
        }
    }

    /// <summary>
    /// The row actions for duplicate, delete and open mail all take the id from the button's
    /// InspectorItem and run the view model call inside GuardAsync with a labelled action name.
    /// </summary>
    private async void OnInspectorRowDuplicate(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm)
        {
            var id = ItemIdFromActionButton(sender);
            if (id != null)
            {
                await vm.GuardAsync("일정 복제", () => vm.DuplicateItemAsync(id));
            }
        }
    }

    private async void OnInspectorRowDelete(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm)
        {
            var id = ItemIdFromActionButton(sender);
            if (id != null)
            {
                await vm.GuardAsync("일정 삭제", () => vm.DeleteItemAsync(id));
            }
        }
    }

    private async void OnInspectorRowOpenEmail(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm)
        {
            var id = ItemIdFromActionButton(sender);
            if (id != null)
            {
                await vm.GuardAsync("메일 열기", () => vm.OpenLinkedEmailAsync(id));
            }
        }
    }

    /// <summary>
    /// Unlike the other row actions, the jump is a synchronous call with no GuardAsync wrapper.
    /// </summary>
    private void OnInspectorRowJump(object? sender, RoutedEventArgs e)
    {
        if (DataContext is CalendarViewModel vm)
        {
            var id = ItemIdFromActionButton(sender);
            if (id != null)
            {
                vm.JumpToItem(id);
            }
        }
    }
}

/*
 * Builds a calendar sidebar entirely in code from a shared CalendarSidebarViewModel, with one card
 * per account and one row per calendar. The view attaches to the VM through DataContext or Loaded
 * and calls its Start once, after the control is loaded. It then listens to PropertyChanged on the
 * UI thread and rebuilds either the sync pill or the whole list of account cards. Expand and
 * collapse state per account is the only state kept in the view, and it survives each rebuild.
 * Taps and menu items call VM methods or dialog prompts, and failures are logged and shown in a
 * notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Calendar;

namespace Lanrera.Avalonia.Views.Calendar;

// macOS Calendar 스타일 캘린더 사이드바.
// 데이터와 동작은 공유 CalendarSidebarViewModel에 위임한다.
//   • 텍스트/구조는 XAML 바인딩 대신 프로그램이 매 갱신마다 다시 만들고(VM이 데이터 변경을 알리면
//     RefreshContent()가 계정 섹션을 전부 비운 뒤 다시 만든다),
//   • 로딩(Loading)·비어 있음(Empty) 두 상태를 명시한다(LoadingOverlay/EmptyLabel),
//   • 계정별 펼침/접힘은 메모리 상태로만 유지하고(화면 항목을 치워도 사라지지 않도록),
//     계정 체크박스 클릭으로 그 계정의 모든 캘린더가 한 번에 가시성 토글된다.
public partial class CalendarSidebarView : UserControl
{
    /// <summary>
    /// The view model currently in use. Only Attach replaces it, and every method that builds
    /// content returns early or is never reached while it is null.
    /// </summary>
    private CalendarSidebarViewModel? _vm;
    /// <summary>
    /// Set after the first Start call and never cleared, so Start runs at most once for this
    /// control, even if a different VM is attached later.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Set on the first Loaded and never reset on Unloaded. It stops TryStart from starting the VM
    /// before the view is in the tree.
    /// </summary>
    private bool _isLoaded;

    // 계정별로 마지막으로 사용자가 펼침/접힘 상태만 메모리에 유지.
    private readonly Dictionary<string, bool> _expandedByAccount = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One hand cursor, shared as a static by every clickable header, checkbox, add button and
    /// calendar row.
    /// </summary>
    private static Cursor HandCursor { get; } = new(StandardCursorType.Hand);

    // HIG 톤: 짧은 접기/펼기.
    private static readonly SplineEasing RowsEasing = new(new KeySpline(0.42, 0, 0.58, 1));
    /// <summary>
    /// Expand takes 160 ms and collapse takes 140 ms. AnimateRows uses the same value for the
    /// opacity transition and for the delay before hiding.
    /// </summary>
    private static readonly TimeSpan RowsExpandDuration = TimeSpan.FromSeconds(0.16);
    private static readonly TimeSpan RowsCollapseDuration = TimeSpan.FromSeconds(0.14);

    /// <summary>
    /// Both overloads forward to AppCopy.L to get localized text by key.
    /// </summary>
    private static string L(string key) => AppCopy.L(key);
    private static string L(string key, params object[] args) => AppCopy.L(key, args);

    /// <summary>
    /// All wiring is through three events, so the view works whether DataContext is set before or
    /// after the control loads.
    /// </summary>
    public CalendarSidebarView()
    {
        InitializeComponent();

        Loaded += (_, _) =>
        {
            _isLoaded = true;
            // If Attach already ran, the handler is removed and then added again, so a reload
            // after Unloaded ends with exactly one subscription.
            if (_vm is null && DataContext is CalendarSidebarViewModel bound) Attach(bound);
            else if (_vm is not null) { _vm.PropertyChanged -= OnVmPropertyChanged; _vm.PropertyChanged += OnVmPropertyChanged; }
            // Starts the VM now that _isLoaded is true, then rebuilds, because VM state may have
            // changed while the view was unloaded.
            TryStart();
            RefreshAll();
        };
        // 사이드바 서브트리는 Loaded/Unloaded가 반복되므로 Unloaded에서 VM 핸들러를 뺀다(다시 로드되면 재부착).
        Unloaded += (_, _) =>
        {
            if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
        };
        DataContextChanged += (_, _) =>
        {
            // A DataContext of any other type, or null, leaves the current _vm and its
            // subscription in place.
            if (DataContext is CalendarSidebarViewModel vm) Attach(vm);
        };
    }

    private void Attach(CalendarSidebarViewModel vm)
    {
        // Reattaching the same instance does nothing, which avoids a second subscription and a
        // needless rebuild.
        if (ReferenceEquals(_vm, vm)) return;
        if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;             // 이전 핸들러 해제
        _vm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;                                   // 한 번만 부착
        TryStart();
        RefreshAll();
    }

    // 로드되고 VM이 붙은 뒤 VM을 한 번만 시작.
    private void TryStart()
    {
        // Example: DataContext is set before load, so Attach calls TryStart and returns here
        // because _isLoaded is false. The Loaded handler later sets the flag and starts the VM.
        if (_startedOnce || !_isLoaded || _vm is null) return;
        _startedOnce = true;
        _vm.Start();
    }

    // VM 변경을 UI 스레드에서 프로그램 갱신으로 반영.
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Events raised off the UI thread are posted back to this same handler with the same
        // arguments, because it changes controls.
        if (!Dispatcher.UIThread.CheckAccess()) { Dispatcher.UIThread.Post(() => OnVmPropertyChanged(sender, e)); return; }
        switch (e.PropertyName)
        {
            case nameof(CalendarSidebarViewModel.SyncMessage):
            case nameof(CalendarSidebarViewModel.IsSyncing):
            case nameof(CalendarSidebarViewModel.IsLoading):
            case nameof(CalendarSidebarViewModel.HasVisibleGoogleCalendars):
                RefreshSyncPill();
                // IsLoading also decides whether the loading overlay or the card list is shown, so
                // it rebuilds the content as well as the pill.
                if (e.PropertyName == nameof(CalendarSidebarViewModel.IsLoading)) RefreshContent();
                break;
            case nameof(CalendarSidebarViewModel.Calendars):
                RefreshContent();
                break;
        }
    }

    private void RefreshAll()
    {
        RefreshSyncPill();
        RefreshContent();
    }

    // MARK: - Sync pill

    private void RefreshSyncPill()
    {
        // States are checked in priority order: loading, then syncing, then no visible Google
        // calendars, then a non-blank sync message, then idle.
        if (_vm is null) return;
        string text; string colorKey;
        if (_vm.IsLoading) { text = L("cal.loadingCalendars"); colorKey = "LanreraNavSecondaryTextBrush"; }
        else if (_vm.IsSyncing) { text = L("cal.syncingNow"); colorKey = "LanreraSystemBlueBrush"; }
        else if (!_vm.HasVisibleGoogleCalendars) { text = L("cal.syncNoGoogle"); colorKey = "LanreraSystemGrayBrush"; }
        else if (!string.IsNullOrWhiteSpace(_vm.SyncMessage)) { text = _vm.SyncMessage.Trim(); colorKey = "LanreraSystemGreenBrush"; }
        else { text = L("cal.syncIdle"); colorKey = "LanreraNavSecondaryTextBrush"; }
        SyncLabel.Text = text;
        // If the brush key is missing in the current theme, Brush falls back to gray.
        SyncDot.Fill = Brush(colorKey);
    }

    // MARK: - Content

    private void RefreshContent()
    {
        if (_vm is null) return;
        LoadingLabel.Text = L("cal.loadingCalendars");
        // The overlay appears only while loading with no calendars yet. A reload that already has
        // calendars keeps the list visible.
        var loading = _vm.IsLoading && _vm.Calendars.Count == 0;
        LoadingOverlay.IsVisible = loading;
        LoadingSpinner.IsSpinning = loading;
        SectionsScroll.IsVisible = !loading;
        // Returns before clearing SectionsStack, so the old cards stay in place, hidden behind the
        // invisible scroll viewer, until loading ends.
        if (loading) { EmptyLabel.IsVisible = false; return; }

        SectionsStack.Children.Clear();
        // Iterates over a snapshot of Accounts, so the loop does not enumerate the VM's live
        // collection while it builds the cards.
        foreach (var account in _vm.Accounts.ToList()) SectionsStack.Children.Add(BuildAccountSection(account));

        EmptyLabel.Text = L("cal.sidebar.empty");
        // The empty message appears only when there are no accounts and no calendars. One account
        // with zero calendars still gets a card and no message.
        EmptyLabel.IsVisible = _vm.Accounts.Count == 0 && _vm.Calendars.Count == 0;
    }

    // MARK: - Account section

    // 계정 카드: 헤더(계정 체크박스[전체 표시/숨김] + 계정명[접기] + 제공사 텍스트·우측 +[추가, 클라우드만]) +
    // 캘린더 행(표시 체크 원 + 이름, 원격 캘린더는 행별 컨텍스트 메뉴(색상·이름 변경·삭제)).
    private Border BuildAccountSection(string account)
    {
        // Only RefreshContent calls this, after its null check, so _vm is set here. The lambdas
        // capture this local copy.
        var vm = _vm!;
        var rows = vm.RowsFor(account);
        var isAccountVisible = vm.IsAccountVisible(account);
        // An account with no saved state starts expanded.
        var expanded = _expandedByAccount.TryGetValue(account, out var e) ? e : true;

        var card = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = Brush("LanreraCalAccountCardBrush"),
            BorderBrush = Brush("LanreraCalAccountCardBorderBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10),
        };
        // Avalonia.Layout is fully qualified because this namespace is itself under Lanrera.Avalonia,
        // which would otherwise shadow it.
        var content = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical, Spacing = 8 };

        // 헤더 행.
        var header = new Grid { ColumnSpacing = 6 };
        // Four columns: the checkbox, the name area (takes the remaining width so the name can be
        // trimmed), the provider tag and the add button.
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        header.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        var checkbox = new SymbolIcon
        {
            Symbol = isAccountVisible ? "checkmark.square.fill" : "square",
            PointSize = 14,
            Weight = SymbolWeight.Semibold,
            Brush = isAccountVisible ? Brush("LanreraAccentColorBrush") : Brush("LanreraCalTertiaryTextBrush"),
            FallbackData = FallbackGeometry(isAccountVisible ? "LanreraIcon.CheckSquare" : "LanreraIcon.Square"),
            FallbackSize = 14,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        var checkboxBox = new Border
        {
            Width = 14, Height = 14,
            Background = Brushes.Transparent,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Cursor = HandCursor,
            Child = checkbox,
        };
        // The tap is marked handled so it doesn't bubble up to the card. Hiding the account is
        // done by the VM, not by changing the icon here.
        checkboxBox.Tapped += (_, e) => { vm.ToggleAccountVisibility(account); e.Handled = true; };
        Grid.SetColumn(checkboxBox, 0);
        header.Children.Add(checkboxBox);

        var chevron = new SymbolIcon
        {
            Symbol = expanded ? "chevron.down" : "chevron.right",
            PointSize = 9,
            Weight = SymbolWeight.Bold,
            Brush = Brush("LanreraNavSecondaryTextBrush"),
            FallbackData = FallbackGeometry(expanded ? "LanreraIcon.ChevronDown" : "LanreraIcon.ChevronRight"),
            FallbackSize = 9,
            HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // A fixed 10×10 box keeps the name from shifting when the chevron switches between its
        // down and right glyphs.
        var chevronBox = new Border { Width = 10, Height = 10, Child = chevron, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };

        var nameLabel = new TextBlock
        {
            Text = DisplayAccount(account),
            FontSize = 12, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = isAccountVisible ? Brush("LanreraNavTextBrush") : Brush("LanreraNavSecondaryTextBrush"),
        };
        var headerContent = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Horizontal,
            Spacing = 6,
            Background = Brushes.Transparent,                 // 빈 영역도 탭 히트
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Cursor = HandCursor,
        };
        headerContent.Children.Add(chevronBox);
        headerContent.Children.Add(nameLabel);
        Grid.SetColumn(headerContent, 1);
        header.Children.Add(headerContent);

        // A null label leaves column 2 empty, and the add button keeps its own column 3.
        var providerLabel = vm.ProviderLabelFor(account);
        if (providerLabel is not null)
        {
            var tag = new TextBlock
            {
                Text = providerLabel, FontSize = 11, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Foreground = Brush("LanreraNavSecondaryTextBrush"),
                Opacity = isAccountVisible ? 1 : 0.55,
            };
            Grid.SetColumn(tag, 2);
            header.Children.Add(tag);
        }

        // 계정 단위 + — 클라우드 카드에서만.
        var rowsPanel = new StackPanel
        {
            Orientation = global::Avalonia.Layout.Orientation.Vertical, Spacing = 4, Margin = new Thickness(8, 0, 0, 0),
            Opacity = isAccountVisible ? 1 : 0.55,
            IsVisible = expanded,
        };
        // The add button is created only when the VM reports a cloud account, and it creates the
        // new calendar under that account.
        if (vm.IsCloudAccount(account))
        {
            var addBox = new Border
            {
                Width = 16, Height = 16,
                Background = Brushes.Transparent,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Cursor = HandCursor,
                Child = new SymbolIcon
                {
                    Symbol = "plus", PointSize = 10, Weight = SymbolWeight.Semibold,
                    Brush = Brush("LanreraCalTertiaryTextBrush"),
                    FallbackData = FallbackGeometry("LanreraIcon.Plus"), FallbackSize = 10,
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                    VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                },
            };
            ToolTip.SetTip(addBox, L("cal.addCalendar"));
            addBox.Tapped += (_, e) => { HandleAddCalendar(account); e.Handled = true; };
            Grid.SetColumn(addBox, 3);
            header.Children.Add(addBox);
        }

        // 계정명 영역 탭(체크박스 제외) → 펼침 토글(행 영역만 애니메이션으로 토글).
        headerContent.Tapped += (_, e) =>
        {
            // Reads the stored state with the same default of true as at build time, then flips
            // it. Example: an unseen account is taken as open, so the first tap stores false.
            var open = !(_expandedByAccount.TryGetValue(account, out var w) ? w : true);
            _expandedByAccount[account] = open;
            chevron.Symbol = open ? "chevron.down" : "chevron.right";
            chevron.FallbackData = FallbackGeometry(open ? "LanreraIcon.ChevronDown" : "LanreraIcon.ChevronRight");
            // Updates the chevron and animates the rows in place without rebuilding, and the
            // stored value carries the state over to the next rebuild.
            AnimateRows(rowsPanel, expand: open, targetOpacity: isAccountVisible ? 1 : 0.55);
        };

        content.Children.Add(header);

        // 캘린더 행들.
        foreach (var calendar in rows) rowsPanel.Children.Add(BuildCalendarRow(calendar));
        content.Children.Add(rowsPanel);

        card.Child = content;
        return card;
    }

    // MARK: - Calendar row

    private Border BuildCalendarRow(CalendarRow calendar)
    {
        var vm = _vm!;
        // If the colour string is missing or can't be parsed, the theme's accent colour is used,
        // or a fixed blue if that brush is not a solid colour.
        var color = ParseColor(calendar.ColorHex) ?? AccentBlue;
        var row = new Border
        {
            Padding = new Thickness(2, 4, 2, 4),
            Background = Brushes.Transparent,
            Cursor = HandCursor,
        };
        ToolTip.SetTip(row, calendar.Name);

        // 행: 캘린더 색의 표시 체크 원 + 이름(잘림), 읽기 전용이면 아래에 표시.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var check = new Border
        {
            Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1.4),
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 7, 0),
            BorderBrush = new SolidColorBrush(calendar.IsVisible ? color : Tertiary(), 1),
            Background = calendar.IsVisible ? new SolidColorBrush(color, 1) : Brushes.Transparent,
        };
        Grid.SetColumn(check, 0);
        grid.Children.Add(check);

        var meta = new StackPanel { Orientation = global::Avalonia.Layout.Orientation.Vertical, Spacing = 1, VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center };
        meta.Children.Add(new TextBlock
        {
            Text = calendar.Name, FontSize = 12, FontWeight = FontWeight.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("LanreraNavTextBrush"),
        });
        // Calendars that can't be written get a small read-only caption under the name.
        if (!calendar.IsWritable)
        {
            meta.Children.Add(new TextBlock
            {
                Text = L("cal.readOnly"), FontSize = 9, FontWeight = FontWeight.SemiBold,
                Foreground = Brush("LanreraNavSecondaryTextBrush"),
            });
        }
        Grid.SetColumn(meta, 1);
        grid.Children.Add(meta);

        row.Child = grid;
        // A tap anywhere on the row toggles the calendar by Id through the VM. It is not marked
        // handled.
        row.Tapped += (_, _) => vm.ToggleVisibility(calendar.Id);

        // 행 컨텍스트 메뉴(색상·이름 변경·삭제)는 원격 캘린더에만.
        if (calendar.IsRemote) row.ContextMenu = BuildRowContextMenu(calendar);

        return row;
    }

    private ContextMenu BuildRowContextMenu(CalendarRow calendar)
    {
        var vm = _vm!;
        var menu = new ContextMenu();

        var colorMenu = new MenuItem { Header = L("cal.changeColor") };
        // One checkable item per preset colour. The header is a single space, so the colour swatch
        // is all that shows.
        foreach (var preset in CalendarSidebarViewModel.ColorPresets)
        {
            var item = new MenuItem { Header = " " };
            var swatch = new Border { Width = 14, Height = 14 };
            swatch.Child = new Ellipse
            {
                Width = 12, Height = 12,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
                Fill = ParseColor(preset) is { } swatchColor ? new SolidColorBrush(swatchColor, 1) : Brush("LanreraSystemBlueBrush"),
            };
            item.Icon = swatch;
            // Keeps a per-iteration copy of the preset for the async click handler.
            var captured = preset;
            item.Click += async (_, _) => await vm.UpdateColorAsync(calendar.Id, captured);
            item.ToggleType = MenuItemToggleType.CheckBox;
            // The current colour is ticked by comparing hex strings without regard to case, so
            // "#ff0000" matches "#FF0000".
            item.IsChecked = string.Equals(preset, calendar.ColorHex, StringComparison.OrdinalIgnoreCase);
            colorMenu.Items.Add(item);
        }
        menu.Items.Add(colorMenu);

        var renameItem = new MenuItem { Header = L("cal.renameCalendar") };
        // Renaming is disabled for read-only calendars. Changing the colour has no such check
        // here.
        renameItem.IsEnabled = calendar.IsWritable;
        renameItem.Click += (_, _) => HandleRename(calendar);
        menu.Items.Add(renameItem);

        menu.Items.Add(new Separator());

        var deleteItem = new MenuItem { Header = L("cal.deleteCalendar") };
        // Delete requires a writable calendar that is not the primary one. HandleDelete checks
        // IsPrimary again before it runs.
        deleteItem.IsEnabled = calendar.IsWritable && !calendar.IsPrimary;
        deleteItem.Click += (_, _) => HandleDelete(calendar);
        menu.Items.Add(deleteItem);

        return menu;
    }

    // MARK: - CRUD (다이얼로그 프롬프트는 CalendarPrompts 재사용)

    private static void NotifyFailure(string titleKey) => UserPrompt.Notify(L(titleKey), null, L("common.ok"));

    /// <summary>
    /// Asks for confirmation first. A false result from DeleteAsync and a thrown exception both
    /// show the same failure notice, and the exception is also logged.
    /// </summary>
    private async void HandleDelete(CalendarRow calendar)
    {
        if (_vm is null || calendar.IsPrimary) return;
        if (!await CalendarPrompts.ConfirmDeleteAsync(this, calendar.Name)) return;
        try { if (!await _vm.DeleteAsync(calendar.Id)) NotifyFailure("cal.deleteCalendarFailed"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "[캘린더] 캘린더 삭제 실패 id={Id}", calendar.Id); NotifyFailure("cal.deleteCalendarFailed"); }
    }

    private async void HandleRename(CalendarRow calendar)
    {
        if (_vm is null) return;
        // A cancelled prompt gives null and whitespace trims to empty, so both return here, as
        // does a name left unchanged.
        var name = (await CalendarPrompts.RenameAsync(this, calendar.Name))?.Trim();
        if (string.IsNullOrEmpty(name) || name == calendar.Name) return;
        try { if (!await _vm.RenameAsync(calendar.Id, name)) NotifyFailure("cal.renameCalendarFailed"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "[캘린더] 캘린더 이름 변경 실패 id={Id}", calendar.Id); NotifyFailure("cal.renameCalendarFailed"); }
    }

    // 계정 헤더 + — 이름·색상 입력 후 해당 계정 소유로 생성.
    private async void HandleAddCalendar(string account)
    {
        if (_vm is null) return;
        // Returns when the prompt gives no result. The name is trimmed, and the colour is passed
        // on as entered.
        if (await CalendarPrompts.AddCalendarAsync(this) is not { } input) return;
        var name = input.Name.Trim();
        if (name.Length == 0) return;   // 빈 이름 입력은 조용히 무시
        // The account is passed through MaskEmails before logging, while the full account string
        // goes to CreateCalendarAsync.
        try { if (!await _vm.CreateCalendarAsync(name, input.ColorHex, account)) NotifyFailure("cal.addCalendarFailed"); }
        catch (Exception ex) { Serilog.Log.Error(ex, "[캘린더] 캘린더 생성 실패 account={Account}", LogPrivacy.MaskEmails(account)); NotifyFailure("cal.addCalendarFailed"); }
    }

    // 계정 본문(행) 펼침/접힘 — Opacity 전이로 페이드하고, 접힘은 전이가 끝난 뒤 숨긴다.
    private static void AnimateRows(StackPanel rows, bool expand, double targetOpacity)
    {
        var duration = expand ? RowsExpandDuration : RowsCollapseDuration;
        // 세대 토큰: 펼침/접힘을 빠르게 반복해도 최신 애니메이션만 끝 처리를 한다.
        var token = ((rows.Tag as int?) ?? 0) + 1;
        rows.Tag = token;

        // Opacity 전이만 사용.
        rows.Transitions = null;
        if (expand) { rows.Opacity = 0; rows.IsVisible = true; }
        rows.Transitions = new Transitions
        {
            new DoubleTransition { Property = Visual.OpacityProperty, Duration = duration, Easing = RowsEasing },
        };
        // The target opacity is set in a Render-priority post after the transition is installed,
        // so the change animates rather than jumping.
        Dispatcher.UIThread.Post(() =>
        {
            // When collapsing, the fade goes to 0 while the panel stays visible until the timer
            // runs.
            rows.Opacity = expand ? targetOpacity : 0;
            if (expand) return;
            // 끝 정리(최신 세대만) — 숨기고 다음 펼침을 위해 투명도를 되돌린다.
            DispatcherTimer.RunOnce(() =>
            {
                // Only the newest toggle may finish. Stale timers return without touching the
                // panel.
                if (!Equals(rows.Tag, token)) return;
                rows.Transitions = null;
                rows.IsVisible = false;
                // Restores the full or dimmed opacity while hidden. Transitions were removed
                // first, so this change does not animate.
                rows.Opacity = targetOpacity;
            }, duration);
        }, DispatcherPriority.Render);
    }

    // MARK: - Helpers

    // 계정 표시 이름 — 구글 주소면 '@' 앞부분만, 나머지는 원문.
    private static string DisplayAccount(string account)
    {
        var trimmed = account.Trim();
        var at = trimmed.IndexOf('@');
        // A string with no '@', or one that starts with '@', is returned trimmed as it is.
        if (at <= 0) return trimmed;
        var domain = trimmed[(at + 1)..].ToLowerInvariant();
        return domain is "gmail.com" or "googlemail.com" ? trimmed[..at] : trimmed;
    }

    private static Color? ParseColor(string? hex)
    {
        // Null or blank input gives null without parsing. Otherwise the trimmed text goes to
        // Color.TryParse, and failure also gives null.
        if (string.IsNullOrWhiteSpace(hex)) return null;
        return Color.TryParse(hex.Trim(), out var c) ? c : null;
    }

    /// <summary>
    /// Looks up the key for the current theme variant. A missing key, or a resource that isn't a
    /// brush, gives gray.
    /// </summary>
    private IBrush Brush(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var res) && res is IBrush b ? b : Brushes.Gray;

    /// <summary>
    /// Both colours read the solid colour from the theme brush and fall back to a fixed colour when
    /// the brush is missing or not solid.
    /// </summary>
    private Color AccentBlue => (Brush("LanreraAccentColorBrush") as ISolidColorBrush)?.Color ?? Color.FromRgb(0, 0x7A, 0xFF);
    private Color Tertiary() => (Brush("LanreraCalTertiaryTextBrush") as ISolidColorBrush)?.Color ?? Colors.Gray;

    /// <summary>
    /// Returns null when the key is missing or isn't a Geometry, and SymbolIcon then has no
    /// fallback shape.
    /// </summary>
    private Geometry? FallbackGeometry(string key) =>
        this.TryFindResource(key, ActualThemeVariant, out var res) ? res as Geometry : null;
}

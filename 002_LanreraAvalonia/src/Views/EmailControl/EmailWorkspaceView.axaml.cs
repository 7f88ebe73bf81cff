/*
 * Shows a reading pane and a reply composer side by side in BodyGrid, sizing the reading column
 * from the view model's workspace mode, sidebar state and reading fraction. Hook subscribes to the
 * DataContext's view model, and layout is applied again whenever BodyGrid's width or one of those
 * properties changes. Dragging the splitter writes a new ReadingFraction back to the view model.
 * While loaded, the view raises the host window's minimum size and keeps the previous values in
 * static fields, so only the view that set them restores them. Escape, tunneled from the top
 * level, closes the frontmost popup or overlay before leaving the workspace, and a successful send
 * plays a fold-and-fly animation before exiting.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Microsoft.Extensions.DependencyInjection;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.EmailControl;
using Lanrera.Windows.Views.NetworkCanvas;
using Serilog;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// 작업 화면 Avalonia 뷰 — 읽기 창과 답장 작성기를 나란히 보여 준다.
/// 인스턴스 내부 분할선 상태와 창 최소 크기 보정을 함께 다룬다.
/// </summary>
public partial class EmailWorkspaceView : UserControl
{
    #region 분할선 드래그

    /// <summary>
    /// The view model this view is subscribed to. Only Hook sets it and detaching clears it, so
    /// every handler checks it for null before using it.
    /// </summary>
    private EmailControlViewModel? _vm;

    /// <summary>
    /// _splitPressed stays true from a left-button press on SplitHit until release or capture loss.
    /// _isResizingSplit turns true only after the pointer has moved past SplitDragThreshold.
    /// </summary>
    private bool _splitPressed;
    private bool _isResizingSplit;
    /// <summary>
    /// Pointer X in BodyGrid coordinates at press time; every move measures its delta from this
    /// point.
    /// </summary>
    private double _splitStartX;
    /// <summary>
    /// Reading width captured once when the drag starts, so each move computes from this fixed base
    /// plus the total delta rather than adding up per-move steps.
    /// </summary>
    private double _dragBaseReadingW;

    /// <summary>작성 카드가 접혀 날아가는 전이 시간(초).</summary>
    private const double FoldAndFlySeconds = 0.34;
    /// <summary>접혀 날아간 뒤 화면을 닫기까지 기다리는 시간(초).</summary>
    private const double FoldAndFlyExitSeconds = 0.4;

    /// <summary>fold-and-fly 비행체의 이징 곡선.</summary>
    private static readonly global::Avalonia.Animation.Easings.Easing FlyEasing =
        new global::Avalonia.Animation.Easings.SplineEasing(new global::Avalonia.Animation.KeySpline(0.42, 0, 1, 1));

    /// <summary>
    /// Resting transform of the flying card; FlyTarget moves it 120px left and 140px up, tilts it
    /// -6 degrees and shrinks it to 0.6.
    /// </summary>
    private static readonly global::Avalonia.Media.Transformation.TransformOperations FlyIdentity =
        global::Avalonia.Media.Transformation.TransformOperations.Parse("translate(0px,0px) rotate(0deg) scale(1)");
    private static readonly global::Avalonia.Media.Transformation.TransformOperations FlyTarget =
        global::Avalonia.Media.Transformation.TransformOperations.Parse("translate(-120px,-140px) rotate(-6deg) scale(0.6)");

    #endregion

    /// <summary>읽기+답장 분할 폭 배분을 담당하는 그리드 열(2 = reading, 3 = split)</summary>
    private ColumnDefinition ReadingColumn => BodyGrid.ColumnDefinitions[2];
    /// <summary>
    /// Columns are found by index, so these accessors depend on BodyGrid keeping reading at column
    /// 2 and the split line at column 3.
    /// </summary>
    private ColumnDefinition SplitColumn => BodyGrid.ColumnDefinitions[3];

    public EmailWorkspaceView()
    {
        // Must run first, because ApplyTitleBand and ApplyFlyEasing read named controls created
        // here.
        InitializeComponent();
        ApplyTitleBand();
        ApplyFlyEasing();

        // Only width changes matter; the new width comes from the event args instead of being read
        // from BodyGrid.Bounds.
        BodyGrid.SizeChanged += (_, e) =>
        {
            if (e.WidthChanged && _vm is { } vm)
                ApplyModeLayout(vm, e.NewSize.Width);
        };

        // Hook ignores a DataContext that is the same view model, so repeated notifications do not
        // subscribe twice.
        DataContextChanged += (_, _) => Hook();
    }

    /// <summary>fold-and-fly 이징 — 비행체(<see cref="ComposeFly"/>)의 transition에 코드에서 적용한다.</summary>
    private void ApplyFlyEasing()
    {
        // With no transitions declared there is nothing to ease; items that are not TransitionBase
        // are left as they are.
        if (ComposeFly.Transitions is not { } transitions) return;
        foreach (var transition in transitions)
            if (transition is global::Avalonia.Animation.TransitionBase t) t.Easing = FlyEasing;
    }

    /// <summary>타이틀 띠가 창 전체에 걸치는 플랫폼이면 띠 높이를 맞추고 보인다.</summary>
    private void ApplyTitleBand()
    {
        var tb = WindowTitleBar.Current;
        // If the band does not span the window, it keeps its XAML height and visibility. The arrow
        // margin below is reset in both cases.
        if (tb.TitleBandSpansWindow)
        {
            TitleBand.Height = tb.TitleStripHeight;
            TitleBand.IsVisible = true;
        }
        PrevNextArrows.Margin = new Thickness(0);
    }

    private static string L(string key) => AppCopy.L(key);

    // MARK: - Window

    /// <summary>Escape 키를 터널링으로 받는 최상위 호스트.</summary>
    private TopLevel? _keyHost;

    /// <summary>
    /// Hook is called again here in case DataContext was set before attach or the view was detached
    /// earlier, since detaching clears _vm.
    /// </summary>
    protected override void OnAttachedToVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Hook();

        _keyHost = TopLevel.GetTopLevel(this);
        if (_keyHost is not null)
        {
            // Removing before adding keeps a single handler even if the view attaches more than
            // once. Tunneling lets Escape reach this view before the focused child sees it.
            _keyHost.RemoveHandler(InputElement.KeyDownEvent, OnWorkspaceWindowKeyDown);
            _keyHost.AddHandler(InputElement.KeyDownEvent, OnWorkspaceWindowKeyDown,
                RoutingStrategies.Tunnel);
        }

        var vm = _vm;
        if (vm is null)
            return;

        // Every attach calls OnAppear and applies the layout; the window minimum is left to
        // OnLoaded.
        vm.OnAppear();
        ApplyModeLayout(vm);
        // 창 최소 크기는 <see cref="OnLoaded"/>와 사이드바 변경에서만 잡는다.
    }

    /// <summary>워크스페이스 창 최소 크기는 <see cref="OnLoaded"/>에서 잡는다.</summary>
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // The reason string only appears in log entries.
        ApplyWindowMinimum("뜰 때");
    }

    /// <summary>
    /// Teardown mirrors attach: close the popup, give back the window minimum, drop the key handler
    /// and unsubscribe from the view model. Clearing _vm lets a later Hook subscribe again.
    /// </summary>
    protected override void OnDetachedFromVisualTree(global::Avalonia.VisualTreeAttachmentEventArgs e)
    {
        ActionPanelPopup.IsOpen = false;
        RestoreWindowMinimum();
        if (_keyHost is not null)
        {
            _keyHost.RemoveHandler(InputElement.KeyDownEvent, OnWorkspaceWindowKeyDown);
            _keyHost = null;
        }

        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.SenderVM.PropertyChanged -= OnSenderPropertyChanged;
            _vm = null;
        }

        base.OnDetachedFromVisualTree(e);
    }

    // MARK: - Wiring

    private void Hook()
    {
        // A DataContext that is not an EmailControlViewModel leaves the current subscription as it
        // is.
        if (DataContext is not EmailControlViewModel vm || ReferenceEquals(_vm, vm))
            return;

        if (_vm is not null)
        {
            _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm.SenderVM.PropertyChanged -= OnSenderPropertyChanged;
        }

        _vm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
        vm.SenderVM.PropertyChanged += OnSenderPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these three properties change column widths. Posting makes the layout run on the UI
        // thread whatever thread raised the event.
        if (e.PropertyName is nameof(EmailControlViewModel.WorkspaceMode)
            or nameof(EmailControlViewModel.SidebarCollapsed)
            or nameof(EmailControlViewModel.ReadingFraction))
        {
            if (_vm is { } vm)
                UiThread.Post(() => ApplyModeLayout(vm));
        }

        // 사이드바가 접히거나 펼쳐지면 창 최소 크기도 다시 맞춘다.
        if (e.PropertyName == nameof(EmailControlViewModel.SidebarCollapsed))
        {
            // SidebarCollapsed matches both checks, so it updates the layout and the window
            // minimum.
            UiThread.Post(() => ApplyWindowMinimum("사이드바"));
        }
    }

    private void OnSenderPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only when the flag is true at the moment it is reported, so a reset to false does
        // nothing.
        if (e.PropertyName != nameof(EmailSenderViewModel.ShouldDismissAfterSend))
            return;

        if (_vm is not { SenderVM.ShouldDismissAfterSend: true })
            return;

        // 성공 결과를 보여 주지 않고, 접혀 날아가는 모션 뒤에 바로 닫는다.
        UiThread.Post(PlayFoldAndFly);
    }

    /// <summary>전송 성공 후 작성 카드가 접혀 날아간 뒤 화면을 닫는다.</summary>
    private async void PlayFoldAndFly()
    {
        // This is async void, so every failure is caught here; both the success path and the
        // failure path end with the same reset, EndFlight and exit.
        try
        {
            await ComposeHost.BeginFlightAsync();

            // 초기값을 먼저 대입하고, 렌더 한 번 뒤에 목표값을 넣어 전이가 일어나게 한다.
            ComposeFly.RenderTransform = FlyIdentity;
            ComposeFly.Opacity = 1.0;
            // The target values are posted at Render priority, so the identity values are rendered
            // first and the transitions see a change to animate.
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    ComposeFly.RenderTransform = FlyTarget;
                    ComposeFly.Opacity = 0.0;
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[Workspace] fold-and-fly 목표 대입 실패");
                }
            }, DispatcherPriority.Render);

            // The exit is timed on its own and does not wait for the transition to finish
            // reporting. FoldAndFlyExitSeconds (0.4) runs a little longer than the 0.34 s
            // transition.
            UiTimer.After(TimeSpan.FromSeconds(FoldAndFlyExitSeconds), () =>
            {
                ResetFoldAndFly();
                ComposeHost.EndFlight();
                _ = ExitAsync();
            });
        }
        catch (Exception ex)
        {
            // 모션 실패가 메일 흐름을 멈추면 안 된다 — 원복하고 그대로 닫는다.
            Log.Warning(ex, "[Workspace] fold-and-fly 실패 — 모션 없이 복귀");
            ResetFoldAndFly();
            ComposeHost.EndFlight();
            _ = ExitAsync();
        }
    }

    /// <summary>비행체의 transition을 잠시 떼어 초기값 대입이 곧바로 반영되게 한 뒤 다시 붙인다.</summary>
    private void ResetFoldAndFly()
    {
        try
        {
            // With the transitions detached, the card snaps back to identity instead of animating
            // back. Reattaching the same collection keeps the easing set in ApplyFlyEasing.
            var transitions = ComposeFly.Transitions;
            ComposeFly.Transitions = null;
            ComposeFly.RenderTransform = FlyIdentity;
            ComposeFly.Opacity = 1.0;
            ComposeFly.Transitions = transitions;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workspace] fold-and-fly 원복 실패");
        }
    }

    // MARK: - Layout

    private void ApplyModeLayout(EmailControlViewModel vm, double? bodyWidth = null)
    {
        // DraftOnly collapses the reading and split columns to zero, so the composer takes the
        // whole body.
        if (vm.WorkspaceMode == WorkspaceMode.DraftOnly)
        {
            ReadingColumn.Width = new GridLength(0);
            SplitColumn.Width = new GridLength(0);
            return;
        }

        // In split modes the divider is 1px. The reading width comes from the area left after the
        // sidebar and the view model's fraction.
        SplitColumn.Width = new GridLength(1);
        var areaWidth = WorkspaceSplitLayout.AreaWidth(bodyWidth ?? BodyGrid.Bounds.Width, vm.SidebarCollapsed);
        ReadingColumn.Width = new GridLength(
            WorkspaceSplitLayout.ReadingWidth(areaWidth, vm.ReadingFraction));
    }

    /// <summary>드래그로 인정하기 시작하는 최소 가로 이동 거리.</summary>
    private const double SplitDragThreshold = 1.0;

    /// <summary>창 최소 크기를 보정한 뷰와, 보정 전 창의 최소 크기.</summary>
    private static EmailWorkspaceView? _windowMinOwner;
    /// <summary>
    /// Static, so every instance shares one override record. The owner is the last view that
    /// applied a minimum, and only it may restore one.
    /// </summary>
    private static (Window Window, double Width, double Height)? _windowMinBefore;

    /// <summary>작업 화면 창 최소 크기 보정 — 사이드바 접힘 여부에 맞춰 최소 크기를 바꾸고,
    /// 창 폭이 최소보다 작으면 넓힌다.</summary>
    private void ApplyWindowMinimum(string reason)
    {
        // Three guards: a view model, a Window host (other top levels are skipped) and a laid-out
        // size. Before layout, Bounds is zero and the margins below would be wrong.
        if (_vm is not { } vm)
        {
            Log.Debug("[Workspace/창] 최소 크기 건너뜀 — VM 없음 사유={Reason}", reason);
            return;
        }
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            Log.Information("[Workspace/창] 최소 크기 건너뜀 — 호스트가 창이 아님 host={Host} 사유={Reason}",
                TopLevel.GetTopLevel(this)?.GetType().Name ?? "없음", reason);
            return;
        }
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            Log.Debug("[Workspace/창] 최소 크기 건너뜀 — 배치 전 크기 {W}×{H} 사유={Reason}",
                Bounds.Width, Bounds.Height, reason);
            return;
        }

        // 이 뷰 바깥의 창 여백(가로)과 크롬 높이(세로, 보이는 타이틀 띠 포함).
        var beside = window.ClientSize.Width - Bounds.Width;
        // Example: client 1200×800, view 1000×760 and a visible 28px band give beside = 200 and
        // chrome = 40 + 28 = 68.
        var chrome = (window.ClientSize.Height - Bounds.Height)
                     + (TitleBand.IsVisible ? TitleBand.Bounds.Height : 0);
        var (minWidth, minHeight) = WorkspaceSplitLayout.WindowMinimumFor(beside, chrome, vm.SidebarCollapsed);

        // 같은 창에 대해 이미 원래 값을 저장했다면 다시 덮어쓰지 않는다.
        if (_windowMinOwner is null || _windowMinBefore is not { Window: var owned } || !ReferenceEquals(owned, window))
            _windowMinBefore = (window, window.MinWidth, window.MinHeight);
        // Ownership moves to this view even when the saved original came from an earlier call on
        // the same window. Because of that, the first-saved values are what RestoreWindowMinimum
        // puts back.
        _windowMinOwner = this;

        window.MinWidth = minWidth;
        window.MinHeight = minHeight;

        // 보통 상태의 창이 아니면 창 폭을 바꾸지 않는다.
        var before = window.ClientSize.Width;
        // Maximized or minimized windows keep their size. A null from GrowWidth also leaves the
        // width alone.
        double? target = window.WindowState != WindowState.Normal
            ? null
            : WorkspaceSplitLayout.GrowWidth(before, minWidth);
        if (target is { } grow)
        {
            // 창 폭만 넓히고 창 왼쪽 위 좌표는 그대로 둔다.
            var position = window.Position;
            // Setting Width can move the window on some platforms, so the earlier top-left corner
            // is put back if it changed.
            window.Width = grow;
            if (window.Position != position)
                window.Position = position;
        }

        Log.Debug(
            "[Workspace/창] 최소 크기 {MinW}×{MinH} (옆 {Beside} · 위 {Chrome} · 사이드바접힘 {Collapsed}) 창 {State} 폭 {FromW}→{ToW} 사유={Reason}",
            minWidth, minHeight, beside, chrome, vm.SidebarCollapsed, window.WindowState,
            before, target ?? before, reason);
    }

    /// <summary>창 최소 크기 보정 해제 — 이 화면이 바꾼 최소값을 처음 값으로 돌린다.</summary>
    private void RestoreWindowMinimum()
    {
        // A view that does not own the override does nothing, so one instance cannot undo another
        // instance's minimum.
        if (_windowMinOwner is not { } owner || !ReferenceEquals(owner, this))
            return;
        _windowMinOwner = null;
        if (_windowMinBefore is { } before)
        {
            before.Window.MinWidth = before.Width;
            before.Window.MinHeight = before.Height;
            Log.Debug("[Workspace/창] 최소 크기 되돌림 {MinW}×{MinH}", before.Width, before.Height);
        }
        _windowMinBefore = null;
    }

    // MARK: - Splitter

    private void OnSplitHitPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drags start only in split modes and only with the left button. Capturing the pointer
        // keeps move events coming when the pointer leaves the thin hit area.
        if (_vm is not { WorkspaceMode: not WorkspaceMode.DraftOnly } ||
            e.GetCurrentPoint(SplitHit).Properties.IsLeftButtonPressed is not true)
            return;

        _splitPressed = true;
        _isResizingSplit = false;
        // 컬럼 배치 기준인 BodyGrid 좌표로 잰다.
        _splitStartX = e.GetPosition(BodyGrid).X;
        e.Pointer.Capture(SplitHit);
        e.Handled = true;
    }

    private void OnSplitHitMoved(object? sender, PointerEventArgs e)
    {
        if (!_splitPressed || _vm is not { } vm)
            return;

        var position = e.GetPosition(BodyGrid);
        var deltaX = position.X - _splitStartX;

        var bodyBounds = BodyGrid.Bounds;
        var areaWidth = WorkspaceSplitLayout.AreaWidth(bodyBounds.Width, vm.SidebarCollapsed);
        if (!_isResizingSplit)
        {
            // Moves under 1px after a press are ignored and not marked handled, so a plain click
            // does not start a resize.
            if (Math.Abs(deltaX) < SplitDragThreshold)
                return;

            _isResizingSplit = true;
            // The current layout width is the base. For example, after moving +50px the fraction
            // comes from base + 50, not from the previous frame.
            _dragBaseReadingW = WorkspaceSplitLayout.ReadingWidth(areaWidth, vm.ReadingFraction);
        }

        // 비율 하나만 산출하고 그 값으로 vm.ReadingFraction과 컬럼 폭을 함께 맞춘다.
        if (WorkspaceSplitLayout.DragFraction(areaWidth, _dragBaseReadingW, deltaX) is { } fraction)
        {
            // When DragFraction returns null, the fraction and columns stay unchanged. Otherwise
            // the view model is updated and the columns are applied at once.
            vm.ReadingFraction = fraction;
            ApplyModeLayout(vm);
        }

        e.Handled = true;
    }

    private void OnSplitHitReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_splitPressed)
            return;

        // EndSplitDrag only clears flags, so calling it again when capture is lost is harmless.
        EndSplitDrag();
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture, for example to another control, ends the drag and keeps the last applied
    /// fraction.
    /// </summary>
    private void OnSplitHitCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndSplitDrag();

    private void EndSplitDrag()
    {
        _splitPressed = false;
        _isResizingSplit = false;
    }

    // MARK: - 도구막대 동작

    /// <summary>작업 화면 도구막대가 다루는 메일 — 작성 전용 워크스페이스에서는 없다.</summary>
    private IMailRow? CurrentMail()
    {
        // There is no mail in DraftOnly or without a view model. Otherwise the workspace's own
        // selection wins over the main list's selection.
        if (_vm is not { } vm || vm.WorkspaceMode == WorkspaceMode.DraftOnly) return null;
        return vm.Selected ?? vm.Main.SelectedEmail;
    }

    /// <summary>공유 시트를 연다.</summary>
    private void OnShareClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentMail() is not { } mail) return;
        try
        {
            ActionPanelPopup.IsOpen = false;
            var sheet = new SharePopover();
            sheet.Configure(mail);
            // host is declared before the handlers so their closures see it once Present assigns
            // it; the null check covers callbacks fired before that.
            WindowOverlayHost? host = null;
            sheet.Dismissed += () => host?.Close();
            sheet.ShareCompleted += outcome =>
            {
                // 결과를 알린 뒤 시트를 닫는다.
                if (outcome.Ok)
                    NotificationBannerHost.Current?.Show(L("share.success.title"), L("share.success.body"));
                else
                    NotificationBannerHost.Current?.Show(L("share.fail.title"), outcome.ErrorMessage ?? L("share.fail.title"));
                host?.Close();
            };
            host = WindowOverlayHost.Present(this, sheet.AsSheetCard());
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workspace] 공유 시트 열기 실패");
        }
    }

    /// <summary>팝오버 카드를 화살표가 위에 달린 팝오버 틀로 감싼다.</summary>
    private static Control Gutter(Control card)
    {
        // Wraps any popover card in a chrome with its arrow on top, styled by the class added
        // below.
        var chrome = new MacPopoverChrome { ArrowEdge = MacPopoverEdge.Top,
            Child = card };
        chrome.Classes.Add("macPopover");
        return chrome;
    }

    /// <summary>리마인드 팝오버를 리마인드 버튼 아래에 연다.</summary>
    private void OnRemindClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentMail() is not { } mail) return;
        try
        {
            // ActionPanelPopup is one shared popup; it is closed before its target and child are
            // swapped.
            ActionPanelPopup.IsOpen = false;
            var card = new RemindPopover();
            card.Configure(mail);
            card.Dismissed += () => ActionPanelPopup.IsOpen = false;
            card.Completed += () => ActionPanelPopup.IsOpen = false;
            ActionPanelPopup.PlacementTarget = RemindButton;
            ActionPanelPopup.Child = Gutter(card);
            ActionPanelPopup.IsOpen = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workspace] 리마인드 팝오버 열기 실패");
        }
    }

    /// <summary>라벨 선택 팝오버 — 라벨을 켜고 끄면 메일에 바로 반영한다.</summary>
    private async void OnLabelClick(object? sender, RoutedEventArgs e)
    {
        if (CurrentMail() is not { } mail || _vm is not { } vm) return;
        try
        {
            // Labels are awaited before the popup is touched. The current labels are compared
            // ignoring case, and each toggle is applied right away without being awaited.
            var labels = await vm.AvailableLabelsAsync(mail);
            ActionPanelPopup.IsOpen = false;
            var picker = new LabelPickerPopover();
            picker.Configure(labels, new HashSet<string>(mail.LabelList, StringComparer.OrdinalIgnoreCase),
                "sync.label", "label.empty");
            picker.LabelToggled += (label, add) => vm.Main.ApplyLabelAsync(mail, label, add);
            picker.Dismissed += () => ActionPanelPopup.IsOpen = false;
            ActionPanelPopup.PlacementTarget = LabelButton;
            ActionPanelPopup.Child = Gutter(picker);
            ActionPanelPopup.IsOpen = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workspace] 라벨 팝오버 열기 실패");
        }
    }

    // MARK: - Auto-dismiss

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        _ = ExitAsync();
    }

    private async Task ExitAsync()
    {
        try
        {
            if (_vm is { } vm)
            {
                // ExitAsync on the view model gets a fallback for when leaving needs cleanup. The
                // fallback goes back to Split mode, tries to close the mail detail and, if that
                // fails, releases the canvas overlay. A false result means the exit was cancelled
                // and the draft is kept.
                if (!await vm.ExitAsync(() =>
                {
                    // 메일 상세를 닫지 못하면 캔버스 오버레이를 정리한다.
                    vm.WorkspaceMode = WorkspaceMode.Split;
                    if (AppServices.Provider is { } services
                        && services.GetService<AppStateViewModel>() is { } app
                        && app.CloseEmailDetail())
                        return;
                    ReleaseCanvasOverlay();
                }))
                    Log.Information("[Workspace] 뒤로 취소 — 작성 내용 유지");
            }
            else
            {
                // With no view model there is nothing to confirm, so the view goes straight to the
                // main screen.
                AppServices.Provider?.GetService<AppStateViewModel>()?.GoToMain();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[Workspace] 뒤로 이동 실패");
        }
    }

    /// <summary>캔버스의 메일 오버레이를 정리 — 캔버스 VM을 찾지 못하면 메인 화면으로 돌아간다.</summary>
    private static void ReleaseCanvasOverlay()
    {
        // If no canvas view model resolves, the view falls back to the main screen so it is not
        // left stuck.
        var canvasVM = AppServices.Provider?.GetService<NetworkCanvasViewModel>();
        if (canvasVM is not null)
        {
            canvasVM.CloseMail();
            return;
        }
        Log.Warning("[Workspace] 캔버스 VM 미해석 — 오버레이 해제 불가, MainUI 폴백");
        AppServices.Provider?.GetService<AppStateViewModel>()?.GoToMain();
    }

    /// <summary>
    /// Escape는 가장 앞선 표면부터 닫는다 — 팝오버, 오버레이, 그다음 작업 화면.
    /// </summary>
    private bool HandleWorkspaceEscape(KeyEventArgs e)
    {
        // A handled event is skipped, so tunneled and bubbling calls do not both trigger an exit.
        if (e.Key != Key.Escape || e.Handled)
            return false;

        // 보이지 않는 화면은 키를 소비하지 않는다.
        if (!IsVisible || !IsEffectivelyVisible)
            return false;

        // 글 입력 TextBox(받는 사람 AutoCompleteBox 포함)에서는 소비하지 않는다.
        if (IsTextEntry(e.Source))
            return false;

        // Escape closes surfaces in order: the popup first, then an overlay; only when neither is
        // open does it leave the workspace.
        if (ActionPanelPopup.IsOpen)
        {
            ActionPanelPopup.IsOpen = false;
            e.Handled = true;
            return true;
        }

        if (WindowOverlayHost.TryHandleEscape(this))
        {
            e.Handled = true;
            return true;
        }

        // The key is marked handled before the exit starts, so no other handler also reacts to the
        // same press.
        e.Handled = true;
        _ = ExitAsync();
        return true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // This bubbling path usually sees Escape after the tunneled handler has already marked it
        // handled, and then it passes through to the base.
        if (HandleWorkspaceEscape(e))
            return;

        base.OnKeyDown(e);
    }

    /// <summary>최상위 호스트에서 터널링으로 받은 키를 Escape 처리로 넘긴다.</summary>
    private void OnWorkspaceWindowKeyDown(object? sender, KeyEventArgs e) => HandleWorkspaceEscape(e);

    /// <summary>
    /// AutoCompleteBox is listed too, so Escape inside the recipient field stays with that control.
    /// </summary>
    private static bool IsTextEntry(object? o) => o is TextBox or AutoCompleteBox;

}

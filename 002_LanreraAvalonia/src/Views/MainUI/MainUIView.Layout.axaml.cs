/*
 * Runs the main view's layout and chrome: compose-button colors, the navigator column's animated
 * slide and auto-collapse, the draggable list pane, the action overlays and the undo snackbar
 * popup. Navigator state lives on the view-model. Each change flows through SetNavigatorOpen to
 * OnNavigatorOpenChanged and then into the NavWidthProxy property, whose change handler writes
 * grid column 0 and reruns ApplyPaneLayout for column 2. User window resizes and pane drags share
 * ApplyPaneLayout, with the live-resize timer settling it once the resize stops. Window
 * subscriptions are attached on Loaded and released on Unloaded.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Reactive;
using Avalonia.Threading;
using Lanrera.Avalonia.Controls;
using Lanrera.Avalonia.Views.MainUI.Components;
using Lanrera.Avalonia.Views.Proposal;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Tour;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Lanrera.Avalonia.Views.MainUI;
public partial class MainUIView
{
    /// <summary>
    /// In dark mode the label and icon take the CTA fill color over a dark fill, with a 1 px border
    /// of that color at 55% opacity when hovered and 30% otherwise. In light mode the content is
    /// white on the CTA fill and the border is removed. RoyalBlue is used when the CTA brush
    /// resource is missing or is not a solid color.
    /// </summary>
    void ApplyComposeColors(bool hovered)
    {
        bool dark = IsDark;
        Color fillColor = (Res<IBrush>(hovered ? "LanreraCtaBgHoverBrush" : "LanreraCtaBgBrush", null) as ISolidColorBrush)?.Color
                            ?? Colors.RoyalBlue;
        IBrush content = dark ? new ImmutableSolidColorBrush(fillColor) : Brushes.White;
        _composeLabel.Foreground = content;
        _composeIcon.Brush = content;
        _composeBg.Background = ComposeFill(dark, hovered);
        _composeBg.BoxShadow = ComposeGlow(dark, hovered);
        if (dark)
        {
            _composeBg.BorderThickness = new Thickness(1);
            _composeBg.BorderBrush = new ImmutableSolidColorBrush(fillColor, hovered ? 0.55 : 0.30);
        }
        else
        {
            _composeBg.BorderThickness = new Thickness(0);
            _composeBg.BorderBrush = null;
        }
    }

    IBrush ComposeFill(bool dark, bool hovered) => dark
        ? Res<IBrush>(hovered ? "LanreraComposeDarkFillHoverBrush" : "LanreraComposeDarkFillBrush", null)
        : Res<IBrush>(hovered ? "LanreraCtaBgHoverBrush" : "LanreraCtaBgBrush", null);

    static BoxShadow ComposeShadow(bool dark, bool hovered) =>
        BoxShadow.Parse(hovered
            ? (dark ? "0 3 18 0 #65000000" : "0 3 22 0 #4C4D85F0")
            : (dark ? "0 2 13 0 #43000000" : "0 1 9 0 #314D85F0"));

    static BoxShadow ComposeGlowEffect() => BoxShadow.Parse("0 0 29 0 #3F4D8FFF");

    /// <summary>
    /// Only the dark hovered state stacks the extra outer glow on top of the drop shadow; every
    /// other state gets the single shadow from ComposeShadow.
    /// </summary>
    static BoxShadows ComposeGlow(bool dark, bool hovered)
        => dark && hovered
            ? new BoxShadows(ComposeShadow(true, true), new[] { ComposeGlowEffect() })
            : new BoxShadows(ComposeShadow(dark, hovered));

    void UpdateNavToggleVisuals()
    {
        bool open = IsNavigatorOpen;
        // The symbol names and the fallback geometry are switched together, and the "open" class
        // lets styles react to the same state.
        _navToggleIcon.Symbol = open ? "sidebar.left" : "sidebar.right";
        _navToggleIcon.FallbackData = Res<Geometry>(open ? "LanreraIcon.SidebarLeft" : "LanreraIcon.SidebarRight", null);
        _navToggleIcon.Classes.Set("open", open);
    }

    // Animated width of the navigator column. A scalar proxy is animated instead of the column
    // width itself and pushed into the column in an AvaloniaProperty.Changed handler.
    double NavWidthProxy
    {
        get => GetValue(NavWidthProxyProperty);
        set => SetValue(NavWidthProxyProperty, value);
    }

    /// <summary>
    /// Registers the proxy with a default of 250 (open). Every new value, including each animation
    /// frame, is clamped at 0 and written to column 0. The divider is hidden once the width drops
    /// to 0.5 or below, and the list column is then recomputed. Halfway through a close, a value of
    /// 125 gives a 125-wide column with the divider still visible.
    /// </summary>
    static MainUIView()
    {
        NavWidthProxyProperty = AvaloniaProperty.Register<MainUIView, double>(nameof(NavWidthProxy), 250d);
        NavWidthProxyProperty.Changed.AddClassHandler<MainUIView>((v, e) =>
        {
            // Changes that arrive before the template parts are assigned are ignored.
            if (v._paneGrid == null || v._navDivider == null) return;
            double width = Math.Max(0d, e.GetNewValue<double>());
            v._paneGrid.ColumnDefinitions[0].Width = new GridLength(width);
            v._navDivider.IsVisible = width > 0.5;
            v.ApplyPaneLayout();
        });
    }

    void AttachNavSlideTransition()
    {
        // Replaces the whole Transitions collection, so the proxy is the only animated property.
        // This is also how SyncNavigatorWithoutAnimation restores the animation.
        Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = NavWidthProxyProperty,
                Duration = TimeSpan.FromSeconds(NavSlideSeconds),
                Easing = new SplineEasing(new KeySpline(0.42, 0.0, 0.58, 1.0)),
            },
        };
    }

    void OnNavToggle(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
    {
        // A click counts as a manual change, so it clears the auto-collapse memory and may widen
        // the window.
        SetNavigatorOpen(!IsNavigatorOpen, auto: false);
    }

    /// <summary>
    /// Grows a normal-state window so an opened navigator fits, capped at the screen's working
    /// width. For example, a 1920 px work area at scaling 1.5 caps the need at 1280 DIPs. If 1000
    /// DIPs are needed, that is 1500 px, and a window at X=1000 is moved to X=420 so its right edge
    /// stays on screen.
    /// </summary>
    void EnsureWidthForOpenNavigator()
    {
        var window = _navResizeHostWindow;
        // Maximized, minimized and fullscreen windows are left alone.
        if (window == null || window.WindowState != WindowState.Normal) return;

        double scaling = window.DesktopScaling > 0 ? window.DesktopScaling : 1.0;
        var workArea = window.Screens?.ScreenFromWindow(window)?.WorkingArea;

        double requiredWidthDips = NavAutoCollapseWidth;
        if (workArea is { } wa)
        {
            // The work area is in pixels, so dividing by the scaling converts it to DIPs for
            // comparison with window.Width.
            requiredWidthDips = Math.Min(requiredWidthDips, wa.Width / scaling);
        }

        if (requiredWidthDips <= window.Width) return;

        int requiredWidthPixels = (int)Math.Round(requiredWidthDips * scaling);
        int left = window.Position.X;
        if (workArea is { } area && left + requiredWidthPixels > area.Right)
        {
            // The window's left edge is kept no further left than the work area's own left edge.
            left = Math.Max(area.X, area.Right - requiredWidthPixels);
        }

        if (left != window.Position.X)
        {
            window.Position = new PixelPoint(left, window.Position.Y);
        }

        window.Width = requiredWidthDips;
    }

    // The auto-collapse memory lives on the MainUIViewModel.
    bool NavWasAutoCollapsed
    {
        // Without a MainUIViewModel this reads false and writes are dropped.
        get => (DataContext as MainUIViewModel)?.NavigatorWasAutoCollapsed ?? false;
        set
        {
            if (DataContext is MainUIViewModel vm)
            {
                vm.NavigatorWasAutoCollapsed = value;
            }
        }
    }

    void AttachNavAutoCollapse()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // Repeated Loaded events for the same window do not subscribe twice.
        if (ReferenceEquals(window, _navResizeHostWindow)) return;

        DetachNavAutoCollapse();
        if (window == null) return;

        _navResizeHostWindow = window;
        _navResizeHostWindow.Resized += OnNavHostWindowResized;
    }

    void DetachNavAutoCollapse()
    {
        if (_navResizeHostWindow == null) return;
        _navResizeHostWindow.Resized -= OnNavHostWindowResized;
        _navResizeHostWindow = null;
    }

    void OnNavHostWindowResized(object? sender, WindowResizedEventArgs e)
    {
        // Only user-driven resizes count. Programmatic ones, such as the widening in
        // EnsureWidthForOpenNavigator, neither collapse nor reopen the navigator.
        if (e.Reason != WindowResizeReason.User) return;

        // Live user resize: flag it so the grid-column ↔ list-width sync pins the dragged span
        // instead of converting (see ApplyPaneLayout).
        NoteLiveResize();

        double clientWidth = e.ClientSize.Width;
        if (IsNavigatorOpen)
        {
            // Collapsing below the threshold is remembered. Widening back reopens the navigator
            // only if it was closed this way, not if the user closed it.
            if (clientWidth >= NavAutoCollapseWidth) return;
            NavWasAutoCollapsed = true;
            SetNavigatorOpen(false, auto: true);
        }
        else if (NavWasAutoCollapsed && clientWidth >= NavAutoCollapseWidth)
        {
            NavWasAutoCollapsed = false;
            SetNavigatorOpen(true, auto: true);
        }
    }

    void SetNavigatorOpen(bool open, bool auto)
    {
        // Returns early when the state already matches, so the flag is never left set for a change
        // that did not happen.
        if (DataContext is not MainUIViewModel vm || vm.IsNavigatorOpen == open) return;
        // The flag is true only while the view-model setter runs, so a change handler that runs
        // synchronously inside that setter can tell automatic changes from manual ones. The
        // finally clause resets it even if the setter throws.
        _navChangeIsAuto = auto;
        try { vm.IsNavigatorOpen = open; }
        finally { _navChangeIsAuto = false; }
    }

    void OnNavigatorOpenChanged()
    {
        bool open = IsNavigatorOpen;
        if (!_navChangeIsAuto)
        {
            // A manual toggle in either direction discards the auto-collapse memory, so a later
            // widening will not reopen a navigator the user chose to close.
            NavWasAutoCollapsed = false;
        }
        UpdateNavToggleVisuals();
        // Setting the proxy starts the slide when the transition is attached. 250 is the open
        // width and 0 hides the column.
        NavWidthProxy = open ? 250 : 0;

        if (open && !_navChangeIsAuto)
        {
            // Only manual opens resize the window. An automatic reopen already happens at a wide
            // enough client width.
            EnsureWidthForOpenNavigator();
        }
    }

    void SyncNavigatorWithoutAnimation()
    {
        // Jumps straight to the target width by detaching the transition, setting the value and
        // reattaching it. When the width already matches, the transition is left untouched.
        double target = IsNavigatorOpen ? 250 : 0;
        if (NavWidthProxy == target) return;

        Transitions = null;
        NavWidthProxy = target;
        AttachNavSlideTransition();
    }

    void OnTourStepChanged(TourStep step)
    {
        // The open goes through the manual path, so the window may also widen.
        if (step.Id is 2 && !IsNavigatorOpen)
        {
            SetNavigatorOpen(true, auto: false);
        }
    }

    void ApplyPaneLayout()
    {
        // Does nothing until the template parts exist and the grid has a positive laid-out width.
        if (_paneGrid == null || _navDivider == null) return;
        double paneTotal = _paneGrid.Bounds.Width;
        if (paneTotal <= 0) return;

        double computedList = MainPaneLayout.ListWidth(
            MainPaneLayout.AreaWidth(paneTotal, NavWidthProxy, _navDivider.IsVisible),
            MainPaneLayout.Saved);

        // Column 2 holds the list pane, and its width is derived from the space left beside the
        // navigator and the saved width.
        var listColumn = _paneGrid.ColumnDefinitions[2];
        // During a live user resize, pin the dragged span instead of writing the derived width back.
        if (_liveResize.IsActive && listColumn.Width.IsAbsolute)
        {
            computedList = MainPaneLayout.HeldListWidth(computedList, listColumn.Width.Value);
        }
        // The write is skipped when the absolute width is within 0.01 of the target, which avoids
        // a layout pass for an unchanged value.
        if (!listColumn.Width.IsAbsolute || Math.Abs(listColumn.Width.Value - computedList) > 0.01)
        {
            listColumn.Width = new GridLength(computedList);
        }
    }

    // While a live resize is in progress the pane layout is held, and one debounced pass runs
    // after the last resize event.
    const double LiveResizeSettleMs = 100d;

    void NoteLiveResize()
    {
        // Each note restarts the timer, so it fires 100 ms after the last resize event.
        _liveResize.Note(Environment.TickCount64);
        // Each note restarts the timer, so it fires 100 ms after the last resize event.
        _liveResizeTimer ??= new DispatcherTimer(
            TimeSpan.FromMilliseconds(LiveResizeSettleMs), DispatcherPriority.Background,
            (_, __) => OnLiveResizeSettled());
        _liveResizeTimer.Stop();
        _liveResizeTimer.Interval = TimeSpan.FromMilliseconds(LiveResizeSettleMs);
        _liveResizeTimer.Start();
    }

    void OnLiveResizeSettled()
    {
        // The timer is one-shot here: it is stopped first and restarted only if the quiet period
        // has not yet passed.
        _liveResizeTimer?.Stop();
        long nowTick = Environment.TickCount64;
        // Re-check the quiet window: the timer can fire while resize events are still landing.
        if (!_liveResize.TrySettle(nowTick))
        {
            if (_liveResize.IsActive)
            {
                // The timer is re-armed for the remaining quiet time, clamped to at least 1 ms.
                _liveResizeTimer.Interval = TimeSpan.FromMilliseconds(
                    Math.Max(1, _liveResize.RemainingMs(nowTick)));
                _liveResizeTimer.Start();
            }
            return;
        }
        // The end-of-drag pass converts the held width into the grid column.
        ApplyPaneLayout();
        _paneGrid.UpdateLayout();
    }

    /// <summary>
    /// Used on Unloaded and when a new pane grab starts. The settle pass runs only if a live resize
    /// was still held.
    /// </summary>
    void EndLiveResize()
    {
        _liveResizeTimer?.Stop();
        if (!_liveResize.IsActive) return;
        _liveResize.End();
        // Same pass the timer does, with a synchronous, forced layout.
        ApplyPaneLayout();
        _paneGrid.UpdateLayout();
    }

    void OnPaneHitPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(_paneHit).Properties.IsLeftButtonPressed) return;
        // A new grab supersedes any pending end-of-drag settle pass.
        EndLiveResize();
        // Records the grab X and the list width at press time. Each move is computed from this
        // fixed start, so errors do not accumulate.
        _paneDrag = (e.GetPosition(this).X, _paneGrid.ColumnDefinitions[2].ActualWidth);
        // Capturing the pointer keeps move and release events coming after the pointer leaves the
        // thin hit area.
        e.Pointer.Capture(_paneHit);
        e.Handled = true;
    }

    void OnPaneHitMoved(object? sender, PointerEventArgs e)
    {
        if (_paneDrag is not var (grabX, grabListWidth)) return;
        double delta = e.GetPosition(this).X - grabX;
        // The final 250 is used rather than the animated proxy, so a drag during a slide measures
        // against the settled navigator width. ApplyPaneLayout then picks up the remembered value.
        MainPaneLayout.Remember(MainPaneLayout.DraggedListWidth(
            _paneGrid.Bounds.Width, IsNavigatorOpen ? 250d : 0d, grabListWidth, delta));
        ApplyPaneLayout();
        e.Handled = true;
    }

    void OnPaneHitReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_paneDrag == null) return;
        // Releasing capture can also raise CaptureLost. EndPaneDrag clears _paneDrag first, so the
        // second call returns early.
        e.Pointer.Capture(null);
        EndPaneDrag();
        e.Handled = true;
    }

    void OnPaneHitCaptureLost(object? sender, PointerCaptureLostEventArgs e) => EndPaneDrag();

    void EndPaneDrag()
    {
        if (_paneDrag == null) return;
        _paneDrag = null;
        // The width is persisted only when a drag has saved one.
        if (MainPaneLayout.Saved != null)
        {
            MainPaneLayout.Persist();
        }
    }

    void EnforceWindowMinWidth()
    {
        if (TopLevel.GetTopLevel(this) is not Window window) return;
        // Only raises the window minimums, and never lowers a larger value set elsewhere.
        if (window.MinWidth < 906d) window.MinWidth = 906d;
        if (window.MinHeight < 800d) window.MinHeight = 800d;
    }

    // Each action opens an overlay card centered in the main window.
    void OnShareClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => _vm?.RequestActionPanel(MainUIViewModel.MailActionPanel.Share);

    void OnRemindClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => _vm?.RequestActionPanel(MainUIViewModel.MailActionPanel.Remind);

    void OnLabelClick(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        => _vm?.RequestActionPanel(MainUIViewModel.MailActionPanel.Label);

    void OnActionPanelRequested(MainUIViewModel.MailActionPanel kind, IReadOnlyList<IMailRow> mails)
    {
        // Fire-and-forget, because the Label path awaits the view-model before it can show
        // anything.
        _ = OpenActionPanelAsync(kind, mails);
    }

    async Task OpenActionPanelAsync(MainUIViewModel.MailActionPanel kind, IReadOnlyList<IMailRow> mails)
    {
        // An empty selection opens nothing.
        if (_vm == null || mails.Count == 0) return;

        Control? card = null;
        switch (kind)
        {
            case MainUIViewModel.MailActionPanel.Share:
            {
                var panel = new SharePopover();
                panel.Configure(mails);
                panel.Dismissed += CloseActionOverlay;
                // The outcome is announced here, and the overlay is closed afterwards.
                panel.ShareCompleted += result =>
                {
                    if (result.Ok)
                    {
                        // Success announces via the banner system and clears the selection.
                        _vm?.ClearMailSelection();
                        NotificationBannerHost.Current?.Show(L("share.success.title"), L("share.success.body"));
                    }
                    else
                    {
                        // The error message is shown when one is provided; otherwise the title
                        // repeats as the body.
                        NotificationBannerHost.Current?.Show(
                            L("share.fail.title"),
                            result.ErrorMessage ?? L("share.fail.title"));
                    }
                    CloseActionOverlay();
                };
                card = panel.AsOverlayCard();
                break;
            }

            case MainUIViewModel.MailActionPanel.Remind:
            {
                var panel = new RemindPopover();
                panel.Configure(mails);
                panel.Dismissed += CloseActionOverlay;
                panel.Completed += CloseActionOverlay;
                card = panel;
                break;
            }

            case MainUIViewModel.MailActionPanel.Label:
            {
                var state = await _vm.BuildLabelPanelAsync(mails);
                // A null state aborts without showing an overlay.
                if (state == null) return;

                // A blocked selection gets a notice card instead of the picker.
                if (state.IsBlocked)
                {
                    var notice = new MailSelectionNotice();
                    notice.Configure(state);
                    notice.Dismissed += CloseActionOverlay;
                    card = notice;
                }
                else
                {
                    var picker = new LabelPickerPopover();
                    picker.Configure(state);
                    picker.Dismissed += CloseActionOverlay;
                    card = picker;
                }
                break;
            }
        }
        if (card == null) return;

        var host = WindowOverlayHost.Present(
            this, card, 0x40000000u, this,
            swallowUnderlyingPointer: true,
            editableWindowFrame: true,
            centerHorizontally: true);
        // The field tracks the newest overlay, so CloseActionOverlay closes whatever is currently
        // shown.
        _actionOverlay = host;
        if (host != null)
        {
            host.Closed += (_, _) =>
            {
                // An older overlay that closes late cannot clear the reference to a newer one.
                if (ReferenceEquals(_actionOverlay, host))
                {
                    _actionOverlay = null;
                }
            };
        }
    }

    void CloseActionOverlay() => _actionOverlay?.Close();

    /// <summary>
    /// Every call restarts the 5-second window. A null LastUndoArchive hides the snackbar at once.
    /// </summary>
    void UpdateUndoSnackbar()
    {
        _undoTimer?.Stop();
        if (_vm?.LastUndoArchive == null)
        {
            _undoSnackbarShown = false;
            UpdateUndoSnackbarPopup();
            return;
        }
        _undoSnackbarShown = true;
        UpdateUndoSnackbarPopup();
        _undoTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Removing the handler before adding it keeps exactly one handler attached across repeated
        // calls.
        _undoTimer.Tick -= OnUndoTimeout;
        _undoTimer.Tick += OnUndoTimeout;
        _undoTimer.Start();
    }

    void OnUndoTimeout(object? sender, EventArgs e)
    {
        _undoTimer?.Stop();
        _undoSnackbarShown = false;
        UpdateUndoSnackbarPopup();
    }

    void UpdateUndoSnackbarPopup()
    {
        // The popup opens only while an undo is pending, the view is loaded and visible, compose
        // is not shown, and the anchor has been laid out with a non-zero width.
        bool shouldOpen = _undoSnackbarShown
                          && IsLoaded
                          && IsEffectivelyVisible
                          && _composeState?.IsComposeVisible != true
                          && _undoSnackbarAnchor.Bounds.Width > 0;
        if (shouldOpen)
        {
            SyncUndoSnackbarGeometry();
        }
        if (_undoSnackbarPopup.IsOpen != shouldOpen)
        {
            _undoSnackbarPopup.IsOpen = shouldOpen;
        }
    }

    void SyncUndoSnackbarGeometry()
    {
        if (_undoSnackbarAnchor.Bounds.Width <= 0) return;
        RepositionUndoSnackbar();
    }

    /// <summary>
    /// Changing HorizontalOffset and then restoring it makes the open popup re-place itself against
    /// its anchor without moving it. Closed popups are skipped.
    /// </summary>
    void RepositionUndoSnackbar()
    {
        if (!_undoSnackbarPopup.IsOpen) return;
        double horizontal = _undoSnackbarPopup.HorizontalOffset;
        _undoSnackbarPopup.HorizontalOffset = horizontal + 1;
        _undoSnackbarPopup.HorizontalOffset = horizontal;
    }

    void InitUndoSnackbarPopup()
    {
        _undoSnackbarPopup.PlacementTarget = _undoSnackbarAnchor;
        // A resized anchor re-evaluates the popup, which also covers the anchor reaching a
        // non-zero width after layout.
        _undoSnackbarAnchor.SizeChanged += (_, _) => UpdateUndoSnackbarPopup();

        Loaded += (_, _) =>
        {
            // The window-bound subscriptions are attached on Loaded, once the view belongs to a
            // window.
            AttachUndoSnackbarHostWindow();
            UpdateUndoSnackbarPopup();
            AttachNavAutoCollapse();
        };
        Unloaded += (_, _) =>
        {
            // Unloaded ends any held resize pass, unsubscribes from the window and closes the
            // popup.
            EndLiveResize();
            DetachNavAutoCollapse();
            _undoSnackbarPopup.IsOpen = false;
            _undoTimer?.Stop();
            DetachUndoSnackbarHostWindow();
            _undoSnackbarVisibilitySub?.Dispose();
            _undoSnackbarVisibilitySub = null;
        };

        // Visibility changes can hide or show the snackbar through the same check.
        _undoSnackbarVisibilitySub = this.GetObservable(IsVisibleProperty).Subscribe(new AnonymousObserver<bool>(
            _ => UpdateUndoSnackbarPopup()));
    }

    void AttachUndoSnackbarHostWindow()
    {
        var newHost = TopLevel.GetTopLevel(this) as Window;
        if (ReferenceEquals(newHost, _undoSnackbarHostWindow)) return;

        DetachUndoSnackbarHostWindow();
        _undoSnackbarHostWindow = newHost;
        if (_undoSnackbarHostWindow == null) return;

        _undoSnackbarHostWindow.PositionChanged += OnUndoSnackbarHostWindowMoved;
        _undoSnackbarHostWindow.Resized += OnUndoSnackbarHostWindowResized;
        // Moves, resizes and window-state changes all re-place the popup.
        _undoSnackbarHostStateSub = _undoSnackbarHostWindow.GetPropertyChangedObservable(Window.WindowStateProperty)
            .Subscribe(new AnonymousObserver<AvaloniaPropertyChangedEventArgs>(
                _ => RepositionUndoSnackbar()));
    }

    void DetachUndoSnackbarHostWindow()
    {
        _undoSnackbarHostStateSub?.Dispose();
        _undoSnackbarHostStateSub = null;
        if (_undoSnackbarHostWindow == null) return;
        _undoSnackbarHostWindow.PositionChanged -= OnUndoSnackbarHostWindowMoved;
        _undoSnackbarHostWindow.Resized -= OnUndoSnackbarHostWindowResized;
        _undoSnackbarHostWindow = null;
    }

    void OnUndoSnackbarHostWindowMoved(object? sender, PixelPointEventArgs e)
        => RepositionUndoSnackbar();

    void OnUndoSnackbarHostWindowResized(object? sender, WindowResizedEventArgs e)
        => RepositionUndoSnackbar();

    /// <summary>
    /// The lookup uses the view's current theme variant. The fallback is returned when the key is
    /// missing or the value is not a T.
    /// </summary>
    T Res<T>(string key, T fallback = default!)
        => this.TryFindResource(key, ActualThemeVariant, out var value) && value is T typed
            ? typed
            : fallback;

}

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.ViewModels;
using System;

namespace Lanrera.Avalonia.Views.MainUI.Compose;

/// <summary>
/// centered account picker overlay for choosing an account to compose from
///
/// a Popup anchored to this user control's own top-left (its PlacementTarget is the control itself); its
/// own size changes and the host window's moves, resizes and state changes nudge the popup so its
/// placement is re-run
///
/// single tap of a row previews the selection once the platform's double-tap time has passed; double tap
/// selects and confirms at once
///
/// Escape cancels and Enter confirms, handled on the host TopLevel (tunnel) and on the Overlay panel's
/// own KeyDown
///
/// open fades the Overlay in over 250ms, close fades it out over 200ms and the Popup closes once the fade
/// has landed
/// </summary>
public partial class ComposeAccountPickerView : UserControl
{
    private const double FadeInSeconds = 0.25;
    private const double FadeOutSeconds = 0.2;

    private MainUIViewModel? _vm;
    private bool _shown;

    /// <summary>
    /// the selection the rows' checkmarks and the Confirm button's enable reflect
    /// </summary>
    private string? _displaySelection;

    /// <summary>
    /// the close fade's own end-of-animation landing; stopped on the next open so a stale tick can never
    /// hide a picker that opened again
    /// </summary>
    private DispatcherTimer? _closeTimer;

    /// <summary>
    /// the single-tap select's own deferral: a double tap confirms at once; this countdown, set to the
    /// platform's own double-tap time, separates a real single tap from the first press of a double
    /// </summary>
    private DispatcherTimer? _singleTapTimer;
    private string? _pendingTapEmail;

    /// <summary>the row the current press started on, and whether that press is the second of a double</summary>
    private string? _pressRowEmail;
    private bool _pressIsDouble;

    /// <summary>
    /// the TopLevel the Escape/Enter handler is attached to right now
    /// </summary>
    private TopLevel? _keyHost;

    /// <summary>
    /// the window whose moves, resizes and state changes nudge the popup
    /// </summary>
    private Window? _moveHost;
    private IDisposable? _moveHostStateSub;

    public ComposeAccountPickerView()
    {
        InitializeComponent();
        PickerPopup.PlacementTarget = this;
        // self size changes resize the dim plane and re-run the popup's own placement
        SizeChanged += OnSelfSizeChanged;
        DataContextChanged += OnDataContextChanged;
        // per-row pointer handling: the pressed/released pair
        Rows.ContainerPrepared += OnContainerPrepared;
        Backdrop.Tapped += OnBackdropTapped;
        Overlay.KeyDown += OnOverlayKeyDown;
        Unloaded += (_, _) =>
        {
            // Cancelling first lets the VM drop its open state when the view leaves the tree,
            // since no fade will run to close it.
            if (_vm is { IsComposeAccountPickerOpen: true } vm)
                vm.CancelComposeAccountPickerCommand.Execute(null);
            FinishClose();
            UnhookKeys();
            UnhookHostWindow();
        };
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Avalonia can raise this with the same context again; returning early keeps the VM from
        // being detached and its open picker cancelled.
        if (DataContext == _vm)
            return;
        DetachVm();
        if (DataContext is MainUIViewModel vm)
            AttachVm(vm);
    }

    private void AttachVm(MainUIViewModel vm)
    {
        _vm = vm;
        vm.PropertyChanged += OnVmPropertyChanged;
        if (vm.IsComposeAccountPickerOpen) // a VM instance that is already open - show it immediately
            Open();
    }

    private void DetachVm()
    {
        if (_vm is null)
            return;
        var vm = _vm;
        vm.PropertyChanged -= OnVmPropertyChanged;
        _vm = null;
        // FinishClose runs before the cancel so the VM's resulting PropertyChanged is no longer
        // heard, as the handler was already removed.
        FinishClose();
        UnhookKeys();
        if (vm.IsComposeAccountPickerOpen)
            vm.CancelComposeAccountPickerCommand.Execute(null);
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm is null)
            return;
        switch (e.PropertyName)
        {
            case nameof(MainUIViewModel.IsComposeAccountPickerOpen):
                if (_vm.IsComposeAccountPickerOpen)
                    Open();
                else
                    Close();
                break;
            case nameof(MainUIViewModel.ComposeAccountChoices):
                // the choices set changed while open - let the rows update
                if (_vm.IsComposeAccountPickerOpen)
                    Rows.ItemsSource = _vm.ComposeAccountChoices;
                break;
            case nameof(MainUIViewModel.ComposeAccountPickerSelection):
                // re-applying on every change updates the rows' checkmarks and the Confirm button's own enable
                if (_vm.IsComposeAccountPickerOpen)
                {
                    _displaySelection = _vm.ComposeAccountPickerSelection;
                    ApplyRowSelection();
                }
                break;
        }
    }

    // -- open / close --------------------------------------------------------------------------------

    private void Open()
    {
        if (_vm is null)
            return;
        // a quick cancel-then-reopen would otherwise see a close timer still waiting to hide this
        // newly-opening picker
        _closeTimer?.Stop();
        _singleTapTimer?.Stop();
        _pendingTapEmail = null;
        _pressRowEmail = null;
        Rows.ItemsSource = _vm.ComposeAccountChoices;
        _displaySelection = _vm.ComposeAccountPickerSelection;
        ApplyRowSelection();
        SyncOverlaySize();
        Overlay.IsHitTestVisible = true;
        // a fresh show starts from a transparent Overlay; a hot close-reopen has the popup still open and
        // fades on from where it is
        if (!PickerPopup.IsOpen)
        {
            // Clearing transitions before the zero opacity makes the Overlay start fully
            // transparent with no animation from a previous value.
            SetFade(null);
            PickerPopup.IsOpen = true;
        }
        _shown = true;
        HookKeys();
        // window-move detection: only while open
        HookHostWindow();
        // a deferred fade-in, posted at background priority so the popup's own show frame has completed
        // first; the guard is for a close that beat the post
        Dispatcher.UIThread.Post(() =>
        {
            // The post can run after Close or a VM cancel; without this check a closed picker
            // would fade back in and take focus.
            if (_shown && _vm is { IsComposeAccountPickerOpen: true })
            {
                SetFade(new SplineEasing(0d, 0d, .58d, 1d), FadeInSeconds, opacity: 1d); // ease-out
                Overlay.Focus();
            }
        }, DispatcherPriority.Background);
    }

    private void Close()
    {
        // Close can arrive twice, from the VM and from Unloaded or DetachVm; the guard stops a
        // second fade and timer restart.
        if (!_shown) // already dismissed - no extra animation/state churn
            return;
        _shown = false;
        _singleTapTimer?.Stop();
        _pendingTapEmail = null;
        // a closing picker must not keep swallowing keys
        UnhookKeys();
        // Hit testing is turned off during the fade-out so clicks on the fading backdrop or rows
        // do nothing.
        Overlay.IsHitTestVisible = false;
        SetFade(new SplineEasing(0.42d, 0d, 1d, 1d), FadeOutSeconds); // ease-in
        // The interval equals the fade-out duration, so the Popup hides just as the Overlay
        // reaches zero opacity; shortening it would cut the fade visibly.
        _closeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(FadeOutSeconds) };
        // Removing before adding keeps exactly one Tick handler however many times Close runs on
        // the reused timer.
        _closeTimer.Tick -= OnCloseTimer;
        _closeTimer.Tick += OnCloseTimer;
        // Stop then Start restarts the countdown, so a second Close inside the fade still waits a
        // full FadeOutSeconds from now.
        _closeTimer.Stop();
        _closeTimer.Start();
    }

    private void OnCloseTimer(object? sender, EventArgs e)
        => FinishClose();

    /// <summary>
    /// the close fade's own landing - the Popup hides and the overlay state resets so a reopen cleanly
    /// re-runs the entrance
    /// </summary>
    private void FinishClose()
    {
        _closeTimer?.Stop();
        _singleTapTimer?.Stop();
        _shown = false;
        PickerPopup.IsOpen = false;
        // With no easing SetFade drops the transitions and sets opacity 0 at once, so nothing
        // animates while the Popup is hidden.
        SetFade(null); // clear the opacity channel too, so a future Open always starts fresh
        // Releasing the items source here means each Open binds the current choices afresh.
        Rows.ItemsSource = null;
        _displaySelection = null;
        UnhookHostWindow();
    }

    private void SetFade(Easing? easing, double seconds = 0, double opacity = 0)
    {
        var transitions = easing is null ? null : new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromSeconds(seconds), Easing = easing }
        };
        Overlay.Transitions = transitions;
        Overlay.Opacity = opacity;
    }

    // -- rows ----------------------------------------------------------------------------------------

    private void ApplyRowSelection()
    {
        var selection = _displaySelection;
        foreach (var container in Rows.GetRealizedContainers())
        {
            ApplyRowClass(container);
        }
        // Confirm is enabled only for a non-empty selection; null or an empty string keeps it
        // disabled.
        ConfirmButton.IsEnabled = !string.IsNullOrEmpty(selection);
    }

    /// <summary>
    /// the container's own "selected" class, matched case-insensitively against the displayed selection
    /// </summary>
    private void ApplyRowClass(Control container)
    {
        var email = (container.DataContext as MainUIViewModel.ComposeAccountChoice)?.Email;
        // A row with no Email never gets the selected class, even when the displayed selection is
        // also null.
        container.Classes.Set("selected", email is not null
            && string.Equals(email, _displaySelection, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// press/release pair per row; ClickCount is >= 2 on the second press of a double, which is
    /// captured in _pressIsDouble
    /// </summary>
    private void OnContainerPrepared(object? sender, ContainerPreparedEventArgs e)
    {
        // a reused container would otherwise keep a stale "selected" class
        ApplyRowClass(e.Container);
        e.Container.PointerPressed -= OnRowPointerPressed;
        e.Container.PointerPressed += OnRowPointerPressed;
        e.Container.PointerReleased -= OnRowPointerReleased;
        e.Container.PointerReleased += OnRowPointerReleased;
    }

    private void OnRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_shown || sender is not Control container)
            return;
        // left button only
        if (!e.GetCurrentPoint(container).Properties.IsLeftButtonPressed)
            return;
        var email = (container.DataContext as MainUIViewModel.ComposeAccountChoice)?.Email;
        if (email is null)
            return;
        // A double needs both a ClickCount of 2 or more and the same row as the previous press; a
        // second click landing on a different row starts a fresh single tap instead.
        _pressIsDouble = e.ClickCount >= 2 && string.Equals(email, _pressRowEmail, StringComparison.OrdinalIgnoreCase);
        _pressRowEmail = email;
        e.Handled = true;
    }

    private void OnRowPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_shown || _vm is null || sender is not Control container)
            return;
        // only a left-button release finishes the press
        if (e.InitialPressMouseButton != MouseButton.Left)
            return;
        var email = (container.DataContext as MainUIViewModel.ComposeAccountChoice)?.Email;
        // Comparing against the pressed row rejects a press on one row released on another.
        if (email is null || !string.Equals(email, _pressRowEmail, StringComparison.OrdinalIgnoreCase))
            return; // moved off the pressed row - a drag off, not a click
        // the release must land inside the row
        var point = e.GetPosition(container);
        // A release outside the row's bounds, after dragging off and back, is not treated as a
        // click.
        if (point.X < 0 || point.Y < 0 || point.X > container.Bounds.Width || point.Y > container.Bounds.Height)
            return;
        e.Handled = true;
        if (_pressIsDouble)
        {
            // Stopping the pending single-tap timer keeps the first press of this double from also
            // previewing after the confirm.
            _singleTapTimer?.Stop();
            _pendingTapEmail = null;
            _pressIsDouble = false;
            _vm.ConfirmComposeAccount(email);
        }
        else
        {
            // single tap - wait the platform's own double-tap window before previewing: a second press
            // inside it stops this timer (the confirm path above)
            _pendingTapEmail = email;
            _singleTapTimer ??= new DispatcherTimer();
            // The interval is reread on every tap so a changed platform double-tap setting applies
            // on the next click.
            _singleTapTimer.Interval = DoubleTapTime();
            _singleTapTimer.Tick -= OnSingleTapTimer;
            _singleTapTimer.Tick += OnSingleTapTimer;
            // Restarting here means a single tap on another row replaces the pending preview
            // rather than queuing a second one.
            _singleTapTimer.Stop();
            _singleTapTimer.Start();
        }
    }

    private void OnSingleTapTimer(object? sender, EventArgs e)
    {
        _singleTapTimer?.Stop();
        var email = _pendingTapEmail;
        _pendingTapEmail = null;
        // A close during the wait leaves _shown false, so a late tick never selects on a dismissed
        // picker.
        if (_shown && email is not null)
            _vm?.SelectComposeAccountCommand.Execute(email);
    }

    /// <summary>
    /// the platform's own double-tap time, with a 500ms fallback when the platform has no such preference
    /// </summary>
    private static TimeSpan DoubleTapTime()
    {
        var settings = Application.Current?.PlatformSettings;
        // A zero or negative time from the platform also falls back to 500ms, so the timer never
        // fires immediately.
        return settings?.GetDoubleTapTime(PointerType.Mouse) is { } t && t > TimeSpan.Zero
            ? t
            : TimeSpan.FromMilliseconds(500);
    }

    // -- buttons, keyboard shortcuts -----------------------------------------------------------------

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        if (_shown)
            _vm?.CancelComposeAccountPickerCommand.Execute(null);
    }

    private void OnConfirmClick(object? sender, RoutedEventArgs e)
    {
        if (!_shown)
            return;
        var confirm = _vm?.ConfirmComposeAccountCommand;
        if (confirm is not null && confirm.CanExecute(null))
            confirm.Execute(null);
    }

    private void OnBackdropTapped(object? sender, TappedEventArgs e)
    {
        if (_shown)
            _vm?.CancelComposeAccountPickerCommand.Execute(null);
    }

    /// <summary>attaches the KeyDown handler to this control's own TopLevel as a tunnel handler</summary>
    private void HookKeys()
    {
        var host = TopLevel.GetTopLevel(this);
        // Reopening on the same TopLevel keeps the existing handler instead of adding a second
        // one.
        if (ReferenceEquals(host, _keyHost))
            return;
        UnhookKeys();
        _keyHost = host;
        // Tunnel routing lets Escape and Enter reach this handler before focused controls
        // elsewhere in the window consume them.
        _keyHost?.AddHandler(InputElement.KeyDownEvent, OnHostKeyDown, RoutingStrategies.Tunnel);
    }

    private void UnhookKeys()
    {
        _keyHost?.RemoveHandler(InputElement.KeyDownEvent, OnHostKeyDown);
        _keyHost = null;
    }

    private void OnHostKeyDown(object? sender, KeyEventArgs e)
        => HandleKey(e);

    /// <summary>the Overlay panel's own KeyDown, for keys raised while the overlay itself has focus</summary>
    private void OnOverlayKeyDown(object? sender, KeyEventArgs e)
        => HandleKey(e);

    private void HandleKey(KeyEventArgs e)
    {
        // A key already handled by the tunnel handler is skipped when it bubbles to the Overlay,
        // so one press acts once.
        if (!_shown || _vm is null || e.Handled)
            return;
        // Any modifier, such as Shift+Enter, leaves the key to other handlers.
        if (e.KeyModifiers != KeyModifiers.None)
            return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            _vm.CancelComposeAccountPickerCommand.Execute(null);
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter is marked handled even when confirm cannot run, so it does not fall through to
            // the controls behind the overlay.
            if (_vm.ConfirmComposeAccountCommand.CanExecute(null))
                _vm.ConfirmComposeAccountCommand.Execute(null);
        }
    }

    // -- the dim plane's own size --------------------------------------------------------------------

    /// <summary>syncs the dim plane's own Width/Height to this view's own size</summary>
    private void SyncOverlaySize()
    {
        // Max with zero keeps a negative size from being assigned before layout has run.
        Overlay.Width = Math.Max(0, Bounds.Width);
        Overlay.Height = Math.Max(0, Bounds.Height);
    }

    private void OnSelfSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (!PickerPopup.IsOpen)
            return;
        SyncOverlaySize();
        Reposition();
    }

    // -- host window move/resize --------------------------------------------------------------------

    /// <summary>window move/resize/state detection on this control's own host window, each of which
    /// nudges the popup (see Reposition)</summary>
    private void HookHostWindow()
    {
        // Only a Window reports moves and state; under any other TopLevel nothing is hooked and
        // only self size changes reposition.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (ReferenceEquals(window, _moveHost))
            return;
        UnhookHostWindow();
        _moveHost = window;
        if (window is null)
            return;
        window.PositionChanged += OnHostWindowMoved;
        window.Resized += OnHostWindowResized;
        _moveHostStateSub = window.GetPropertyChangedObservable(Window.WindowStateProperty)
            .Subscribe(_ => Reposition());
    }

    private void UnhookHostWindow()
    {
        // The state subscription is disposed before the null check so it is always released.
        _moveHostStateSub?.Dispose();
        _moveHostStateSub = null;
        if (_moveHost is null)
            return;
        _moveHost.PositionChanged -= OnHostWindowMoved;
        _moveHost.Resized -= OnHostWindowResized;
        _moveHost = null;
    }

    private void OnHostWindowMoved(object? sender, PixelPointEventArgs e) => Reposition();
    private void OnHostWindowResized(object? sender, WindowResizedEventArgs e) => Reposition();

    /// <summary>
    /// moves the popup's HorizontalOffset by one and back so it re-runs its placement; a no-op while the
    /// Popup is closed
    /// </summary>
    private void Reposition()
    {
        if (!PickerPopup.IsOpen)
            return;
        var offset = PickerPopup.HorizontalOffset;
        // Setting the same value again raises no change, so the offset moves by one and back to
        // force the Popup to re-run its placement without shifting it.
        PickerPopup.HorizontalOffset = offset + 1;
        PickerPopup.HorizontalOffset = offset;
    }
}

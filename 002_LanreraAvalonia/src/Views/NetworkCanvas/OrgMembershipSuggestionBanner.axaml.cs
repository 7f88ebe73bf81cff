using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lanrera.Windows.NetworkCanvas;

namespace Lanrera.Avalonia.Views.NetworkCanvas;

// Hosts the org-membership suggestion banner in an overlay Popup. The popup
// is sized to this control's width and re-anchored on every host move and
// resize; IsLightDismissEnabled=false keeps clicks on the window title bar
// from dismissing the banner out from under the cursor.
public partial class OrgMembershipSuggestionBanner : UserControl
{
    const double HorizontalInset = 20;
    const double TopInset = 48;
    const double ShadowBleed = 14;
    const int FadeMs = 220;

    readonly Popup _popup;
    readonly Border _cardHost;
    readonly Border _card;

    OrgMembershipSuggestionManager? _vm;
    Window? _hostWindow;
    IDisposable? _stateWatch;
    int _hideTicket;

    public OrgMembershipSuggestionBanner()
    {
        InitializeComponent();
        _popup = this.FindControl<Popup>("BannerPopup")!;
        _cardHost = this.FindControl<Border>("CardHost")!;
        _card = this.FindControl<Border>("Card")!;
        _popup.PlacementTarget = this;

        DataContextChanged += (_, _) =>
        {
            // Unsubscribes from the old manager so a replaced DataContext no longer drives this
            // banner.
            if (_vm is not null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as OrgMembershipSuggestionManager;
            if (_vm is not null) _vm.PropertyChanged += OnVmPropertyChanged;
            UpdatePopupState();
        };
        Loaded += (_, _) =>
        {
            AttachHostWindow();
            UpdatePopupState();
        };
        Unloaded += (_, _) =>
        {
            // Invalidates any pending fade so it cannot close a popup after the control has been
            // unloaded.
            _hideTicket++;
            _card.Classes.Set("shown", false);
            _popup.IsOpen = false;
            DetachHostWindow();
        };
        SizeChanged += (_, _) => UpdatePopupState();
    }

    void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(OrgMembershipSuggestionManager.HasCurrent))
            return;
        // HasCurrent may change on a background thread, and popup and class changes must run on
        // the UI thread.
        if (Dispatcher.UIThread.CheckAccess())
            UpdatePopupState();
        else
            Dispatcher.UIThread.Post(UpdatePopupState);
    }

    void UpdatePopupState()
    {
        // The 40 px minimum keeps the card width positive, since 40 minus the two 20 px insets
        // leaves 0.
        if (_vm?.HasCurrent == true && IsLoaded && IsVisible && Bounds.Width > 40)
        {
            // Bumping the ticket cancels any pending HideAfterFadeAsync, so a suggestion that
            // reappears during the fade-out keeps the popup open.
            _hideTicket++;
            SyncGeometry();
            if (!_popup.IsOpen)
                _popup.IsOpen = true;

            // Start the slide-in once the opened popup has been rendered.
            Dispatcher.UIThread.Post(
                () =>
                {
                    if (_popup.IsOpen)
                        _card.Classes.Set("shown", true);
                },
                DispatcherPriority.Render);
        }
        else if (_popup.IsOpen)
        {
            _card.Classes.Set("shown", false);
            // The returned task is not awaited; the ticket check inside is the only guard against
            // stale completions.
            HideAfterFadeAsync(++_hideTicket);
        }
    }

    async Task HideAfterFadeAsync(int ticket)
    {
        // matches the .orgBannerCard opacity transition duration
        await Task.Delay(FadeMs);
        // A newer show or hide has bumped _hideTicket since this delay started, so the popup state
        // belongs to that later call.
        if (ticket != _hideTicket)
            return;
        _popup.IsOpen = false;
    }

    void SyncGeometry()
    {
        var available = Bounds.Width;
        if (available > 40)
        {
            // CardHost pads the card by 14 on each side so the shadow is not clipped. At width 800
            // this gives 800 - 40 + 28 = 788.
            _cardHost.Width = available - HorizontalInset * 2 + ShadowBleed * 2;
            // The offset is shifted back by the shadow padding so the visible card edge lands
            // exactly 20 from the left and 48 from the top.
            _popup.HorizontalOffset = HorizontalInset - ShadowBleed;
            _popup.VerticalOffset = TopInset - ShadowBleed;
        }
        Reposition();
    }

    // Popup does not re-evaluate its placement on its own after the initial
    // open, so nudge the offset to force a new layout pass. Called on every
    // host window move and resize.
    void Reposition()
    {
        if (!_popup.IsOpen)
            return;
        var horizontal = _popup.HorizontalOffset;
        _popup.HorizontalOffset = horizontal + 1;
        _popup.HorizontalOffset = horizontal;
    }

    // Track every move/resize of the host window plus its window state changes.
    void AttachHostWindow()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // Loaded can fire again within the same window; re-attaching would add duplicate handlers.
        if (window == _hostWindow)
            return;
        DetachHostWindow();
        _hostWindow = window;
        if (_hostWindow is null)
            return;
        _hostWindow.PositionChanged += OnHostWindowMoved;
        _hostWindow.Resized += OnHostWindowResized;
        _stateWatch = _hostWindow
            .GetObservable(Window.WindowStateProperty)
            .Subscribe(new global::Avalonia.Reactive.AnonymousObserver<WindowState>(_ => SyncGeometry()));
    }

    void DetachHostWindow()
    {
        if (_hostWindow is null)
            return;
        _hostWindow.PositionChanged -= OnHostWindowMoved;
        _hostWindow.Resized -= OnHostWindowResized;
        _stateWatch?.Dispose();
        _stateWatch = null;
        _hostWindow = null;
    }

    void OnHostWindowMoved(object? sender, PixelPointEventArgs e) => Reposition();
    void OnHostWindowResized(object? sender, WindowResizedEventArgs e) => SyncGeometry();
}

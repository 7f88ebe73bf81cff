using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Reactive;
using Avalonia.Threading;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.Components;

// 오프라인 배너. 본문에는 오프라인/재연결 오류 문구가, 오른쪽에는 "다시 연결" 버튼이 있다.
//
// VM이 AvaloniaProperty가 아닌 CommunityToolkit 옵저버블이므로, 표시 상태는 Loaded 전환
// 시점에 바인딩되지 않고 VM.PropertyChanged 로 계속 동기화된다. 연결을 되찾고 나서
// 다시 오프라인이 돼도 배너가 다시 나타나야 하기 때문이다.
//
// 팝업인 이유: 이 배너는 높이 1 짜리 호스트 아래로, 툴바 카드의 경계를 넘어 그린다.
public partial class OfflineBannerHost : UserControl
{
    private const double HorizontalInset = 24;
    private const double TopInset = 52;
    private const double ShadowBleed = 14;

    private readonly Popup _popup;
    private readonly Border _cardHost;
    private AppStateViewModel? _vm;
    private Window? _hostWindow;
    private IDisposable? _stateWatch;

    public OfflineBannerHost()
    {
        InitializeComponent();

        _popup = this.FindControl<Popup>("BannerPopup")!;
        _cardHost = this.FindControl<Border>("CardHost")!;
        _popup.PlacementTarget = this;

        DataContextChanged += (_, _) =>
        {
            // Unhook the old view model first so a replaced one can no longer open or close this
            // banner.
            if (_vm != null) _vm.PropertyChanged -= OnVmPropertyChanged;
            _vm = DataContext as AppStateViewModel;
            if (_vm != null) _vm.PropertyChanged += OnVmPropertyChanged;
            UpdatePopupState();
        };
        Loaded += (_, _) =>
        {
            AttachHostWindow();
            UpdatePopupState();
        };
        Unloaded += (_, _) =>
        {
            // Close before detaching so no popup stays open after the control leaves the tree.
            _popup.IsOpen = false;
            DetachHostWindow();
        };
        // 크기가 바뀌면 표시 상태와 기하를 다시 맞춘다.
        SizeChanged += (_, _) => UpdatePopupState();
    }

    // 배너 표시 여부가 바뀌면 UI 스레드에서 팝업 상태를 갱신한다.
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AppStateViewModel.IsOfflineBannerVisible)) return;
        if (Dispatcher.UIThread.CheckAccess()) UpdatePopupState();
        else Dispatcher.UIThread.Post(UpdatePopupState);
    }

    private void UpdatePopupState()
    {
        // Open only when loaded, visible and wider than 48, so the width math above never gets a
        // near-zero or negative host width.
        bool shouldOpen = _vm?.IsOfflineBannerVisible == true && IsLoaded && IsVisible && Bounds.Width > 48;
        if (shouldOpen) SyncGeometry();
        if (_popup.IsOpen != shouldOpen) _popup.IsOpen = shouldOpen;
    }

    // 현재 호스트 폭에 배너 기하를 맞춘다.
    private void SyncGeometry()
    {
        double w = Bounds.Width;
        if (w > 48)
        {
            // The card host is the host width minus a 24 inset per side, plus 14 per side for the
            // shadow padding. Example: a 400 wide host gives 400 - 48 + 28 = 380.
            _cardHost.Width = w - HorizontalInset * 2 + ShadowBleed * 2;
            // Shift left and up by the shadow bleed so the visible card edge lands at the 24 and
            // 52 insets rather than its padding edge: 24 - 14 = 10 across, 52 - 14 = 38 down.
            _popup.HorizontalOffset = HorizontalInset - ShadowBleed;
            _popup.VerticalOffset = TopInset - ShadowBleed;
        }
        Reposition();
    }

    // 콘텐츠 기하 변경만으로는 팝업이 재배치되지 않으므로, 배너가 열려 있을
    // 때 오프셋을 건드려 위치 배치를 강제한다.
    private void Reposition()
    {
        // Nudging the offset by one and back makes the popup redo its placement; skip it while
        // closed, since opening places it anyway.
        if (!_popup.IsOpen) return;
        double original = _popup.HorizontalOffset;
        _popup.HorizontalOffset = original + 1;
        _popup.HorizontalOffset = original;
    }

    // ---- 호스트 창 추적 -------------------------------------------------------------

    private void AttachHostWindow()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // Loaded can fire again on the same window; returning here avoids a second set of
        // handlers.
        if (window == _hostWindow) return;
        DetachHostWindow();
        _hostWindow = window;
        if (_hostWindow == null) return;

        _hostWindow.PositionChanged += OnHostWindowMoved;
        _hostWindow.Resized += OnHostWindowResized;
        // 창 상태(최대화/복원 등)가 바뀔 때도 기하를 다시 맞춘다.
        _stateWatch = _hostWindow.GetObservable(Window.WindowStateProperty)
            .Subscribe(new AnonymousObserver<WindowState>(_ => SyncGeometry()));
    }

    private void DetachHostWindow()
    {
        if (_hostWindow == null) return;
        _hostWindow.PositionChanged -= OnHostWindowMoved;
        _hostWindow.Resized -= OnHostWindowResized;
        _stateWatch?.Dispose();
        _stateWatch = null;
        _hostWindow = null;
    }

    private void OnHostWindowMoved(object? sender, PixelPointEventArgs e)
    {
        // 창이 이동하면 팝업 위치만 다시 잡는다.
        Reposition();
    }

    private void OnHostWindowResized(object? sender, WindowResizedEventArgs e)
    {
        SyncGeometry();
    }
}

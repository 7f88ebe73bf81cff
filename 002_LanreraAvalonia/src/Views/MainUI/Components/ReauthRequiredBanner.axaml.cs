using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Reactive;
using Avalonia.Threading;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Manager.Auth;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.Components;

/// <summary>
/// ADR-0143. 재인증 배너의 애니메이션/콘텐츠/이벤트 소유자.
///
/// 이 컨트롤은 <b>높이 1짜리 마커</b>다 — MainUI에 paint를 만들지 않는
/// 유일한 역할이다. 화면에 보이는 배너 카드는 애니메이션 전용 Window인
/// <see cref="ReauthBannerWindow"/>가 호스트 창 바로 위에 오버레이로 올린다.
/// 카드는 자기 전용 창에서 트랜스폼만 애니메이션하므로 MainUI/WebView 합성
/// visual이 애니메이션 프레임마다 rehost되지 않는다.
/// </summary>
public partial class ReauthRequiredBanner : UserControl
{
    /// <summary>
    /// Duration of the entry animation; EnterFinished fires this long after entry starts and only
    /// then moves the state to Shown.
    /// </summary>
    private const double EnterMs = 280;
    /// <summary>
    /// Leave duration; LeaveFinished runs after this long, so it should not be shorter than the
    /// card's leave transition.
    /// </summary>
    private const double LeaveMs = 200;   // 카드 translateY -60
    /// <summary>
    /// Watchdog limit for Leaving, set above LeaveMs (500 vs 200) so the normal LeaveFinished path
    /// arrives first.
    /// </summary>
    private const double WatchdogMs = 500; // Leaving 워치독 상한

    private ReauthBannerManager? _manager;
    private Window? _hostWindow;          // 이 컨트롤이 몸담은 top-level
    private ReauthBannerWindow? _window;  // 자기 전용 오버레이 창 (ADR-0143)
    private BannerState _state;
    /// <summary>
    /// Every transition increments this. Delayed callbacks capture the value and do nothing if it
    /// has changed, so a posted "shown" or a stale finish cannot act on a newer animation.
    /// </summary>
    private int _generation;              // 애니메이션 stale 판별 세대 토큰
    private bool _hasReauth;
    private bool _suppressed;
    private bool _tourActive;
    /// <summary>
    /// Holds the last non-empty address so a window created later by EnsureWindow starts with
    /// content. It is never cleared when Current becomes empty.
    /// </summary>
    private string? _pendingEmail;        // 창 생성 전에 받은 이메일 보류
    private DispatcherTimer? _leaveWatchdog;
    private bool _tourAttached;
    private IDisposable? _hostStateSub;   // Minimized/복원 구독
    private IDisposable? _hostVisibleSub;
    private IDisposable? _anchorVisibleSub; // 이 컨트롤 자신의 IsVisible 구독
    /// <summary>
    /// Mirrors the headroom the window was created with (on), so SyncBounds before any SetHeadroom
    /// call still passes the matching value.
    /// </summary>
    private bool _headroomOn = true;      // 창의 여유 공간 상태

    public ReauthRequiredBanner()
    {
        InitializeComponent();

        // 리샘플링이 아닌 구독(ADR-0143 결정 3) — 레이아웃 직후 마지막 상태를 놓치지 않는다.
        SizeChanged += OnAnchorSizeChanged;
        // PreferredSize로 호스트가 접히는 경우 앵커의 IsVisible이 꺼진다 — 창도 따라 숨긴다.
        _anchorVisibleSub = this.GetObservable(IsVisibleProperty)
            .Subscribe(new AnonymousObserver<bool>(OnAnchorIsVisibleChanged));
    }

    /// <summary>
    /// 60초 자동 재시도가 UX 상한에 도달했을 때 MainWindow가 설정한다.
    /// 로그인/게이트 등 앱의 다른 전체화면에 배너 창을 올리지 않도록 한다.
    /// </summary>
    public void SetSuppressed(bool suppressed)
    {
        if (_suppressed == suppressed) return;
        _suppressed = suppressed;
        UpdateBannerState();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribe from the old manager before switching, so a replaced DataContext stops
        // driving Refresh.
        if (_manager != null) _manager.PropertyChanged -= OnManagerPropertyChanged;
        _manager = DataContext as ReauthBannerManager;
        if (_manager != null) _manager.PropertyChanged += OnManagerPropertyChanged;
        Refresh();
    }

    private void OnManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();

    // ── 입력/투어에서 파생한 상태를 상태머신 "트리거"로 모은다 ───────────
    private void Refresh()
    {
        string? current = _manager?.Current;
        _hasReauth = !string.IsNullOrEmpty(current);
        if (_hasReauth)
        {
            _pendingEmail = current;
            _window?.SetContent(current!, _manager?.ReconnectError);
        }
        UpdateBannerState();
    }

    /// <summary>
    /// 배너를 띄울 수 있는 조건(로드됨, 보임, 폭 있음, 억제·투어 아님, 호스트 창이
    /// 보이고 최소화되지 않음)을 모아 판정한다. 띄울 수 없으면 즉시 숨기고,
    /// 띄울 수 있지만 재인증할 계정이 없으면 퇴장 애니메이션을 탄다.
    /// </summary>
    private void UpdateBannerState()
    {
        // Bounds.Width > 0 excludes an anchor that has not been laid out yet. A minimised or
        // hidden host also counts as "cannot show", which hides the banner at once with no leave
        // animation.
        bool canShow = IsLoaded && IsVisible && Bounds.Width > 0
            && !_suppressed
            && !_tourActive
            && _hostWindow != null && _hostWindow.IsVisible && _hostWindow.WindowState != WindowState.Minimized;
        // Three outcomes: account pending and showable → enter or update; not showable → hide
        // immediately; showable with nothing pending → animated leave.
        if (_hasReauth && canShow)
            BeginEnterOrUpdate();
        else if (!canShow)
            HideNow();
        else
            BeginLeave();
    }

    private void BeginEnterOrUpdate()
    {
        // If window creation fails, the state stays unchanged, so the next trigger tries again.
        if (!EnsureWindow() || _window == null) return;
        // Repeated triggers while entering or shown must not restart the animation, so only the
        // anchor position is refreshed here.
        if (_state is BannerState.Entering or BannerState.Shown)
        {
            // 입장 중/표시 중이면 진행을 끊지 않고 새로 얻은 고정 지점만 갱신한다.
            SyncBounds();
            return;
        }

        StopWatchdog();
        int gen = ++_generation;
        // Headroom has to be on before the card starts moving. Turning it on later would let the
        // card overlap "Later" during entry.
        SetHeadroom(true); // 입장 시작 = 인셋 애니메이션 시작 (여유 공간이 "나중에" 밑에 도달하기 전)
        SyncBounds();
        _window.CardVisual.Classes.Remove("leaving");
        _state = BannerState.Entering;
        // 표시/입장 CSS가 창이 보인 뒤 굴러야 하므로 Render 우선순위로 전환(관례)
        Dispatcher.UIThread.Post(() =>
        {
            // Skipped when a leave or hide has begun since this post, or when the window is gone.
            if (gen != _generation || _window == null) return;
            _window.CardVisual.Classes.Add("shown");
        }, DispatcherPriority.Render);
        DispatcherTimer.RunOnce(() => EnterFinished(gen), TimeSpan.FromMilliseconds(EnterMs));
    }

    private void EnterFinished(int gen)
    {
        // The state check also covers the case where a hide or leave already changed the state but
        // this timer fires with a generation that matches.
        if (gen != _generation || _state != BannerState.Entering) return;
        _state = BannerState.Shown;
        SetHeadroom(false); // 고정 지점이 이미 최종 레이아웃의 "나중에" 위에 있다
        SyncBounds();
    }

    private void BeginLeave()
    {
        // With no window there is nothing to animate, so the state goes straight to Hidden.
        if (_window == null) { _state = BannerState.Hidden; return; }
        // Prevents a second leave from incrementing the generation and cancelling the
        // LeaveFinished already scheduled.
        if (_state is BannerState.Hidden or BannerState.Leaving) return;

        int gen = ++_generation;
        SetHeadroom(true); // 퇴장 끝까지 유지 — 창이 숨겨질 때 밑의 "나중에"가 튀지 않는다
        SyncBounds();
        var card = _window.CardVisual;
        card.Classes.Remove("shown");
        card.Classes.Add("leaving");
        _state = BannerState.Leaving;
        DispatcherTimer.RunOnce(() => LeaveFinished(gen), TimeSpan.FromMilliseconds(LeaveMs));
        StartWatchdog(gen);
    }

    private void LeaveFinished(int gen)
    {
        // No state check is needed here: any newer transition has already incremented the
        // generation.
        if (gen != _generation) return;
        _state = BannerState.Hidden;
        StopWatchdog();
        ResetCard();
        DestroyWindow(); // 펼침 상태인 카드를 숨겨진 창에 두지 않는다
    }

    private void HideNow()
    {
        // Incrementing first makes every pending enter, leave and watchdog callback a no-op.
        _generation++;
        StopWatchdog();
        ResetCard();
        DestroyWindow();
        _state = BannerState.Hidden;
    }

    /// <summary>Leaving 워치독(ADR-0143 §5.4) — 퇴장 finished가 영구 미도착해도
    /// Hidden으로 강제한다.</summary>
    private void StartWatchdog(int gen)
    {
        StopWatchdog();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(WatchdogMs) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Clear the field only if it still refers to this timer, so a newer watchdog started
            // in the meantime is not lost.
            if (ReferenceEquals(_leaveWatchdog, timer)) _leaveWatchdog = null;
            if (_state == BannerState.Leaving && gen == _generation)
            {
                Log.Warning("[ReauthRequiredBanner] 퇴장 완료 미도착 — 워치독이 배너 창을 강제 파기");
                HideNow();
            }
        };
        _leaveWatchdog = timer;
        timer.Start();
    }

    private void StopWatchdog()
    {
        if (_leaveWatchdog == null) return;
        _leaveWatchdog.Stop();
        _leaveWatchdog = null;
    }

    // ── 오버레이 창 수명 ────────────────────────────────────────────────
    // 창은 표시 상태를 따라 만들고(재진입 포함) 숨김 상태에서는 파기한다
    // (ADR-0143 §5.6).
    private bool EnsureWindow()
    {
        // At most one overlay window exists at a time; repeated calls reuse it.
        if (_window != null) return true;
        // Returns false before the host is known; the OnLoaded path attaches it and retries.
        if (_hostWindow == null) return false; // AttachHostWindow 이전
        try
        {
            var window = new ReauthBannerWindow(_hostWindow);
            window.ReconnectClicked += OnWindowReconnect;
            window.LaterClicked += OnWindowLater;
            window.CardSizeChanged += OnWindowCardSizeChanged;
            _window = window;
            _headroomOn = true; // 창은 headroom-on으로 만들어진다
            window.SetContent(_pendingEmail ?? string.Empty, _manager?.ReconnectError);
            window.ShowBanner();
            return true;
        }
        catch (Exception ex)
        {
            // Clears any half-built window so the next attempt starts from null.
            DestroyWindow();
            Log.Warning(ex, "[ReauthRequiredBanner] 배너 창 생성 실패 — 다음 트리거에서 재시도");
            return false;
        }
    }

    private void DestroyWindow()
    {
        var window = _window;
        // The field is cleared before teardown, so even if Destroy throws, no reference to a
        // half-destroyed window remains.
        _window = null;
        if (window == null) return;
        try
        {
            window.ReconnectClicked -= OnWindowReconnect;
            window.LaterClicked -= OnWindowLater;
            window.CardSizeChanged -= OnWindowCardSizeChanged;
            window.Destroy();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[ReauthRequiredBanner] 배너 창 파기 실패 — 참조는 이미 해제됨");
        }
    }

    /// <summary>전체 창 좌표계로 번역해 배너 창을 앵커 위에 고정한다.</summary>
    private void SyncBounds() => _window?.SyncBounds(this, _headroomOn);

    /// <summary>배너 창의 여유 공간을 켜고/끈다 — 상태를 기록하고 창이 있으면 적용한다.</summary>
    private void SetHeadroom(bool on)
    {
        _headroomOn = on;
        _window?.SetHeadroom(on);
    }

    private void ResetCard()
    {
        var window = _window;
        if (window == null) return;
        try
        {
            window.CardVisual.Classes.Remove("shown");
            window.CardVisual.Classes.Remove("leaving");
            // -60 is the leave offset (see LeaveMs), so a reused card starts from the off-screen
            // position.
            window.CardTransform.Y = -60;
        }
        catch
        {
            // 창이 이미 파기 중일 수 있다.
        }
    }

    /// <summary>Expander 펼침/접힘 등 카드 크기 변화 — 고정 지점을 다시 동기화한다.</summary>
    private void OnWindowCardSizeChanged(object? sender, EventArgs e) => SyncBounds();

    // ── 호스트 창 연결 ──────────────────────────────────────────────────
    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        AttachHostWindow();
        AttachTour();
        // 다시 로드되면 매니저 구독을 복원한다.
        if (_manager != null)
        {
            // Removing before adding keeps exactly one subscription when OnLoaded runs without a
            // matching Unloaded or DataContext change.
            _manager.PropertyChanged -= OnManagerPropertyChanged;
            _manager.PropertyChanged += OnManagerPropertyChanged;
        }
        Refresh();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        // 언로드는 트리 잔류 없이 정리하는 Hidden 경로를 탄다(지연된 finished/워치독 없음)
        HideNow();
        DetachHostWindow();
        DetachTour();
        if (_manager != null)
        {
            _manager.PropertyChanged -= OnManagerPropertyChanged;
        }
        base.OnUnloaded(e);
    }

    private void OnAnchorSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        SyncBounds();
        // An anchor resized from zero width may now pass canShow, so the state is recomputed and
        // not just the position.
        UpdateBannerState(); // 높이 0→실높이 판정에도 반영(리사이즈 중 표시)
    }

    private void OnAnchorIsVisibleChanged(bool visible) => UpdateBannerState();

    private void AttachHostWindow()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // A repeated load in the same window keeps the existing subscriptions rather than
        // attaching them twice.
        if (ReferenceEquals(window, _hostWindow)) return;
        DetachHostWindow();
        _hostWindow = window;
        if (_hostWindow == null) return;
        _hostWindow.PositionChanged += OnHostWindowMoved;
        _hostWindow.Resized += OnHostWindowResized;
        _hostWindow.ScalingChanged += OnHostWindowDpiChanged;
        _hostStateSub = _hostWindow.GetObservable(Window.WindowStateProperty)
            .Subscribe(new AnonymousObserver<WindowState>(_ => FollowHost()));
        _hostVisibleSub = _hostWindow.GetObservable(IsVisibleProperty)
            .Subscribe(new AnonymousObserver<bool>(OnHostWindowVisibilityChanged));
    }

    private void DetachHostWindow()
    {
        _hostStateSub?.Dispose();
        _hostStateSub = null;
        _hostVisibleSub?.Dispose();
        _hostVisibleSub = null;
        if (_hostWindow == null) return;
        _hostWindow.PositionChanged -= OnHostWindowMoved;
        _hostWindow.Resized -= OnHostWindowResized;
        _hostWindow.ScalingChanged -= OnHostWindowDpiChanged;
        _hostWindow = null;
    }

    private void FollowHost()
    {
        SyncBounds();
        UpdateBannerState(); // 최소화 등 상태 전이 반영
    }

    private void OnHostWindowMoved(object? sender, PixelPointEventArgs e) => FollowHost();
    private void OnHostWindowResized(object? sender, WindowResizedEventArgs e) => FollowHost();

    private void OnHostWindowDpiChanged(object? sender, EventArgs e)
    {
        FollowHost();
        // FollowHost runs with the pre-layout position after a scale change; this runs again after
        // the new layout.
        Dispatcher.UIThread.Post(SyncBounds, DispatcherPriority.Render); // 레이아웃 직후 재동기화
    }

    private void OnHostWindowVisibilityChanged(bool visible)
    {
        UpdateBannerState(); // 숨김/표시 즉시 반영(PreferredSize 복원 포함)
        if (visible)
            Dispatcher.UIThread.Post(UpdateBannerState, DispatcherPriority.Loaded);
    }

    // ── 투어 상태(ADR-0112) — 디자인 약속 "투어 완료 전까지는 등장하지 않음" ──
    private void AttachTour()
    {
        // The flag keeps handlers on the shared TourManager singletons from being attached more
        // than once; DetachTour is paired with it.
        if (_tourAttached) return;
        _tourAttached = true;
        TourManager.Shared.MainUI.PropertyChanged += OnTourStateChanged;
        TourManager.Shared.Calendar.PropertyChanged += OnTourStateChanged;
        TourManager.Shared.Network.PropertyChanged += OnTourStateChanged;
        RecomputeTourActive();
    }

    private void DetachTour()
    {
        if (!_tourAttached) return;
        _tourAttached = false;
        TourManager.Shared.MainUI.PropertyChanged -= OnTourStateChanged;
        TourManager.Shared.Calendar.PropertyChanged -= OnTourStateChanged;
        TourManager.Shared.Network.PropertyChanged -= OnTourStateChanged;
    }

    private void OnTourStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null PropertyName means all properties changed, so it is treated like an IsVisible
        // change.
        if (e.PropertyName is "IsVisible" or null)
        {
            RecomputeTourActive();
            UpdateBannerState();
        }
    }

    private void RecomputeTourActive() =>
        _tourActive = TourManager.Shared.MainUI.IsVisible
                   || TourManager.Shared.Calendar.IsVisible
                   || TourManager.Shared.Network.IsVisible;

    /// <summary>
    /// Current is passed as it is when clicked, which may be null if it was cleared after the card
    /// appeared.
    /// </summary>
    private void OnWindowReconnect(object? sender, EventArgs e) => _manager?.Reconnect(_manager.Current);
    private void OnWindowLater(object? sender, EventArgs e) => _manager?.Snooze(_manager.Current);
}

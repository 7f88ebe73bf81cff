using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Reactive;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Views.Settings;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.Settings;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.Components;

/// <summary>
/// 메인 창 오른쪽 위에 알림 배너를 쌓아 띄우는 호스트.
/// 새 배너는 기존 것 위에 쌓이며 각자 5초 뒤 사라진다. 오래된 것은 <see cref="MaxBanners"/> 에서 밀려난다.
/// 배너에 신고 코드가 있으면 신고 버튼이 <see cref="ProblemReportDialog"/> 를 띄운다.
/// </summary>
public partial class NotificationBannerHost : UserControl
{
    // 5초 뒤 치워지게 한다.
    private const double AutoDismissSeconds = 5.0;
    /// <summary>
    /// 카드를 이 개수까지만 쌓는다(오래된 것부터 밀려난다).
    /// </summary>
    private const int MaxBanners = 5;

    // 철거가 시작된 배너를 틱에서 강제로 제거하기까지의 시간.
    private const double DismissWatchdogSeconds = 1.0;

    // `dismissing` 전환을 붙인 뒤 목록에서 빼기까지의 지연.
    private const int DismissAnimMs = 200;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly ItemsControl _items;
    private readonly Popup _popup;
    private readonly Panel _cardHost;
    private Window? _hostWindow;
    private IDisposable? _stateWatch;

    /// <summary>
    /// 활성 호스트.
    /// </summary>
    public static NotificationBannerHost? Current { get; private set; }

    private readonly ObservableCollection<BannerItem> _banners = new();
    // 철거가 시작되어 목록에서 빠지기를 기다리는 배너.
    private readonly HashSet<BannerItem> _dismissing = new();

    // 보류 중인 프로그램 신고 카드의 모델.
    private PendingProblemReportsViewModel? _pending;
    private readonly Border _pendingCard;
    private const double CardWidth = 360;
    private const double RightInset = 16;
    private const double TopInset = 44;
    private const double ShadowBleedLeft = 18;
    private const double ShadowBleedTop = 18;

    /// <summary>
    /// 배너를 띄운다. 여러 개면 위로 쌓이고, 각자 5초 뒤 사라진다.
    /// </summary>
    public void Show(string title, string body)
    {
        // This overload takes the report code from AppStateViewModel.PresentingReportCode.
        Show(title, body, AppStateViewModel.PresentingReportCode);
    }

    /// <inheritdoc cref="Show(string, string)"/>
    /// <param name="reportCode">프로그램 신고 코드.</param>
    public void Show(string title, string body, string reportCode)
    {
        // Show may be called from any thread. The collection bound to the ItemsControl is only
        // touched on the UI thread, so the call is re-posted there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => Show(title, body, reportCode));
            return;
        }

        // 상한을 넘으면 가장 오래된 것부터 밀어낸다.
        while (_banners.Count >= MaxBanners)
            _banners.RemoveAt(0);

        _banners.Add(new BannerItem
        {
            Title = title,
            Body = body,
            ReportCode = reportCode,
        });

        UpdatePopupState();

        if (!_timer.IsEnabled)
            _timer.Start();
    }

    public NotificationBannerHost()
    {
        InitializeComponent();

        _items = this.FindControl<ItemsControl>("Items")!;
        _items.ItemsSource = _banners;
        _popup = this.FindControl<Popup>("BannerPopup")!;
        _cardHost = this.FindControl<Panel>("CardHost")!;
        _pendingCard = this.FindControl<Border>("PendingCard")!;
        // With a null DataContext the IsVisible binding falls back to False, which keeps the card
        // hidden until pending reports are attached.
        _pendingCard.DataContext = null;
        _popup.PlacementTarget = this;

        _timer.Tick += OnTick;

        Loaded += (_, _) =>
        {
            Current = this;
            AvaloniaPlatform.Notice?.SetBannerHost(Show);
            AttachHostWindow();
            AttachPendingReports();
            UpdatePopupState();
        };
        Unloaded += (_, _) =>
        {
            // Current is cleared only if it still points here, so a host loaded since then keeps
            // its registration.
            if (ReferenceEquals(Current, this))
                Current = null;
            AvaloniaPlatform.Notice?.SetBannerHost(null);
            _timer.Stop();
            _popup.IsOpen = false;
            DetachHostWindow();
            DetachPendingReports();
        };
        SizeChanged += (_, _) => UpdatePopupState();
    }

    private void AttachPendingReports()
    {
        // Loaded can fire again after Unloaded, and this guard prevents a second PropertyChanged
        // subscription.
        if (_pending is not null) return;
        _pending = AppServices.Get<AppStateViewModel>()?.PendingReports;
        if (_pending is null)
        {
            _pendingCard.IsVisible = false;
            return;
        }
        _pendingCard.DataContext = _pending;
        _pending.PropertyChanged += OnPendingChanged;
    }

    private void DetachPendingReports()
    {
        if (_pending is null) return;
        _pending.PropertyChanged -= OnPendingChanged;
        _pending = null;
    }

    /// <summary>
    /// 보류 카드의 표시 여부가 바뀌면 팝업 상태를 다시 맞춘다.
    /// </summary>
    private void OnPendingChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change to IsVisible alters the open condition. The event may arrive off the UI
        // thread.
        if (e.PropertyName != nameof(PendingProblemReportsViewModel.IsVisible)) return;
        if (Dispatcher.UIThread.CheckAccess()) UpdatePopupState();
        else Dispatcher.UIThread.Post(UpdatePopupState);
    }

    /// <summary>
    /// 지금 보일 것이 있으면 뜨고, 아니면 닫는다. 배너·보류 카드가 공유하는 열림 조건이다.
    /// </summary>
    private void UpdatePopupState()
    {
        // The popup opens only when there is content and the host is loaded, visible and has
        // width, because the offsets are derived from Bounds.Width.
        var show = (_banners.Count > 0 || (_pending?.IsVisible ?? false))
                   && IsLoaded && IsVisible && Bounds.Width > 0;
        if (show) SyncGeometry();
        if (_popup.IsOpen != show) _popup.IsOpen = show;
    }

    /// <summary>
    /// 호스트 폭에 맞춰 팝업을 오른쪽 위에 놓는다.
    /// </summary>
    private void SyncGeometry()
    {
        var w = Bounds.Width;
        if (w > 0)
        {
            _cardHost.MinWidth = CardWidth;
            // The popup's left edge is the host width minus the right inset, the card width and
            // the shadow bleed. For a 1200 px host: 1200 - 16 - 360 - 18 = 806. The 18 bleed
            // equals CardHost's left and top margin, so the card itself ends 16 px from the right
            // edge.
            _popup.HorizontalOffset = w - RightInset - CardWidth - ShadowBleedLeft;
            // 44 - 18 = 26, so the card's top sits 44 px below the host's top once the 18 px
            // shadow margin is counted.
            _popup.VerticalOffset = TopInset - ShadowBleedTop;
        }
        Reposition();
    }

    /// <summary>
    /// 열린 팝업의 오프셋을 잠시 바꿨다 되돌려 위치를 다시 계산하게 한다.
    /// </summary>
    private void Reposition()
    {
        if (!_popup.IsOpen) return;
        var off = _popup.HorizontalOffset;
        // Setting the same offset again raises no change, so the value is nudged by one and
        // restored to make an open popup recompute its placement.
        _popup.HorizontalOffset = off + 1;
        _popup.HorizontalOffset = off;
    }

    /// <summary>호스트가 실제로 올라가 있는 창의 이동·크기·상태 변화를 구독한다.</summary>
    private void AttachHostWindow()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // If the control sits in the same window, the existing subscriptions stay in place.
        if (ReferenceEquals(window, _hostWindow)) return;
        DetachHostWindow();
        _hostWindow = window;
        if (_hostWindow is null) return;
        _hostWindow.PositionChanged += OnHostWindowMoved;
        _hostWindow.Resized += OnHostWindowResized;
        // A maximize or restore can change the host's size without a Resized event here, so the
        // geometry is recomputed.
        _stateWatch = _hostWindow.GetObservable(Window.WindowStateProperty).Subscribe(
            new AnonymousObserver<WindowState>(_ => SyncGeometry()));
    }

    private void DetachHostWindow()
    {
        if (_hostWindow is null) return;
        _hostWindow.PositionChanged -= OnHostWindowMoved;
        _hostWindow.Resized -= OnHostWindowResized;
        _stateWatch?.Dispose();
        _stateWatch = null;
        _hostWindow = null;
    }

    private void OnHostWindowMoved(object? sender, PixelPointEventArgs e) => Reposition();
    private void OnHostWindowResized(object? sender, WindowResizedEventArgs e) => SyncGeometry();

    private void OnTick(object? sender, EventArgs e)
    {
        try
        {
            // This walks backwards because RemoveBannerNow can take the current item out of
            // _banners during the loop.
            for (int i = _banners.Count - 1; i >= 0; i--)
            {
                var b = _banners[i];
                if (_dismissing.Contains(b))
                {
                    // This is a watchdog. If the delayed removal from DismissBanner has not run,
                    // the banner is removed here after about 1 s, which is 4 ticks of 250 ms.
                    b.DismissingSeconds += _timer.Interval.TotalSeconds;
                    if (b.DismissingSeconds >= DismissWatchdogSeconds)
                        RemoveBannerNow(b);
                    continue;
                }
                // Hovering pauses the count without resetting it, so the banner keeps the time it
                // has already used.
                if (b.IsHovered) continue;
                b.ElapsedSeconds += _timer.Interval.TotalSeconds;
                // At 250 ms per tick this is 20 unhovered ticks.
                if (b.ElapsedSeconds >= AutoDismissSeconds) DismissBanner(b);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[NotificationBannerHost] 자동 dismiss 틱 실패 — 타이머는 계속 유지");
        }

        // The timer stops once nothing is left, and Show starts it again on the next banner.
        if (_banners.Count == 0) _timer.Stop();
    }

    private void OnBannerPointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Control { Tag: BannerItem b }) b.IsHovered = true;
    }

    private void OnBannerPointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Control { Tag: BannerItem b }) b.IsHovered = false;
    }

    /// <summary>
    /// 신고 버튼 → 배너를 치우고 프로그램 신고 창을 띄운다.
    /// </summary>
    private void OnBannerReport(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { Tag: BannerItem b } || !b.HasReport) return;
        // The banner is dismissed before the dialog opens, so it does not keep counting behind the
        // dialog.
        DismissBanner(b);
        ProblemReportDialog.Present(this, b.ReportCode, null);
    }

    /// <summary>
    /// 닫힘 버튼. 배너를 지운다.
    /// </summary>
    private void OnBannerClose(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: BannerItem b }) DismissBanner(b);
        if (_banners.Count == 0) _timer.Stop();
    }

    /// <summary>
    /// 신고 버튼·닫힘 버튼·만료가 공유하는 철거. 전환을 붙인 뒤 <see cref="RemoveBannerNow"/> 로 목록에서 뺀다.
    /// </summary>
    private void DismissBanner(BannerItem b)
    {
        // HashSet.Add returns false for a banner that is already being dismissed, so a close
        // click, a report click and expiry cannot remove it twice.
        if (!_dismissing.Add(b)) return; // 같은 배너의 철거가 겹쳐도 한 번만
        var border = FindBannerBorder(b);
        // When no container is realized, nothing can be animated, so the banner is removed at
        // once.
        if (border is null)
        {
            RemoveBannerNow(b);
            return;
        }
        // The class starts the 0.2 s style animation, whose length matches DismissAnimMs, and
        // FillMode keeps it faded until the removal.
        border.Classes.Add("dismissing");
        DispatcherTimer.RunOnce(() => RemoveBannerNow(b),
            TimeSpan.FromMilliseconds(DismissAnimMs));
    }

    /// <summary>
    /// 목록에서 실제로 빼는 단일 지점. 큐가 비면 타이머를 멈춘다.
    /// </summary>
    private void RemoveBannerNow(BannerItem b)
    {
        _dismissing.Remove(b);
        _banners.Remove(b);
        UpdatePopupState();
        if (_banners.Count == 0) _timer.Stop();
    }

    /// <summary>
    /// 배너의 카드 Border 를 찾는다. 컨테이너가 아직 없으면 null.
    /// </summary>
    private Border? FindBannerBorder(BannerItem b)
    {
        var visual = _items.ContainerFromItem(b);
        return visual is null ? null : FindDescendantBorder(visual, b);
    }

    private static Border? FindDescendantBorder(Visual root, BannerItem b)
    {
        if (root is Border border && ReferenceEquals(border.Tag, b))
            return border;
        foreach (var child in root.GetVisualChildren())
        {
            var found = FindDescendantBorder(child, b);
            if (found is not null) return found;
        }
        return null;
    }
}

using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Lanrera.Windows.Views.Onboarding;
using Serilog;
using ShellFrame = Lanrera.Windows.Views.Onboarding.OnboardingShell.ShellFrame;

namespace Lanrera.Avalonia.Views.Onboarding;

public partial class OnboardingView : UserControl
{
    private static readonly Color BlurPurple = Color.FromRgb(230, 204, 255);
    private static readonly Color BlurBlue = Color.FromRgb(204, 230, 255);

    /// <summary>
    /// 페이지 전환 애니메이션의 이징 — CSS <c>cubic-bezier(0.42, 0, 0.58, 1)</c>이다.
    /// 페이지 전환·배경 색 섞기가 모두 같은 곡선이다.
    /// </summary>
    private static readonly SplineEasing PageCrossfadeEasing = new(new KeySpline(0.42, 0.0, 0.58, 1.0));

    /// <summary>창 틀 애니메이션의 진행(0→1)이다.</summary>
    private static readonly StyledProperty<double> ResizeProgressProperty =
        AvaloniaProperty.Register<OnboardingView, double>("ResizeProgress");

    private IDisposable? _pageWatch;

    /// <summary>지금 붙여 둔 페이지 번호다. 페이지가 바뀌었는지 판단하는 기준이다.</summary>
    private int? _shownPage;

    /// <summary>최소 크기를 바꾼 창이다. 온보딩을 벗어나면 원래 값으로 돌린다.</summary>
    private Window? _hostWindow;

    /// <summary>온보딩 입장 전 창의 최소 크기다. 복귀 시 원래 값으로 돌린다.</summary>
    private (double Width, double Height)? _minBeforeOnboarding;

    /// <summary>돌고 있는 창 틀 애니메이션이다. 도착하면 비운다.</summary>
    private ResizeRun? _resize;

    private CancellationTokenSource? _fadeCancel;

    /// <summary>돌고 있는 창 틀 애니메이션 한 번의 시작·끝 틀과 그 뒤에 걸 최소 크기다.</summary>
    private sealed record ResizeRun(Window Win, ShellFrame From, ShellFrame To, double Scale, double MinWidth,
        double MinHeight, CancellationTokenSource Cancel);

    public OnboardingView()
    {
        InitializeComponent();

        AttachedToVisualTree += (_, _) =>
        {
            _pageWatch ??= OnboardingFlow.WatchPage(OnPageChanged);
            FitHostWindow();
            RefreshPage();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _pageWatch?.Dispose();
            _pageWatch = null;
            _shownPage = null;
            // Cancels both the page fade and the colour fade sharing this token. A fade that was
            // cut off won't remove its page, because _fadeCancel no longer matches.
            _fadeCancel?.Cancel();
            _fadeCancel = null;
            ReleaseHostWindow();
        };
    }

    private void OnPageChanged()
    {
        // Page notifications may arrive off the UI thread. Controls are only touched on the
        // dispatcher.
        if (Dispatcher.UIThread.CheckAccess()) RefreshPage();
        else Dispatcher.UIThread.Post(RefreshPage);
    }

    /// <summary>
    /// 현재 페이지를 붙인다. 페이지 번호가 바뀔 때만 건드리므로 한 페이지 안에서 다시 시작하는 일이 없다.
    /// </summary>
    private void RefreshPage()
    {
        var page = OnboardingFlow.CurrentPage;
        if (_shownPage == page) return;
        // Crossfade only when a page was already shown. The first attach and a re-attach after
        // detach (which clears _shownPage) show the page directly.
        var crossfade = _shownPage is { } shownBefore
                        && OnboardingShell.CrossfadesPageChange(shownBefore, page);
        _shownPage = page;

        // 첫 페이지에서는 배경 원과 흰 막을 숨긴다.
        BlurBg.IsVisible = page != 0;
        OverlayWhite.IsVisible = page != 0;
        var previousColor = BlurBg.BlurColor;
        // Odd pages take blue and even pages purple. The old colour is captured first so the fade
        // can start from it.
        BlurBg.BlurColor = page % 2 == 1 ? BlurBlue : BlurPurple;

        Control? view = page switch
        {
            0 => new GoogleLoginView(),
            1 => new DeviceCheckView(),
            2 => new EmailIntegrationView(),
            3 => new SecurityPolicyView(),
            4 => new InitialSyncView(),
            5 => new EmailIntegrationView(),
            _ => null,
        };
        ShowPage(view, crossfade);

        // 크로스페이드할 때만 배경 색도 함께 섞는다.
        if (crossfade && _fadeCancel is { } colorCts && previousColor != BlurBg.BlurColor)
            _ = BlurColorFadeAsync(previousColor, BlurBg.BlurColor, colorCts);
    }

    /// <summary>
    /// 배경 원의 색을 이전 색에서 새 색으로 0.3초 동안 섞는다.
    /// </summary>
    private async Task BlurColorFadeAsync(Color from, Color to, CancellationTokenSource cts)
    {
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(0.3),
            Easing = PageCrossfadeEasing,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(AnimatedBlurBackground.BlurColorProperty, from) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(AnimatedBlurBackground.BlurColorProperty, to) } },
            },
        };
        try
        {
            await animation.RunAsync(BlurBg, cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // 전환이 끊겼다 — 새 색이 곧 온다.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[온보딩/전환] 배경 색 섞기 실패 — 새 색을 바로 보인다");
        }
    }

    /// <summary>
    /// 페이지를 붙인다. <paramref name="crossfade"/>가 참이면 이전 페이지와 새 페이지를
    /// 같은 자리에서 겹쳐 가며 0.3초 동안 페이드한다.
    /// </summary>
    private void ShowPage(Control? view, bool crossfade)
    {
        // Cancelling the previous fade lets its CrossfadeAsync see the mismatched token and leave
        // PageHost to this call.
        _fadeCancel?.Cancel();
        _fadeCancel = null;

        // 먼저 붙인 페이지는 페이드 없이 걷어낸다 — 한 장만 남긴다.
        var children = PageHost.Children;
        while (children.Count > 1) children.RemoveAt(0);
        var leaving = children.Count > 0 ? children[0] : null;

        if (view == null || !crossfade || leaving == null)
        {
            children.Clear();
            if (view != null) children.Add(view);
            return;
        }

        // The new page starts at 0 opacity so it doesn't flash at full opacity before the
        // animation's first frame.
        view.Opacity = 0;
        children.Add(view);
        var cts = new CancellationTokenSource();
        _fadeCancel = cts;
        _ = CrossfadeAsync(leaving, view, cts);
    }

    /// <summary>
    /// 두 페이지의 불투명도를 같은 0.3초 동안 맞바꾼다.
    /// </summary>
    private async Task CrossfadeAsync(Control leaving, Control entering, CancellationTokenSource cts)
    {
        try
        {
            await Task.WhenAll(
                OpacityFade(1, 0).RunAsync(leaving, cts.Token),
                OpacityFade(0, 1).RunAsync(entering, cts.Token));
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // 페이드가 끊겼다 — 새 페이지가 곧 온다.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[온보딩/전환] 크로스페이드 실패 — 새 페이지를 바로 보인다");
        }

        // 새 페이지는 끝 불투명도로 맞추고, 이 페이드가 마지막이면 물러날 페이지를 걷어낸다.
        entering.Opacity = 1;
        // A newer ShowPage replaced _fadeCancel; that run owns PageHost now and may still be using
        // this leaving page, so only the last crossfade removes it.
        if (_fadeCancel != cts) return;
        _fadeCancel = null;
        PageHost.Children.Remove(leaving);
    }

    /// <summary>
    /// 0.3초 불투명도 페이드다. <c>FillMode.Forward</c>로 끝 값을 유지한다.
    /// </summary>
    private static Animation OpacityFade(double from, double to) => new()
    {
        Duration = TimeSpan.FromSeconds(0.3),
        Easing = PageCrossfadeEasing,
        FillMode = FillMode.Forward,
        Children =
        {
            new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.OpacityProperty, from) } },
            new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.OpacityProperty, to) } },
        },
    };

    /// <summary>
    /// 호스트 창을 온보딩 크기로 맞춘다. 위치와 작업 영역은 화면 스케일로 나눠 논리 단위로 다룬다.
    /// </summary>
    private void FitHostWindow()
    {
        if (TopLevel.GetTopLevel(this) is not Window window)
        {
            // Logged when the view is hosted by something other than a Window, such as a
            // non-window top level or none yet; resizing is skipped.
            Log.Information("[온보딩/창] 크기 맞춤 건너뜀 — 호스트가 창이 아님 host={Host}", TopLevel.GetTopLevel(this)?.GetType().Name ?? "없음");
            return;
        }
        // 이전 런을 멈춘다.
        StopResize(finish: false);

        // 원래 최소 크기는 입장 때 한 번만 적어 두고 복귀 때 되돌린다.
        _hostWindow = window;
        // ??= keeps the minimum from the first entry; a second attach before release must not
        // record the onboarding minimum as the original.
        _minBeforeOnboarding ??= (window.MinWidth, window.MinHeight);

        // A non-positive DesktopScaling is treated as 1 to avoid dividing by zero.
        var scale = window.DesktopScaling > 0 ? window.DesktopScaling : 1.0;
        // 작업 영역으로 최소 크기를 정한다.
        ShellFrame? workingArea = null;
        if (window.Screens?.ScreenFromWindow(window)?.WorkingArea is { Width: > 0, Height: > 0 } area)
            workingArea = new ShellFrame(area.X / scale, area.Y / scale, area.Width / scale, area.Height / scale);
        var (minWidth, minHeight) = OnboardingShell.MinimumSize(workingArea);

        // 창이 보통 상태가 아니면 최소 크기만 맞춘다.
        if (window.WindowState != WindowState.Normal)
        {
            window.MinWidth = minWidth;
            window.MinHeight = minHeight;
            Log.Information("[온보딩/창] 크기 맞춤 건너뜀 — 창 상태 {State} · 최소 크기만 {MinW}×{MinH}", window.WindowState, minWidth, minHeight);
            return;
        }

        // Position is in physical pixels and is divided by scale to get logical units; ClientSize
        // is already logical. At scale 1.5 a position of 300 becomes 200.
        var from = new ShellFrame(window.Position.X / scale, window.Position.Y / scale,
            window.ClientSize.Width, window.ClientSize.Height);
        var to = OnboardingShell.ResizeFrame(from, OnboardingShell.TargetWindowWidth, 859, workingArea);

        // Before the window is shown, the end size is set directly with no animation.
        if (!window.IsVisible)
        {
            window.MinWidth = minWidth;
            window.MinHeight = minHeight;
            window.Width = to.Width;
            window.Height = to.Height;
            Log.Debug("[온보딩/창] 크기 맞춤(뜨기 전) {W}×{H}", to.Width, to.Height);
            return;
        }

        var seconds = OnboardingShell.ResizeAnimationSeconds(from, to);
        Log.Debug("[온보딩/창] 크기 맞춤 {FromW}×{FromH} → {ToW}×{ToH} · {Ms}ms", from.Width, from.Height, to.Width, to.Height, (int)(seconds * 1000));

        // 애니메이션 중에는 시작·끝 틀보다 큰 최소 크기가 걸리지 않게 낮춰 둔다.
        window.MinWidth = Math.Min(minWidth, Math.Min(from.Width, to.Width));
        window.MinHeight = Math.Min(minHeight, Math.Min(from.Height, to.Height));

        var run = new ResizeRun(window, from, to, scale, minWidth, minHeight, new CancellationTokenSource());
        _resize = run;
        // 한 프레임보다 짧으면 바로 끝 틀로 맞춘다.
        if (seconds < 1.0 / 60) { StopResize(finish: true); return; }
        _ = AnimateResizeAsync(run, seconds);
    }

    /// <summary>
    /// 진행 속성을 0에서 1로 굴려 창 틀을 옮긴다.
    /// </summary>
    private async Task AnimateResizeAsync(ResizeRun run, double seconds)
    {
        var animation = new Animation
        {
            Duration = TimeSpan.FromSeconds(seconds),
            Easing = new SineEaseInOut(),
            FillMode = FillMode.Forward,
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(ResizeProgressProperty, 0d) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(ResizeProgressProperty, 1d) } },
            },
        };
        try
        {
            await animation.RunAsync(this, run.Cancel.Token);
        }
        catch (OperationCanceledException) when (run.Cancel.IsCancellationRequested)
        {
            // 런이 취소됐다.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[온보딩/창] 크기 애니메이션 실패 — 끝 틀로 바로 맞춘다");
        }

        // 새 런이 섰으면 데려오지 않는다.
        if (_resize == run) StopResize(finish: true);
    }

    /// <summary>
    /// 진행 속성이 바뀌면 시작·끝 틀 사이를 보간해 창에 대입한다.
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Progress changes are ignored once _resize is cleared, so the Forward fill of a cancelled
        // run cannot move the window.
        if (change.Property != ResizeProgressProperty || _resize is not { } run) return;
        var progress = change.GetNewValue<double>();
        try
        {
            ApplyFrame(run.Win, new ShellFrame(
                            run.From.X + (run.To.X - run.From.X) * progress,
                            run.From.Y + (run.To.Y - run.From.Y) * progress,
                            run.From.Width + (run.To.Width - run.From.Width) * progress,
                            run.From.Height + (run.To.Height - run.From.Height) * progress),
                run.Scale);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[온보딩/창] 크기 애니메이션 중단 — 창 틀 대입 실패 progress={Progress:F2}", progress);
            StopResize(finish: false);
        }
    }

    /// <summary>
    /// 틀을 창에 대입한다. 위치는 화면 스케일을 곱해 물리 픽셀로 반올림한다.
    /// </summary>
    private static void ApplyFrame(Window win, ShellFrame f, double scale)
    {
        // Interpolated frames are logical, so the position is multiplied back by scale. 200.4 at
        // 1.5 becomes 300.6, which rounds to 301.
        var x = (int)Math.Round(f.X * scale);
        var y = (int)Math.Round(f.Y * scale);
        // Position is only set when the rounded pixel changes, so frames that land on the same
        // pixel leave it alone.
        if (win.Position != new PixelPoint(x, y)) win.Position = new PixelPoint(x, y);
        win.Width = f.Width;
        win.Height = f.Height;
    }

    /// <summary>
    /// 창 틀 애니메이션을 멈춘다. <paramref name="finish"/>가 참이면 도착 틀로 바로 맞추고 런의 최소 크기를 건다.
    /// </summary>
    private void StopResize(bool finish)
    {
        var run = _resize;
        if (run == null) return;
        _resize = null;
        // The run is cancelled even when finish is true so that the running animation stops
        // driving progress.
        run.Cancel.Cancel();
        if (!finish) return;

        // 호스트가 이미 닫히는 중이면 대입이 실패할 수 있다 — 마무리가 실패해도 런은 끝난 것이다.
        try
        {
            ApplyFrame(run.Win, run.To, run.Scale);
            run.Win.MinWidth = run.MinWidth;
            run.Win.MinHeight = run.MinHeight;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[온보딩/창] 크기 맞춤 마무리 실패 — 창이 이미 닫히는 중일 수 있다");
        }
    }

    /// <summary>
    /// 온보딩을 벗어나면 애니메이션을 도착 틀로 마무리하고 창 최소 크기를 돌려준다.
    /// </summary>
    private void ReleaseHostWindow()
    {
        // Finish first so the run's minimum is replaced afterwards by the pre-onboarding value,
        // not the other way round.
        StopResize(finish: true);
        if (_hostWindow is { } win && _minBeforeOnboarding is { } min)
        {
            win.MinWidth = min.Width;
            win.MinHeight = min.Height;
        }

        _hostWindow = null;
        _minBeforeOnboarding = null;
    }
}

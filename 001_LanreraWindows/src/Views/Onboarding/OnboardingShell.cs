using System;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Onboarding;

/// <summary>
/// 온보딩 창의 순수 계산부 — 창 크기·위치와 전환 규칙을 헤드리스 테스트 가능하게 둔다.
/// </summary>
public static class OnboardingShell
{
    /// <summary>설정 네비게이션이 닫힌 상태의 온보딩 창 폭(device-independent).</summary>
    public const double BaseWidth = 1020.0;

    /// <summary>설정 네비게이션 열림 시의 폭 증분(DIU, =네비게이터 폭).</summary>
    public const double NavigatorWidth = 250.0;

    /// <summary>창 높이(dip) &mdash; 높이는 폭과 무관하게 유지된다.</summary>
    public const double WindowHeight = 859.0;

    /// <summary>리사이즈 애니메이션의 상한(초)</summary>
    public const double MaxResizeSeconds = 0.35;

    /// <summary>페이지 전환 크로스페이드 길이(초).</summary>
    public const double PageCrossfadeSeconds = 0.3;

    /// <summary>설정 네비게이션 상태에서의 창 폭(DIU).</summary>
    public static double WindowWidth(bool navigatorOpen) => navigatorOpen ? BaseWidth + NavigatorWidth : BaseWidth;

    /// <summary>지금의 MainUIViewModel.IsNavigatorOpen에 대응하는 폭 &mdash; VM을 해석할 수 없으면 로그를 남기고 닫힘 상태의 폭을 돌려준다.</summary>
    public static double TargetWindowWidth
    {
        get
        {
            var main = AppServices.Get<MainUIViewModel>();
            if (main is null)
            {
                // Falls back to the closed width so the window still gets a size before the main
                // view model exists.
                Log.Information("[온보딩/창] 네비 열림 값 없음 — 메인 화면 VM 미해석 · 정본 기본값(닫힘) 폭 {Width}", BaseWidth);
                return BaseWidth;
            }

            return WindowWidth(main.IsNavigatorOpen);
        }
    }

    // 최소 크기: 기본 크기를 작업영역에 맞춰 줄인다.
    public static (double width, double height) MinimumSize(ShellFrame? workArea)
    {
        var width = BaseWidth;
        var height = WindowHeight;
        if (workArea is { } wa)
        {
            // A work-area dimension of zero or less counts as unknown and leaves the base size
            // unchanged.
            if (wa.Width > 0) { width = Math.Min(width, wa.Width); }
            if (wa.Height > 0) { height = Math.Min(height, wa.Height); }
        }
        return (width, height);
    }

    /// <summary>
    /// 목표 프레임 계산 &mdash; 크기를 작업영역으로 조이고, 바닥 끝을 유지한 채 작업영역 안으로 위치를 옮긴다.
    /// </summary>
    public static ShellFrame ResizeFrame(ShellFrame from, double width, double height, ShellFrame? workArea)
    {
        // 반올림은 여기에 두지 않는다(호출자 몫). 폭·높이는 작업영역으로 조인다.
        if (workArea is { } wa)
        {
            if (wa.Width > 0) { width = Math.Min(width, wa.Width); }
            if (wa.Height > 0) { height = Math.Min(height, wa.Height); }
        }

        var x = from.X;
        // The new top is measured up from the old bottom, so a height change moves the top edge
        // and the bottom stays put.
        var y = from.Bottom - height;
        if (workArea is { } wa2)
        {
            // Right and bottom are clamped first, then left and top, so the work area's origin
            // wins. Width and height were already clamped, so both can hold unless the work area
            // has zero size.
            if (x + width > wa2.Right) { x = wa2.Right - width; }
            if (x < wa2.X) { x = wa2.X; }

            if (y + height > wa2.Bottom) { y = wa2.Bottom - height; }
            if (y < wa2.Y) { y = wa2.Y; }
        }
        return new ShellFrame(x, y, width, height);
    }

    /// <summary>
    /// 변화량에 비례한 리사이즈 지속시간(로그 감쇠, 상한 0.35s).
    /// </summary>
    public static double ResizeAnimationSeconds(ShellFrame from, ShellFrame to)
    {
        var maximum = Math.Max(
            Math.Max(Math.Abs(to.X - from.X), Math.Abs(to.Y - from.Y)),
            Math.Max(Math.Abs(to.Width - from.Width), Math.Abs(to.Height - from.Height)));
        // NaN also fails the "> 0" test and yields 0. A 250-DIU change gives 0.2413·ln(3.5) ≈
        // 0.30s, and changes beyond about 327 DIU hit the 0.35s cap.
        return !(maximum > 0) ? 0 : Math.Min(MaxResizeSeconds, 0.2413 * Math.Log(1 + maximum / 100));
    }

    /// <summary>
    /// Store(1)에서 Guide(2)·Capacity(3)로 가는 페이지 전환만 크로스페이드한다.
    /// </summary>
    public static bool CrossfadesPageChange(int from, int to) => from == (int)OnboardingPage.Store && to is (int)OnboardingPage.Guide or (int)OnboardingPage.Capacity;

    public readonly record struct ShellFrame(double X, double Y, double Width, double Height)
    {
        public double Right => X + Width;

        public double Bottom => Y + Height;
    }
}

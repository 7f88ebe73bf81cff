using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// <see cref="IAppShell"/>의 아발론 구현이다. 주 창을 전면으로 올리고 자산을 아발론 리소스에서 읽는다.
/// </summary>
public sealed class AvaloniaAppShell : IAppShell
{
    /// <summary>
    /// Null when there is no application or the lifetime is not a classic desktop one, for example
    /// in single-view hosts.
    /// </summary>
    private static IClassicDesktopStyleApplicationLifetime? Desktop
        => Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>
    /// 데스크톱 수명에 주 창이나 열린 창이 하나라도 있는지 알린다. 판별 중의 예외는 삼키고 false로 본다.
    /// </summary>
    public bool HasWindow
    {
        get
        {
            try
            {
                var d = Desktop;
                return d is not null && (d.MainWindow is not null || d.Windows.Count > 0);
            }
            catch
            {
                return false;
            }
        }
    }

    /// <summary>
    /// 전면화는 아발론 윈도우의 지원 메서드(<c>Topmost</c> 토글, <c>Activate()</c>, <c>WindowState</c> 복원)만 쓴다.
    /// 이 메서드가 던지는 어떤 예외도 호출부의 핸들러까지 닿지 않는다.
    /// </summary>
    public void BringToFront()
    {
        try
        {
            // Posting moves the window work onto the UI thread. The catch below only covers a
            // failure to post, not errors inside the lambda.
            UiThread.Post(() =>
            {
                // Falls back to any open window when MainWindow is not set yet.
                var w = Desktop?.MainWindow ?? Desktop?.Windows.FirstOrDefault();
                if (w is null)
                {
                    Log.Warning("[instance] 주 창 미생성 — 전면화 생략(부팅 중일 수 있음)");
                    return;
                }
                // A minimized window has to be restored first, or Show and Activate leave it in
                // the taskbar.
                if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
                w.Show();
                // Activate()가 전경 승격에 막히면 아래 Topmost 토글이 창의 z-order를 직접 끌어올린다.
                w.Activate();
                // Setting Topmost on and then straight off raises the window once without leaving
                // it pinned above other windows.
                w.Topmost = true;
                w.Topmost = false;
                w.Focus();
            });
        }
        catch
        {
            // 전면화는 부수 효과다 — 실패해도 호출 본류(트레이 핸들러)에는 번지지 않는다.
        }
    }

    public Stream? OpenAsset(string relativePath)
    {
        try
        {
            // The leading slash is trimmed so "/Assets/x" and "Assets/x" resolve to the same
            // avares path.
            var uri = new Uri($"avares://Lanrera/{relativePath.TrimStart('/')}");
            return AssetLoader.Exists(uri) ? AssetLoader.Open(uri) : null;
        }
        catch
        {
            return null;
        }
    }
}

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.Tray;

/// <summary>
/// 창을 숨기고 백그라운드에 남을 때 트레이 아이콘을 켠다 — 아이콘 메뉴로 창을 다시 열거나 앱을 끝낸다.
/// </summary>
public sealed class TrayResidencyController : IDisposable
{
    /// <summary>트레이 메뉴의 종료를 눌렀는지 — 닫기·종료 확인이 이 종료는 묻지 않고 통과시킨다.</summary>
    public static bool IsTrayQuitRequested { get; private set; }

    private TrayIcon? _icon;

    /// <summary>트레이 아이콘을 켠다(이미 켜져 있으면 그대로). 켜지 못하면 false.</summary>
    public bool TryActivate()
    {
        if (_icon is not null)
        {
            _icon.IsVisible = true;
            return true;
        }
        if (Application.Current is not { } app)
        {
            return false;
        }

        var open = new NativeMenuItem("Lanrera");
        open.Click += (_, _) => AppWindow.BringToFront();
        var quit = new NativeMenuItem("Quit");
        quit.Click += (_, _) => Quit();
        _icon = new TrayIcon
        {
            ToolTipText = "Lanrera",
            Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Lanrera/Assets/Lanrera.ico"))),
            Menu = new NativeMenu { Items = { open, new NativeMenuItemSeparator(), quit } },
            IsVisible = true,
        };
        _icon.Clicked += (_, _) => AppWindow.BringToFront();
        TrayIcon.SetIcons(app, new TrayIcons { _icon });
        Log.Information("[tray] 트레이 아이콘을 켰다");
        return true;
    }

    private static void Quit()
    {
        IsTrayQuitRequested = true;
        Log.Information("[tray] 트레이 메뉴에서 종료");
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.TryShutdown();
    }

    public void Dispose()
    {
        if (_icon is null) return;
        _icon.IsVisible = false;
        _icon.Dispose();
        _icon = null;
    }
}

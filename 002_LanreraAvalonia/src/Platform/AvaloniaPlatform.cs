using Microsoft.Extensions.DependencyInjection;
using Lanrera.Avalonia.Platform.Linux;
using Lanrera.Avalonia.Platform.Mac;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.Tray;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Bootstrap;
using Lanrera.Windows.AppStatus;
using Lanrera.Windows.Utilities;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// OS 판별 주입 지점이다. 공용 코어는 인터페이스·기본 구현만 몰고, 아발론 오버라이드와 플랫폼 어댑터는 이 지점에서만 주입된다.
/// </summary>
public static class AvaloniaPlatform
{
    /// 앱 수명 전체에서 살아 있는 인앱 알림 대역이다.
    public static AvaloniaUserNotice? Notice { get; private set; }

    /// <summary>업데이트 피드 주소 —&gt; OS 어댑터가 주는 값이다.</summary>
    public static string? UpdateFeedUrl => Os.Value.UpdateFeedUrl;

    /// <summary>정적 글로벌 자리를 이 판의 대역으로 채운다(<see cref="App.Initialize"/>가 창 객체보다 먼저 호출).</summary>
    public static void Wire()
    {
        // The UI dispatcher goes in first, because later services such as AppWindow.BringToFront
        // post through UiThread.
        UiThread.Use(new AvaloniaUiDispatcher());
        UiTimer.Use(new AvaloniaUiTimerFactory());
        ThemeTokens.Use(new AvaloniaThemeTokens());
        UiFocus.Use(new AvaloniaUiFocus());
        AppWindow.Use(new AvaloniaAppShell());
        var signals = new AvaloniaSystemSignals();
        SystemSignals.Use(signals);
        // Attach runs after Use so the registered instance is the same one that receives OS
        // appearance events.
        signals.Attach();
        // The OS adapter receives the same signals object, so it can raise power and session
        // events on it.
        Os.Value.Use(signals);
        var netProbe = new AvaloniaNetworkProbe();
        NetworkProbe.Use(netProbe);
        // 감시자 생성 전에 걸어 첫 폴링부터 OS 이벤트를 받게 한다.
        netProbe.Attach();
        SecretVault.Use(new AvaloniaSecretVault());
        UserShell.Use(new AvaloniaUserShell());
        // Each optional OS adapter only replaces its default when present, so unsupported OSes
        // keep the core behaviour.
        var reveal = Os.Value.FileReveal;
        if (reveal is not null) UserShell.UseFileReveal(reveal);
        var urlReg = Os.Value.SchemeRegistrar;
        if (urlReg is not null) DeepLinkListener.SchemeRegistrar = urlReg;
        var pipes = Os.Value.StalePipeCleaner;
        if (pipes is not null) DeepLinkListener.StalePipeCleaner = pipes;
        var machine = Os.Value.MachineInfo;
        if (machine is not null) DeviceDetector.MachineInfo = machine;
        var trash = Os.Value.FileTrash;
        if (trash is not null) Lanrera.Windows.WorkflowEngine.Core.FileSystemTool.Trash = trash;
        // 기기 모델은 처음 쓸 때 한 번만 읽어 둔다.
        if (machine is not null)
        {
            // Lazy defers reading the model until telemetry first asks for it, then caches the
            // result, empty string included.
            var hwModel = new Lazy<string>(machine.ModelOrEmpty);
            TelemetryRuntime.DeviceModelProvider = () => hwModel.Value;
        }

        var shortcuts = Os.Value.ShortcutKeys;
        if (shortcuts is not null) ShortcutKeys.Use(shortcuts);
        // Needs AppWindow set above, since the BringToFront group is bound here.
        AppResidency.Current.AttachActivation(AppWindow.BringToFront, DeepLinkListener.Deliver);
        // 인앱 배너·대화 큐의 대역을 싣는다.
        Notice = new AvaloniaUserNotice();
        // Notice is set before Use so the static property is non-null by the time banners can be
        // raised.
        UserNotice.Use(Notice);
        LanreraPromptPresenter.Wire();
    }

    /// <summary>
    /// The OS is detected once, lazily. Platforms other than macOS and Linux get the
    /// default adapters (the Windows bundle names Windows classes that this build does not hold).
    /// </summary>
    private static readonly Lazy<PlatformAdapters> Os = new(static () =>
        OperatingSystem.IsMacOS() ? MacAdapters.Create() :
        OperatingSystem.IsLinux() ? LinuxAdapters.Create() :
        PlatformAdapters.CreateDefault());

    /// <summary>DI에 이 판의 자리를 등록한다.</summary>
    public static void Register(IServiceCollection services)
    {
        // OS 어댑터가 비밀 보호 구현을 주면 등록한다
        if (Os.Value.SecretProtector is { } protector) services.AddSingleton(protector);
        // OS 알림 — 어댑터가 감싸개를 주면 감싸서 등록한다
        services.AddSingleton<ISystemNotifier>(static _ => Os.Value.WrapNotifier is { } wrap
            ? wrap(new AvaloniaSystemNotifier())
            : new AvaloniaSystemNotifier());
        // 인스턴스는 셸 활성화를 연결한 뒤에 만든다 — AvaloniaPlatform.Wire()가 먼저(App.Initialize) — 만드는 때에 창 존재 판정을 붙들기 때문이다
        services.AddSingleton<TrayResidencyController>();
        // PDF 글꼴 자원이다(Pretendard·Noto Sans JP)
        services.AddSingleton<IPdfFontSource>(static _ => new AvaloniaPdfFontSource());
        // 뷰가 칠하는 라이트/다크 상태(LanreraThemeManager를 따른다)
        services.AddSingleton<Lanrera.Avalonia.Services.Theming.IThemeService, Lanrera.Avalonia.Services.Theming.ThemeService>();
    }
}

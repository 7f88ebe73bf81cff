/*
 * Bundles the per-platform implementations chosen at composition time into one record. Six members
 * are required and the rest default to null or false. CreateDefault fills only the required six
 * with no-op or unavailable implementations. Use then pushes the bundle into each static entry
 * point: some optional members are skipped when null, others are replaced by a built-in default.
 */
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 플랫폼별 구현을 한 번에 묶어 조립 시점에 주입한다 — Windows/Mac/Linux 가 각자 구현을 제공하는 자리다.
/// </summary>
public sealed record PlatformAdapters(
    IScreenSettings ScreenSettings,
    IWindowOverlayStyle OverlayStyle,
    IWindowSurfaceFill SurfaceFill,
    IAutoLaunch AutoLaunch,
    Action<AvaloniaSystemSignals> AttachPowerSession,
    IWindowTitleBar TitleBar,
    ISecretProtector? SecretProtector = null,
    IUrlSchemeRegistrar? SchemeRegistrar = null,
    IMachineInfo? MachineInfo = null,
    ISymbolIconSource? SymbolSource = null,
    IShortcutKeys? ShortcutKeys = null,
    IPlatformKeyboard? Keyboard = null,
    IFileTrash? FileTrash = null,
    IAppResidency? Residency = null,
    IAppMenuBar? MenuBar = null,
    IFileReveal? FileReveal = null,
    bool FollowsSystemAccent = false,
    IScrollEventInfo? ScrollInfo = null,
    IUserInputClock? InputClock = null,
    IRegionSettings? RegionSettings = null,
    Func<ISystemNotifier, ISystemNotifier>? WrapNotifier = null,
    IFilePreviewSurface? FilePreview = null,
    IWebViewSnapshot? WebSnapshot = null,
    string? UpdateFeedUrl = null,
    IStalePipeCleaner? StalePipeCleaner = null)
{
    /// <summary>
    /// 플랫폼 구현이 없는 기본 묶음.
    /// </summary>
    public static PlatformAdapters CreateDefault() => new(
        ScreenSettings: new DefaultScreenSettings(),
        OverlayStyle: new NoOpWindowOverlayStyle(),
        SurfaceFill: new NoOpWindowSurfaceFill(),
        AutoLaunch: new UnavailableAutoLaunch(),
        AttachPowerSession: NoPowerSession,
        TitleBar: new AppDrawnTitleBar());

    /// <summary>
    /// 전원·세션 구현이 없는 플랫폼의 기본값 — 신호가 오지 않는다는 사실을 로그에 남긴다.
    /// </summary>
    public static void NoPowerSession(AvaloniaSystemSignals signals)
        => Log.Information("[시스템신호] 이 플랫폼에는 전원·세션 구현이 없다 — 절전/잠금 신호가 오지 않는다(외형 변경 신호는 아발론이 모든 OS 에서 준다)");

    /// <summary>
    /// 묶인 플랫폼 구현을 각 정적 진입점에 주입한다.
    /// </summary>
    public void Use(AvaloniaSystemSignals signals)
    {
        // Preview and snapshot are installed only when supplied; a null leaves whatever those
        // entry points already hold.
        if (FilePreview is not null) FilePreviewSurface.Use(FilePreview);
        if (WebSnapshot is not null) WebViewSnapshot.Use(WebSnapshot);
        // Fully qualified because, inside the record, the name ScreenSettings resolves to the
        // property, not the type; AutoLaunch and RegionSettings below need the same qualification.
        Lanrera.Windows.ViewModels.ScreenSettings.Use(ScreenSettings);
        WindowOverlayStyle.Use(OverlayStyle);
        WindowSurfaceFill.Use(SurfaceFill);
        WindowTitleBar.Use(TitleBar);
        if (SymbolSource is not null) SymbolIcons.Use(SymbolSource);
        // For these four, a null falls back to a concrete default, so each entry point is always
        // set after Use; a CreateDefault bundle gets DefaultPlatformKeyboard, TrayAppResidency,
        // NoAppMenuBar and the unknown clock and scroll info.
        PlatformKeyboard.Use(Keyboard ?? new DefaultPlatformKeyboard());
        AppResidency.Use(Residency ?? new TrayAppResidency());
        AppMenuBar.Use(MenuBar ?? new NoAppMenuBar());
        UserInputClock.Use(InputClock ?? new UnknownUserInputClock());
        ScrollEventInfo.Use(ScrollInfo ?? new UnknownScrollEventInfo());
        // The hook receives the same signals object passed to Use; with CreateDefault it is
        // NoPowerSession, which only logs.
        AttachPowerSession(signals);
        Lanrera.Windows.ViewModels.AutoLaunch.Use(AutoLaunch);
        // The accent palette attaches only when the flag is true, which is not the default.
        if (FollowsSystemAccent) SystemAccentPalette.Attach();
        // Like preview, region settings stays untouched when null.
        if (RegionSettings is not null) Lanrera.Windows.ViewModels.RegionSettings.Use(RegionSettings);
    }
}

/*
 * Assembles the Windows bundle of platform implementations, marked Windows-only for the platform
 * analyzer.
 */
using System.Runtime.Versioning;

namespace Lanrera.Avalonia.Platform.Windows;

/// <summary>
/// Windows 구현 묶음.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsAdapters
{
    /// <summary>
    /// Sets the six required members plus seven optional ones. Residency, menu bar and scroll info
    /// stay null, so Use gives them defaults. Symbols and region settings are skipped, and the
    /// accent flag stays false.
    /// </summary>
    public static PlatformAdapters Create() => new(
        ScreenSettings: new WindowsScreenSettings(),
        OverlayStyle: new WindowsWindowOverlayStyle(),
        SurfaceFill: new WindowsWindowSurfaceFill(),
        AutoLaunch: new WindowsAutoLaunch(),
        AttachPowerSession: WindowsSystemSignals.Attach,
        TitleBar: new AppDrawnTitleBar(),
        SecretProtector: new WindowsDpapiSecretProtector(),
        SchemeRegistrar: new WindowsUrlSchemeRegistrar(),
        MachineInfo: new WindowsMachineInfo(),
        Keyboard: new WindowsPlatformKeyboard(),
        FileTrash: new WindowsFileTrash(),
        FileReveal: new WindowsFileReveal(),
        InputClock: new WindowsUserInputClock());
}

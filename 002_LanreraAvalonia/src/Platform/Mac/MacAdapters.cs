/*
 * Builds the macOS adapter set. It copies the default set with a record `with` expression and puts
 * Mac implementations into the listed slots, while every other slot keeps its default.
 * FollowsSystemAccent is turned on here, and WrapNotifier receives the MacSystemNotifier.Create
 * method itself rather than an instance.
 */
using System.Runtime.Versioning;

namespace Lanrera.Avalonia.Platform.Mac;

/// <summary>
/// macOS 구현 묶음 — 이 폴더의 Mac 어댑터를 자리마다 채운다. 창 덮개·바탕·전원 자리는 기본값이다.
/// </summary>
[SupportedOSPlatform("macos")]
public static class MacAdapters
{
    /// <summary>
    /// Each call creates new adapter instances.
    /// </summary>
    public static PlatformAdapters Create() => PlatformAdapters.CreateDefault() with
    {
        ScreenSettings = new MacScreenSettings(),
        AutoLaunch = new MacAutoLaunch(),
        SecretProtector = new MacKeychainSecretProtector(),
        MachineInfo = new MacMachineInfo(),
        SymbolSource = new MacSymbolIconSource(),
        ShortcutKeys = new MacShortcutKeys(),
        FileTrash = new MacFileTrash(),
        Residency = new MacAppResidency(),
        MenuBar = new MacAppMenuBar(),
        FileReveal = new MacFileReveal(),
        FollowsSystemAccent = true,
        ScrollInfo = new MacScrollEventInfo(),
        RegionSettings = new MacRegionSettings(),
        WrapNotifier = MacSystemNotifier.Create,
        FilePreview = new MacFilePreviewSurface(),
        StalePipeCleaner = new PipeFileCleaner(),
    };
}

/*
 * Connects view-model theme calls to Avalonia application resources. TryColor reads a resource for
 * the active theme variant as ARGB, and SetAccent writes or removes the accent colour and brush
 * pair. ApplyAppearance sets the requested light or dark variant, and IsSystemDark reads the
 * platform colour values. When Application.Current is null, every member returns quietly.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// <see cref="IThemeTokens"/>의 아발론 구현이다 — 이 판의 테마 토큰(App.axaml 리소스)을 뷰모델의 ARGB로 읽고,
/// 포인트 색은 <c>LanreraAccent / LanreraAccentBrush</c> 리소스를 바꿔 단다.
/// </summary>
public sealed class AvaloniaThemeTokens : IThemeTokens
{
    private const string AccentKey = "LanreraAccent";
    private const string AccentBrushKey = "LanreraAccentBrush";

    public bool TryColor(string key, out uint argb)
    {
        // argb is 0 whenever this returns false.
        argb = 0;
        if (Application.Current is not { } app) return false;

        // Passing the actual variant makes the lookup pick the dark or light entry of a themed
        // resource.
        var variant = app.ActualThemeVariant;
        object? raw;
        try { if (!app.TryGetResource(key, variant, out raw)) return false; }
        catch { return false; }

        // Both a bare Color and a solid brush are accepted; any other resource type gives false.
        if (raw is Color c) { argb = AvaloniaColorBridge.ToArgb(c); return true; }
        if (raw is ISolidColorBrush b) { argb = AvaloniaColorBridge.ToArgb(b.Color); return true; }
        return false;
    }

    public void SetAccent(uint? argb)
    {
        if (Application.Current?.Resources is not { } resources) return;
        // A value writes both keys, so the Color and brush consumers see the same accent; null
        // removes both overrides.
        if (argb is { } a)
        {
            var c = AvaloniaColorBridge.ToColor(a);
            resources[AccentKey] = c;
            resources[AccentBrushKey] = new SolidColorBrush(c);
        }
        else
        {
            resources.Remove(AccentKey);
            resources.Remove(AccentBrushKey);
        }
    }

    /// <summary>
    /// 다크/라이트 테마 변형을 앱의 <c>RequestedThemeVariant</c>에 적용한다.
    /// </summary>
    public void ApplyAppearance(bool dark)
    {
        if (Application.Current is not { } app) return;
        app.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
    }

    public bool IsSystemDark()
    {
        // Missing settings or any exception read as not dark.
        try { return Application.Current?.PlatformSettings?.GetColorValues().ThemeVariant == PlatformThemeVariant.Dark; }
        catch { return false; }
    }
}

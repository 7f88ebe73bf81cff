using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Serilog;

namespace Lanrera.Avalonia.Theme;

static partial class SystemAccentPalette
{
    /// <summary>
    /// OS 강조색을 색 사전에 입힌다. 강조색이 없거나 기본 파랑이면 붙잡아 둔 원본으로 되돌린다.
    /// 규칙 키는 α(와 바탕)로 다시 셈하고, α 보존 키는 RGB만 바꾼다.
    /// </summary>
    static void Apply()
    {
        if (_colors is null) return;
        var accent = Application.Current?.PlatformSettings?.GetColorValues().AccentColor1 ?? DefaultAccent;
        bool restore = accent == DefaultAccent || accent.A == 0;

        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            if (!_colors.ThemeDictionaries.TryGetValue(variant, out var theme) || theme is not IResourceDictionary dict)
                continue;
            bool dark = variant == ThemeVariant.Dark;

            foreach (var rule in Rules)
            {
                if (!_originals.TryGetValue((variant, rule.Key), out var original) || original is null)
                    continue;
                if (restore) { dict[rule.Key] = original; continue; }
                Color? over = rule.OverBackground
                    ? (dict.TryGetValue("LanreraBackgroundBrush", out var bg) && bg is ISolidColorBrush b ? b.Color : dark ? Colors.Black : Colors.White)
                    : dark ? rule.OverDark : rule.OverLight;
                var color = Tint(accent, dark ? rule.DarkAlpha : rule.LightAlpha, over);
                dict[rule.Key] = original is Color ? color : new SolidColorBrush(color);
            }

            foreach (var key in KeepAlphaKeys)
            {
                if (!_originals.TryGetValue((variant, key), out var original) || original is null)
                    continue;
                dict[key] = restore ? original : KeepAlpha(original, accent) ?? original;
            }
        }

        Log.Information("[테마/강조색] 적용 accent=#{Accent} restore={Restore}", accent.ToString(), restore);
        Applied?.Invoke();
    }
}

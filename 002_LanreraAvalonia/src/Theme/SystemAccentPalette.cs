/*
 * Makes the accent colour and its tints follow the operating system's accent colour instead of the
 * fixed default blue. Attach finds the colour dictionary in the application's resources or loaded
 * style includes. It records the light and dark originals of every affected key in _originals,
 * subscribes to platform colour changes and then calls Apply. KeepAlpha and Tint derive the new
 * values: KeepAlpha swaps only the RGB of an existing colour, brush, gradient or shadow, while
 * Tint builds a colour from the accent and a rule's alpha. Attach must run after styles and
 * resources have loaded, or no dictionary is found.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Serilog;

namespace Lanrera.Avalonia.Theme;

/// <summary>프로그램 파랑(#007AFF) 자리에 앉은 액센트 색과 그 기울임들을 OS 강조색을 따라가게 한다.</summary>
static partial class SystemAccentPalette
{
    /// <summary>
    /// The dictionary found by FindColors, whose ThemeDictionaries hold the Light and Dark entries;
    /// it stays null if Attach gave up.
    /// </summary>
    static ResourceDictionary? _colors;
    /// <summary>
    /// Set only after a colour dictionary is found, so a failed Attach can be tried again later.
    /// </summary>
    static bool _attached;

    public static event Action? Applied;

    /// <summary>프로그램의 기본 파랑(#007AFF).</summary>
    static readonly Color DefaultAccent = Color.FromRgb(0x00, 0x7A, 0xFF);

    /// <summary>액센트에서 파생하는 브러시 규칙 — 라이트/다크별 α와, 있으면 그 아래 깔리는 바탕색.</summary>
    sealed record Rule(string Key, double LightAlpha, double DarkAlpha, bool OverBackground = false,
        Color? OverLight = null, Color? OverDark = null);

    /// <summary>
    /// Keys recomputed from the accent through Tint; light and dark themes may use different
    /// alphas, as the settings category brush does with 0.12 against 0.22.
    /// </summary>
    static readonly Rule[] Rules =
    [
        new("LanreraAccentColorBrush", 1.0, 1.0),
        new("LanreraAccentTint10Brush", 0.10, 0.10),
        new("LanreraAccentTint14Brush", 0.14, 0.14),
        new("LanreraAccentTint15Brush", 0.15, 0.15),
        new("LanreraComposeFillBarBrush", 0.10, 0.10),
        new("LanreraComposeFillNextBrush", 0.18, 0.18),
        new("LanreraSettingsCategorySelectedBrush", 0.12, 0.22),
        new("LanreraMailRowReadingBrush", 0.16, 0.16, OverBackground: true),
        new("LanreraProminentDisabledOnCardBrush", 0.39, 0.44,
            OverLight: Color.FromRgb(0xFF, 0xFF, 0xFF),
            OverDark: Color.FromRgb(0x1E, 0x1E, 0x1E)),
    ];

    /// <summary>α는 그대로 두고 RGB만 액센트로 바꾸는 자원 키들(<see cref="KeepAlpha"/>).</summary>
    static readonly string[] KeepAlphaKeys =
    [
        "LanreraAccent", "LanreraAccentBrush", "LanreraAccentBg", "LanreraAccentBgBrush",
        "LanreraAccentFill12", "LanreraAccentFill12Brush", "LanreraAccentFill14", "LanreraAccentFill14Brush",
        "LanreraAccentFill15", "LanreraAccentFill15Brush", "LanreraAccentFill16", "LanreraAccentFill16Brush",
        "LanreraAccentFill24", "LanreraAccentFill24Brush", "LanreraAccentFill32", "LanreraAccentFill32Brush",
        "LanreraAccentFill55", "LanreraAccentFill55Brush",
        "LanreraAccentOpacity68", "LanreraAccentOpacity95", "LanreraAccentHeroGradientBrush",
        "LanreraAccentTintDark12", "LanreraAccentTintDark12Brush", "LanreraAccentTintLight07", "LanreraAccentTintLight07Brush",
        "LanreraAccentTip", "LanreraAccentTipBrush", "LanreraPillSelected", "LanreraPillSelectedBrush",
        "LanreraReadingSelectedShadow", "LanreraSettingsHeroShadow", "LanreraMacFieldFocusShadow",
        "LanreraModuleSwitchOnBrush", "LanreraMacToggleOnBrush", "LanreraMacToggleOnPressedBrush"
    ];

    /// <summary>라이트/다크 사전에서 덮어쓰기 전 원본 값을 자리별로 붙잡아 둔다.
    /// (테마 키, 키) → 원본(없었으면 null).</summary>
    static readonly Dictionary<(ThemeVariant Theme, string Key), object?> _originals = new();

    /// <summary>앱 시작 때(스타일·리소스 로드 끝난 뒤) 한 번 — OS 강조색을 따라가게 설치한다.</summary>
    public static void Attach()
    {
        // Once an attach has succeeded, later calls return here, so the change handler is
        // subscribed only once.
        if (_attached) return;
        var app = Application.Current;
        if (app is null) return;
        // The colour dictionary is App.axaml's StyleInclude of Theme/Colors.axaml, so its style
        // resources are searched after the app's own resources.
        _colors = FindColors(app.Resources) ?? app.Styles.OfType<StyleInclude>().Select(s => s.Loaded)
            .OfType<Styles>().Select(s => FindColors(s.Resources)).FirstOrDefault(c => c is not null);
        if (_colors is null)
        {
            Log.Warning("[테마/강조색] 색 사전을 못 찾았다 — 시스템 강조색을 따라가지 않는다(기본 파랑 그대로)");
            return;
        }

        // 원본을 자리마다 한 번 붙잡아 둔다.
        _attached = true;
        // Originals are stored per theme variant; a variant without a dictionary is skipped and
        // leaves no entries.
        foreach (var variant in new[] { ThemeVariant.Light, ThemeVariant.Dark })
        {
            if (!_colors.ThemeDictionaries.TryGetValue(variant, out var theme))
                continue;
            if (theme is not IResourceDictionary dict)
                continue;
            // A missing key is recorded as null, so its absence is remembered as well as existing
            // values.
            foreach (var rule in Rules)
                _originals[(variant, rule.Key)] = dict.TryGetValue(rule.Key, out var v) ? v : null;
            foreach (var k in KeepAlphaKeys)
                _originals[(variant, k)] = dict.TryGetValue(k, out var v) ? v : null;
        }

        // Post queues Apply on the UI thread instead of running it inside the platform's event
        // handler.
        if (app.PlatformSettings is { } ps)
            ps.ColorValuesChanged += (_, _) => Dispatcher.UIThread.Post(Apply);
        Apply();
    }

    /// <summary>α를 보존한 채 RGB만 액센트로 바꾼다 — 색·단색 브러시·선형 그러데이션·그림자.
    /// 그 밖의 형이면 null.</summary>
    internal static object? KeepAlpha(object original, Color accent)
    {
        // Keeps the original alpha: with accent #007AFF, the colour #40000000 becomes #40007AFF.
        Color Swap(Color n) => Color.FromArgb(n.A, accent.R, accent.G, accent.B);
        BoxShadow Recolor(BoxShadow o) => new()
        {
            OffsetX = o.OffsetX, OffsetY = o.OffsetY, Blur = o.Blur,
            Spread = o.Spread, IsInset = o.IsInset, Color = Swap(o.Color),
        };
        switch (original)
        {
            case Color c:
                return Swap(c);
            // The result is a new SolidColorBrush carrying the old opacity; the original object is
            // left unchanged.
            case ISolidColorBrush b:
                return new SolidColorBrush(Swap(b.Color), b.Opacity);
            case LinearGradientBrush lg:
            {
                // Start and end points, opacity, spread method and every stop offset are copied;
                // only the stop colours change.
                var b = new LinearGradientBrush { StartPoint = lg.StartPoint, EndPoint = lg.EndPoint, Opacity = lg.Opacity };
                b.SpreadMethod = lg.SpreadMethod;
                foreach (var s in lg.GradientStops)
                    b.GradientStops.Add(new GradientStop(Swap(s.Color), s.Offset));
                return b;
            }
            case BoxShadows bs:
                // BoxShadows is rebuilt from a first shadow plus the rest, so an empty list falls
                // through to the log and a null result.
                if (bs.Count <= 0) break;
                var rest = new BoxShadow[bs.Count - 1];
                for (var i = 1; i < bs.Count; i++)
                    rest[i - 1] = Recolor(bs[i]);
                return new BoxShadows(Recolor(bs[0]), rest);
        }
        Log.Debug("[테마/강조색] 알 수 없는 자원 형 — 그대로 둔다 type={Type}",
            original.GetType().Name);
        return null;
    }

    /// <summary>액센트를 바탕색 위에 α로 얹은 색. 바탕이 없으면 액센트에 α만 입힌다.</summary>
    internal static Color Tint(Color accent, double a, Color? over)
    {
        // Per-channel alpha blending. With accent #007AFF, a = 0.16 and white beneath: R 255·0.84
        // = 214.2 → 214, G 214.2 + 19.52 = 233.72 → 234, B 255.
        byte Mix(byte under, byte top) => (byte)Math.Round(under * (1 - a) + top * a);
        // Without a background the result is the accent with alpha round(a·255); a = 0.16 gives
        // 40.8 → 41. Math.Round rounds exact halves to even.
        if (over is not { } o)
            return Color.FromArgb((byte)Math.Round(a * 255), accent.R, accent.G, accent.B);
        return Color.FromRgb(Mix(o.R, accent.R), Mix(o.G, accent.G), Mix(o.B, accent.B));
    }

    /// <summary>
    /// Recognises the colour dictionary by a Light theme dictionary that contains
    /// LanreraAccentColorBrush, searching depth-first and returning the first match.
    /// </summary>
    static ResourceDictionary? FindColors(IResourceDictionary root)
    {
        // 색 사전은 앱 리소스 최상위에 바로 서거나, 병합된 사전 안에 선다.
        if (root is ResourceDictionary direct &&
            direct.ThemeDictionaries.TryGetValue(ThemeVariant.Light, out var lightTheme) &&
            lightTheme is IResourceDictionary theme &&
            theme.ContainsKey("LanreraAccentColorBrush"))
            return direct;
        foreach (var merged in root.MergedDictionaries)
        {
            // A ResourceInclude is searched through its Loaded dictionary; merged providers that
            // are not dictionaries are skipped.
            var target = merged is ResourceInclude include ? include.Loaded :
                merged as IResourceDictionary;
            if (target is not null && FindColors(target) is { } nested)
                return nested;
        }
        return null;
    }
}

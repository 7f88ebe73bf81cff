using System.Globalization;

namespace Lanrera.Windows.Utilities;

/// <summary>
/// The app's colour choices (labels, accounts, organizations) as canonical <c>#RRGGBB</c> strings,
/// in three tiers: the basic colours with the named presets, a library of lighter and darker tones
/// of them, and the extended tier where the colour map (OKLCh) adds any colour. Also the OKLCh ↔
/// sRGB conversion the map uses.
/// </summary>
public static class LanreraPalette
{
    public enum Tier
    {
        BasicAndPresets,
        Library,
        Extended,
    }

    private static readonly (string Hex, string Name)[] Named =
    {
        ("#FF3B30", "red"),
        ("#FF9500", "orange"),
        ("#FFCC00", "yellow"),
        ("#34C759", "green"),
        ("#00C7BE", "mint"),
        ("#30B0C7", "teal"),
        ("#0A84FF", "blue"),
        ("#5856D6", "indigo"),
        ("#AF52DE", "purple"),
        ("#FF2D55", "pink"),
        ("#A2845E", "brown"),
        ("#8E8E93", "gray"),
    };

    /// <summary>The first tier's basic colours (the first of them is the default choice).</summary>
    public static IReadOnlyList<string> Basic { get; } = Named.Take(8).Select(n => n.Hex).ToArray();

    private static readonly IReadOnlyList<string> Presets = Named.Select(n => n.Hex).ToArray();

    /// <summary>Each preset in a lighter and a darker tone (same hue, OKLCh lightness ±0.15).</summary>
    private static readonly IReadOnlyList<string> LibraryTones = BuildLibrary();

    /// <summary>The swatches of a tier; each tier holds the one before it.</summary>
    public static IReadOnlyList<string> Of(Tier tier) => tier switch
    {
        Tier.BasicAndPresets => Presets,
        _ => Presets.Concat(LibraryTones).Distinct(StringComparer.Ordinal).ToArray(),
    };

    /// <summary>True for a basic or named preset colour.</summary>
    public static bool IsPreset(string? hex) =>
        Canonical(hex) is { } c && Presets.Contains(c, StringComparer.Ordinal);

    /// <summary>The localization key of a named colour (<c>color.&lt;name&gt;</c>); empty for any other colour.</summary>
    public static string NameKeyOf(string? hex)
    {
        var c = Canonical(hex);
        foreach (var (h, name) in Named)
            if (string.Equals(h, c, StringComparison.Ordinal)) return "color." + name;
        return string.Empty;
    }

    /// <summary>
    /// The canonical form <c>#RRGGBB</c> (upper case) of a hex colour with or without '#', or null
    /// when it is not six hex digits.
    /// </summary>
    public static string? Canonical(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        var s = hex.Trim();
        if (s.StartsWith('#')) s = s.Substring(1);
        if (s.Length != 6 || !uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _)) return null;
        return "#" + s.ToUpperInvariant();
    }

    // ── OKLCh ─────────────

    /// <summary>The colour of OKLCh (lightness 0..1, chroma, hue in degrees) as <c>#RRGGBB</c>, clipped to sRGB.</summary>
    public static string FromOklch(double l, double c, double hueDeg)
    {
        var h = hueDeg * Math.PI / 180;
        var (r, g, b) = OklabToLinearSrgb(l, c * Math.Cos(h), c * Math.Sin(h));
        return "#" + Byte(r).ToString("X2") + Byte(g).ToString("X2") + Byte(b).ToString("X2");
    }

    /// <summary>The OKLCh (lightness, chroma, hue in degrees 0..360) of a hex colour; black for an invalid one.</summary>
    public static (double L, double C, double H) ToOklch(string? hex)
    {
        var argb = ColorHex.FromHex(Canonical(hex) ?? "#000000") ?? 0xFF000000u;
        var r = ToLinear(((argb >> 16) & 0xFF) / 255.0);
        var g = ToLinear(((argb >> 8) & 0xFF) / 255.0);
        var b = ToLinear((argb & 0xFF) / 255.0);
        var lr = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var mr = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var sr = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        var L = 0.2104542553 * lr + 0.7936177850 * mr - 0.0040720468 * sr;
        var A = 1.9779984951 * lr - 2.4285922050 * mr + 0.4505937099 * sr;
        var B = 0.0259040371 * lr + 0.7827717662 * mr - 0.8086757660 * sr;
        var C = Math.Sqrt(A * A + B * B);
        var H = Math.Atan2(B, A) * 180 / Math.PI;
        if (H < 0) H += 360;
        return (L, C, H);
    }

    /// <summary>The largest chroma at this lightness and hue that still lies inside sRGB (binary search).</summary>
    public static double MaxChroma(double l, double hueDeg)
    {
        if (l <= 0 || l >= 1) return 0;
        var h = hueDeg * Math.PI / 180;
        double lo = 0, hi = 0.5;
        for (var i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            var (r, g, b) = OklabToLinearSrgb(l, mid * Math.Cos(h), mid * Math.Sin(h));
            if (InGamut(r) && InGamut(g) && InGamut(b)) lo = mid; else hi = mid;
        }
        return lo;
    }

    private static IReadOnlyList<string> BuildLibrary()
    {
        var tones = new List<string>();
        foreach (var hex in Presets)
        {
            var (l, c, h) = ToOklch(hex);
            foreach (var dl in new[] { 0.15, -0.15 })
            {
                var nl = Math.Clamp(l + dl, 0.05, 0.95);
                tones.Add(FromOklch(nl, Math.Min(c, MaxChroma(nl, h)), h));
            }
        }
        return tones;
    }

    private static (double R, double G, double B) OklabToLinearSrgb(double L, double a, double b)
    {
        var l = Math.Pow(L + 0.3963377774 * a + 0.2158037573 * b, 3);
        var m = Math.Pow(L - 0.1055613458 * a - 0.0638541728 * b, 3);
        var s = Math.Pow(L - 0.0894841775 * a - 1.2914855480 * b, 3);
        return (4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s,
                -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s,
                -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s);
    }

    private static bool InGamut(double v) => v >= -1e-9 && v <= 1 + 1e-9;

    private static double ToLinear(double v) => v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);

    private static double FromLinear(double v) => v <= 0.0031308 ? v * 12.92 : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;

    private static int Byte(double linear) =>
        (int)Math.Round(Math.Clamp(FromLinear(Math.Clamp(linear, 0, 1)), 0, 1) * 255, MidpointRounding.AwayFromZero);
}

/*
 * Parses six-character hex colour strings into opaque ARGB uint values and shifts existing colours
 * toward a light or dark card background. AdjustedForCardBackground converts a colour to hue,
 * saturation and brightness in the 0–1 range with RgbToHsb, changes saturation or brightness, and
 * rebuilds the packed value with HsbToArgb, carrying the alpha byte across unchanged.
 */
using System;
using System.Globalization;

namespace Lanrera.Windows.Utilities
{
    /// <summary>
    /// 폴더 색상 헥사 문자열을 ARGB uint로 파싱하고, 카드 배경 테마에 맞게 색을 보정한다.
    /// </summary>
    public static partial class ColorHex
    {
        public static uint? FromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return null;
            var clean = KeepAlphanumeric(hex);
            // Only a six-character result is accepted, so three-digit shorthand and eight-digit
            // values that include alpha both yield null.
            if (clean.Length != 6) return null;
            if (!uint.TryParse(clean, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
                return null;
            // The alpha byte is forced to 0xFF, so "FF8800" becomes 0xFFFF8800, a fully opaque
            // colour.
            return 0xFF000000u | rgb;
        }

        /// <summary>
        /// 카드 배경 테마.
        /// </summary>
        public enum ColorSchemeKind { Light, Dark }

        /// <summary>
        /// 배경 테마에 맞게 색을 보정한다 — 밝은 배경에서는 채도를 낮추고 명도를 올리며,
        /// 어두운 배경에서는 명도를 낮춘다. 알파는 그대로 둔다.
        /// </summary>
        public static uint AdjustedForCardBackground(this uint argb, ColorSchemeKind scheme)
        {
            RgbToHsb(argb, out var hue, out var saturation, out var brightness);
            double a = ((argb >> 24) & 0xFFu) / 255.0;
            // An enum value outside Light and Dark falls to the last arm and returns the input
            // unchanged. In the Dark arm, brightness 1.0 becomes min(0.45, 0.65) = 0.45, while 0.5
            // becomes 0.325.
            return scheme switch
            {
                ColorSchemeKind.Light => HsbToArgb(hue, saturation * 0.85, Math.Max(0.82, brightness), a),
                ColorSchemeKind.Dark => HsbToArgb(hue, saturation, Math.Min(0.45, brightness * 0.65), a),
                _ => argb,
            };
        }

        private static void RgbToHsb(uint argb, out double h, out double s, out double b)
        {
            double r = ((argb >> 16) & 0xFFu) / 255.0;
            double g = ((argb >> 8) & 0xFFu) / 255.0;
            double bl = (argb & 0xFFu) / 255.0;
            double max = Math.Max(r, Math.Max(g, bl));
            double min = Math.Min(r, Math.Min(g, bl));
            double delta = max - min;

            b = max;
            s = max <= 0 ? 0 : delta / max;
            if (delta <= 0) { h = 0; return; }

            double hue;
            // C# % keeps the sign, so this can be negative; r=1, g=0, b=0.5 gives -0.5, which
            // after dividing by 6 and adding 1 is about 0.917.
            if (max == r) hue = ((g - bl) / delta) % 6;
            else if (max == g) hue = ((bl - r) / delta) + 2;
            else hue = ((r - g) / delta) + 4;
            hue /= 6;
            if (hue < 0) hue += 1;
            h = hue;
        }

        private static uint HsbToArgb(double h, double s, double b, double a)
        {
            // Clamping keeps every channel in 0–1, so the rounded bytes stay within 0–255 and the
            // shifts below cannot spill into neighbouring channels.
            h = Clamp01(h);
            s = Clamp01(s);
            b = Clamp01(b);
            a = Clamp01(a);

            double r, g, bl;
            if (s <= 0)
            {
                r = g = bl = b;
            }
            else
            {
                double x = h * 6;
                // A hue of exactly 1 gives x=6, sector 0 and f=0, the same red as hue 0.
                int i = (int)Math.Floor(x) % 6;
                if (i < 0) i += 6;
                double f = x - Math.Floor(x);
                double p = b * (1 - s);
                double q = b * (1 - (s * f));
                double t = b * (1 - (s * (1 - f)));
                (r, g, bl) = i switch
                {
                    0 => (b, t, p),
                    1 => (q, b, p),
                    2 => (p, b, t),
                    3 => (p, q, b),
                    4 => (t, p, b),
                    _ => (b, p, q),
                };
            }

            uint ai = (uint)Math.Round(a * 255);
            uint ri = (uint)Math.Round(r * 255);
            uint gi = (uint)Math.Round(g * 255);
            uint bi = (uint)Math.Round(bl * 255);
            return (ai << 24) | (ri << 16) | (gi << 8) | bi;
        }

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}

using System.Globalization;

namespace Lanrera.Windows.ViewModels;

/// <summary>
/// OS 중립 색 — 32비트 ARGB(높은 바이트부터 알파·빨강·초록·파랑) 하나짜리 값(`ui.component.theme`). 테마 토큰이 데코에서
/// 온 그대로 이 형태로 자라 태그를 넘지 않고 셸로 내려가며(봉투 §2.0), 살(View)은 자기 UI 틀의 색으로 바꿔 그립니다 —
/// 코어는 그린 벽으로 번호를 못 숨기는 채(`AppWallSuitabilityTests`) 순수합니다. 데코 `ThemeProvider`가 참조하던
/// 왼팔 <c>System.Drawing.Color</c>를 이 값으로 대신합니다(빌드 C2, ADR 서두·봉투 D-3883).
/// </summary>
public static class ArgbColor
{
    /// <summary>
    /// Only the alpha byte matters here; white RGB under zero alpha is what a failed TryFromHex
    /// leaves in its out value.
    /// </summary>
    public const uint Transparent = 0x00FF_FFFF;
    public const uint Black = 0xFF00_0000;
    public const uint White = 0xFFFF_FFFF;

    /// <summary>
    /// Channels pack high to low as A, R, G, B, so FromArgb(0x80, 0x12, 0x34, 0x56) gives
    /// 0x80123456.
    /// </summary>
    public static uint FromArgb(byte a, byte r, byte g, byte b) => ((uint)a << 24) | ((uint)r << 16) | ((uint)g << 8) | b;

    public static uint FromRgb(byte r, byte g, byte b) => FromArgb(0xFF, r, g, b);

    /// <summary>성분이 <c>0..1</c>로 주어진 팔레트 재료를 바이트로 맞춰 넣는다(그늘·별빛 팔레트의 표현).</summary>
    public static uint Rgb(double r, double g, double b) => FromRgb(Ch(r), Ch(g), Ch(b));

    /// <summary>
    /// The cast keeps only the low byte, so each getter drops every channel above the one it shifts
    /// down.
    /// </summary>
    public static byte A(uint c) => (byte)(c >> 24);

    public static byte R(uint c) => (byte)(c >> 16);

    public static byte G(uint c) => (byte)(c >> 8);

    public static byte B(uint c) => (byte)c;

    /// <summary>두 색의 섞임(<paramref name="fraction"/>만큼 <paramref name="b"/> 쪽) — 알파는 <paramref name="a"/>의 것.</summary>
    public static uint Mix(uint a, uint b, double fraction)
    {
        // The lerp truncates toward zero rather than rounding: mixing 0 and 255 at 0.5 gives 127.
        static byte L(byte x, byte y, double t) => (byte)(x + (y - x) * t);
        // Clamping keeps the lerp inside the two endpoints, so the byte cast can never wrap.
        fraction = Math.Clamp(fraction, 0d, 1d);
        return FromArgb(A(a), L(R(a), R(b), fraction), L(G(a), G(b), fraction), L(B(a), B(b), fraction));
    }

    /// <summary>색은 그대로 두고 알파만 <paramref name="alpha"/>(<c>0..1</c>)로 바꾼다.</summary>
    public static uint WithAlpha(uint c, double alpha) => FromArgb(Ch(alpha), R(c), G(c), B(c));

    // ---- HTML 글자색 글(`#RRGGBB`/`#RGB`/ARGB)을 이 값으로(샛별 대본의 `font color` 빌드, D-2186) ----

    public static bool TryFromHex(string? hex, out uint color)
    {
        color = Transparent;
        if (string.IsNullOrWhiteSpace(hex)) return false;
        var h = hex.Trim().TrimStart('#');
        // Short form doubles each digit, so "#abc" becomes "aabbcc" before parsing.
        if (h.Length == 3) h = $"{h[0]}{h[0]}{h[1]}{h[1]}{h[2]}{h[2]}";
        if (h.Length != 6 && h.Length != 8) return false;
        // HexNumber rejects any leading sign or "0x", so only bare hex digits parse.
        if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)) return false;
        // 여섯은 불투명으로(태그의 글자색이 알파를 들고 오지 않는다) — 설정 화면 색칸과 밝기가 같아야 서로 수긍한다.
        color = h.Length == 6 ? Black | v : v;
        return true;
    }

    /// <summary>같은 일 — 식별 없는 글로는 <c>null</c>(기본색으로).</summary>
    public static uint? FromHex(string? hex) => TryFromHex(hex, out var c) ? c : null;

    /// <summary>되새김(상태에 고정하는 저장 형식) — 알파 없는 <c>#RRGGBB</c>(옵시디언 방식), 다음 여는 때 올린다.</summary>
    public static string ToHex(uint c) => $"#{R(c):X2}{G(c):X2}{B(c):X2}";

    /// <summary>
    /// Inputs outside 0..1 are clamped, and halves round up: 0.5 becomes 128 rather than 127.
    /// </summary>
    private static byte Ch(double v) => (byte)Math.Round(Math.Clamp(v, 0d, 1d) * 255d, MidpointRounding.AwayFromZero);
}

using System.Collections.Concurrent;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Platform;

/// <summary>
/// 뷰모델이 표현하는 ARGB 값을 아발론 색으로 옮긴다. 16진수 글자열을 풀 수 없는 값은 꾸며 내지 못하고 비운다.
/// </summary>
public static class AvaloniaColorBridge
{
    /// <summary>
    /// The uint is read as 0xAARRGGBB, so 0xFF0078D4 is an opaque colour and 0x00FFFFFF is fully
    /// transparent.
    /// </summary>
    public static Color ToColor(uint argb) => Color.FromUInt32(argb);

    /// 받은 글자열은 확인하고 쓰고, 풀 수 없으면 비운다(<see cref="ArgbColor"/> 경계).
    public static Color? ToColor(string? hex)
        => ArgbColor.TryFromHex(hex, out var c) ? Color.FromUInt32(c) : null;

    /// <summary>같은 ARGB에는 캐시된 브러시 하나를 돌려준다.</summary>
    public static IImmutableSolidColorBrush? ToBrush(uint argb)
    {
        // The cache never evicts, so it grows with each distinct ARGB value. Colours computed at
        // run time add entries indefinitely.
        return _cache.GetOrAdd(argb, static k => new ImmutableSolidColorBrush(Color.FromUInt32(k)));
    }

    public static IImmutableSolidColorBrush? ToBrush(string? hex)
        => ArgbColor.TryFromHex(hex, out var c) ? ToBrush(c) : null;

    /// <summary>
    /// Alpha is kept, so a round trip through ToColor gives back the same uint.
    /// </summary>
    public static uint ToArgb(Color c) => ArgbColor.FromArgb(c.A, c.R, c.G, c.B);

    /// ARGB당 브러시 하나면 된다 — 알파까지 키에 들어가므로 반투명 색도 맞다.
    private static readonly ConcurrentDictionary<uint, IImmutableSolidColorBrush> _cache = new();
}

using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace Lanrera.Avalonia.Platform;

/// <summary>호스팅된 웹 표면의 픽셀 뜨기 봉합부 — 설정 전에는 없음.</summary>
public static class WebViewSnapshot
{
    /// <summary>
    /// Without an implementation the capture completes at once with null.
    /// </summary>
    private static IWebViewSnapshot _current;

    /// <summary>구현을 건다.</summary>
    public static void Use(IWebViewSnapshot impl) => _current = impl;

    /// <summary>핸들의 표면을 뜬다. 구현이 없으면 null.</summary>
    public static Task<Bitmap> TryCaptureAsync(IPlatformHandle handle) => _current == null ? Task.FromResult<Bitmap>(null) : _current.CaptureAsync(handle);
}

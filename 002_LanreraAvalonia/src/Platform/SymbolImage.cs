using Avalonia;
using Avalonia.Media.Imaging;

namespace Lanrera.Avalonia.Platform;

/// <summary>렌더된 심볼 — 픽셀 모양(<see cref="Mask"/>), 크기, 가로 어긋남(<see cref="OffsetX"/>).</summary>
public sealed class SymbolImage
{
    /// <summary>
    /// offsetX defaults to 0, which means no horizontal shift.
    /// </summary>
    public SymbolImage(Bitmap mask, Size size, double offsetX = 0)
    {
        Mask = mask;
        Size = size;
        OffsetX = offsetX;
    }

    public Bitmap Mask { get; }

    public Size Size { get; }

    public double OffsetX { get; }
}

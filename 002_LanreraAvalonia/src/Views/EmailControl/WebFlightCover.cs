using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Lanrera.Avalonia.Views.EmailControl;

/// <summary>
/// A still picture of a web view laid over its frame while the screen flies away after sending:
/// the web view keeps drawing natively and would not follow the animation, the picture does.
/// </summary>
public sealed class WebFlightCover
{
    readonly Panel _frame;
    readonly Image _image;

    WebFlightCover(Panel frame, Image image)
    {
        _frame = frame;
        _image = image;
    }

    /// <summary>
    /// Covers <paramref name="frame"/> with a picture of <paramref name="host"/> as it is drawn now;
    /// null when either is missing, not laid out yet, or the frame cannot hold a child.
    /// </summary>
    public static Task<WebFlightCover?> CoverAsync(Control? host, Control? frame)
    {
        if (host is null || frame is not Panel panel) return Task.FromResult<WebFlightCover?>(null);
        var size = host.Bounds.Size;
        if (size.Width < 1 || size.Height < 1) return Task.FromResult<WebFlightCover?>(null);
        var bmp = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)));
        bmp.Render(host);
        var image = new Image { Source = bmp, Stretch = Stretch.None, IsHitTestVisible = false };
        panel.Children.Add(image);
        return Task.FromResult<WebFlightCover?>(new WebFlightCover(panel, image));
    }

    /// <summary>Takes the picture away.</summary>
    public void Remove() => _frame.Children.Remove(_image);
}

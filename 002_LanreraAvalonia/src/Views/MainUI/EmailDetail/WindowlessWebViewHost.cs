// Stand-in for the windowless web view host of the reading pane (an OS web view drawn into the
// Avalonia tree). The web engine is not rebuilt here: this control shows the text of the page it
// is given in a SelectableTextBlock and runs no script. Script calls complete without effect and
// JSON posts are not delivered (PostMessageJson answers false), so the page never sends messages
// back. Only the members the reading pane calls are here.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Lanrera.Avalonia.Views.EmailControl;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public sealed class WindowlessWebViewHost : ContentControl
{
    readonly SelectableTextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(12) };

    public WindowlessWebViewHost()
    {
        Focusable = true;
        Content = _text;
    }

    /// <summary>Raised when a page has been shown.</summary>
    public event Action? PaneReady;
    /// <summary>Messages from the page; the stand-in's pages send none.</summary>
    public event Action<string>? PageMessage;
    /// <summary>New-window requests from the page; the stand-in's pages make none.</summary>
    public event Action<string>? PaneNewWindowRequested;

    public bool IsReady { get; private set; }

    /// <summary>Whether pages run their script: the stand-in runs none, so the reading pane takes its full-document path.</summary>
    public static bool RunsPageScript => false;

    /// <summary>Whether the page content is drawn.</summary>
    public bool ContentVisible
    {
        get => _text.IsVisible;
        set => _text.IsVisible = value;
    }

    /// <summary>Vertical offset of the page inside the host, in page pixels; the stand-in draws at the top.</summary>
    public double VisualOffsetYPx => 0;

    public void NavigateToString(string html)
    {
        _text.Text = HtmlViewHost.PlainText(html);
        IsReady = true;
        PaneReady?.Invoke();
    }

    /// <summary>No page script listens: nothing is delivered.</summary>
    public bool PostMessageJson(string json) => false;

    /// <summary>No script engine: the script is not run.</summary>
    public Task ExecuteScriptAsync(string script) => Task.CompletedTask;

    /// <summary>A picture of the host as it is drawn now, or null before it has a size.</summary>
    public Task<Bitmap?> CapturePreviewAsync()
    {
        var size = Bounds.Size;
        if (size.Width < 1 || size.Height < 1) return Task.FromResult<Bitmap?>(null);
        var bmp = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height)));
        bmp.Render(this);
        return Task.FromResult<Bitmap?>(bmp);
    }
}

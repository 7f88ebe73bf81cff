// The web view host of the reading pane: the OS web view of the Avalonia.Controls.WebView package
// (NativeWebView) drawn in the pane, with only the members the reading pane calls. The page posts
// through the engine's invokeCSharpAction (its lanreraBridge wraps it); the host hands JSON to the
// page's lanreraBridge.deliver through InvokeScript. Where no web view adapter can be made (a
// headless run), the page is kept but never shown, and the pane's own not-ready paths hold.
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Lanrera.Avalonia.Views.EmailControl;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public sealed class WindowlessWebViewHost : ContentControl
{
    readonly NativeWebView _web = new();
    bool _adapterReady, _paneReadyRaised;

    public WindowlessWebViewHost()
    {
        Focusable = true;
        Content = _web;
        // An adapter is made each time the host enters a window: it shows the page last handed to
        // the host, and a page is not ready again until it has been shown.
        _web.AdapterCreated += (_, _) =>
        {
            _adapterReady = true;
            if (Document is { } html) _web.NavigateToString(html, null!);
        };
        _web.AdapterDestroyed += (_, _) => _adapterReady = IsReady = false;
        _web.NavigationCompleted += async (_, e) =>
        {
            if (!e.IsSuccess) return;
            await HtmlViewHost.WhenDocumentLoadedAsync(_web);
            IsReady = true;
            PageShown?.Invoke();
            if (_paneReadyRaised) return;
            _paneReadyRaised = true;
            PaneReady?.Invoke();
        };
        _web.WebMessageReceived += (_, e) => OnPageMessage(e.Body ?? string.Empty);
        _web.NewWindowRequested += (_, e) =>
        {
            // The pane decides where a new window goes; the engine never opens one itself.
            e.Handled = true;
            PaneNewWindowRequested?.Invoke(e.Request?.OriginalString ?? string.Empty);
        };
    }

    /// <summary>Raised once, when the pane becomes ready: the first page the host has shown.</summary>
    public event Action? PaneReady;
    /// <summary>Raised when a page has been shown.</summary>
    public event Action? PageShown;
    /// <summary>Messages the page posts (JSON text).</summary>
    public event Action<string>? PageMessage;
    /// <summary>New-window requests from the page (a link with a target).</summary>
    public event Action<string>? PaneNewWindowRequested;

    /// <summary>Whether a page has been shown, so it takes posts and scripts.</summary>
    public bool IsReady { get; private set; }

    /// <summary>The page last handed to the host; shown once the engine's adapter exists.</summary>
    internal string? Document { get; private set; }

    /// <summary>Whether the page content is drawn.</summary>
    public bool ContentVisible
    {
        get => _web.IsVisible;
        set => _web.IsVisible = value;
    }

    /// <summary>Vertical offset of the page inside the host, in page pixels: the web view fills the host from its top.</summary>
    public double VisualOffsetYPx => 0;

    public void NavigateToString(string html)
    {
        Document = html;
        if (_adapterReady) _web.NavigateToString(html, null!);
    }

    /// <summary>A message the page posted, as the engine delivers it.</summary>
    internal void OnPageMessage(string body) => PageMessage?.Invoke(body);

    /// <summary>Hands a JSON message to the page's lanreraBridge; false while no page is shown.</summary>
    public bool PostMessageJson(string json)
    {
        if (!IsReady) return false;
        _ = _web.InvokeScript("window.lanreraBridge&&window.lanreraBridge.deliver(" + json + ");");
        return true;
    }

    public async Task ExecuteScriptAsync(string script)
    {
        if (IsReady) await _web.InvokeScript(script);
    }

    /// <summary>
    /// A picture of the page: the engine draws on its own native surface, which Avalonia cannot
    /// render into a bitmap, so there is none and the pane keeps its live page.
    /// </summary>
    public Task<Bitmap?> CapturePreviewAsync() => Task.FromResult<Bitmap?>(null);
}

// The HTML view host: the OS web view of the Avalonia.Controls.WebView package (NativeWebView:
// WebView2 on Windows, WKWebView on macOS, WebKitGTK on Linux) with only the members the views
// call. Pages post to the host through the engine's invokeCSharpAction (the views' lanreraBridge
// shim wraps it); the host runs scripts through InvokeScript. Where no web view adapter can be made
// (a headless run), the host never becomes ready and the views take their own not-ready paths.
using Avalonia.Controls;

namespace Lanrera.Avalonia.Views.EmailControl;

public sealed class HtmlViewHost : ContentControl
{
    /// <summary>The address a string document is shown under.</summary>
    const string HostDocumentUri = "about:blank";

    /// <summary>How long EnsureReadyAsync waits for the engine's adapter.</summary>
    static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Turns the page's own drop handling on or off: while drops are not allowed, a file dropped on
    /// the page is refused before the engine can open it as a new document.
    /// </summary>
    const string DropGuardScript =
        "(function(a){window.__lanreraHostDrop=a;if(window.__lanreraDropGuard)return;window.__lanreraDropGuard=1;" +
        "['dragover','drop'].forEach(function(t){document.addEventListener(t,function(e){" +
        "if(!window.__lanreraHostDrop){e.preventDefault();e.stopPropagation();}},true);});})";

    public sealed class NavStarting
    {
        public NavStarting(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class NewWindowRequest
    {
        public NewWindowRequest(string uri) => Uri = uri;
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    readonly NativeWebView _web = new();
    readonly TaskCompletionSource _adapter = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>The last navigation asked for: run again whenever an adapter is made (the host entering a window).</summary>
    Action? _navigation;
    bool _allowExternalDrop;

    public HtmlViewHost()
    {
        Focusable = true;
        Content = _web;
        _web.AdapterCreated += (_, _) =>
        {
            _adapter.TrySetResult();
            _navigation?.Invoke();
        };
        _web.NavigationStarted += (_, e) =>
        {
            var args = new NavStarting(e.Request?.OriginalString ?? string.Empty);
            NavigationStarting?.Invoke(args);
            e.Cancel = args.Cancel;
        };
        _web.NavigationCompleted += async (_, e) =>
        {
            if (e.IsSuccess) await WhenDocumentLoadedAsync(_web);
            _ = ApplyDropGuardAsync();
            NavigationCompleted?.Invoke(e.IsSuccess);
        };
        _web.WebMessageReceived += (_, e) => PageMessage?.Invoke(e.Body ?? string.Empty);
        _web.NewWindowRequested += (_, e) =>
        {
            var args = new NewWindowRequest(e.Request?.OriginalString ?? string.Empty);
            NewWindowRequested?.Invoke(args);
            e.Handled = args.Handled;
        };
    }

    public event Action<string>? PageMessage;
    public event Action<bool>? NavigationCompleted;
    public event Action<NavStarting>? NavigationStarting;
    public event Action<NewWindowRequest>? NewWindowRequested;

    /// <summary>Whether the engine's adapter exists, so pages load and scripts run.</summary>
    public bool IsReady { get; private set; }

    /// <summary>Whether a file dropped on the page is left to the page (true) or refused (false).</summary>
    public bool AllowExternalDrop
    {
        get => _allowExternalDrop;
        set
        {
            _allowExternalDrop = value;
            _ = ApplyDropGuardAsync();
        }
    }

    public static bool IsHostDocument(string uri) =>
        string.Equals(uri, HostDocumentUri, StringComparison.OrdinalIgnoreCase);

    /// <summary>Waits until the engine's adapter exists (the host is in a window), at most <see cref="ReadyTimeout"/>.</summary>
    public async Task EnsureReadyAsync()
    {
        if (!_adapter.Task.IsCompleted)
            await Task.WhenAny(_adapter.Task, Task.Delay(ReadyTimeout));
        IsReady = _adapter.Task.IsCompleted;
    }

    public void Navigate(string uri) => Run(() => _web.Navigate(new Uri(uri)));

    public void NavigateToString(string html) => Run(() => _web.NavigateToString(html, null!));

    public async Task ExecuteScriptAsync(string script)
    {
        if (_adapter.Task.IsCompleted) await _web.InvokeScript(script);
    }

    /// <summary>The script's value is true (false without an engine).</summary>
    public async Task<bool> EvalBoolAsync(string script) =>
        _adapter.Task.IsCompleted && string.Equals(await _web.InvokeScript(script), "true", StringComparison.Ordinal);

    /// <summary>The script's string value (empty without an engine).</summary>
    public async Task<string> EvalStringAsync(string script) =>
        _adapter.Task.IsCompleted ? await _web.InvokeScript(script) ?? string.Empty : string.Empty;

    public void FocusContent() => _web.Focus();

    /// <summary>
    /// Waits (at most about two seconds) until the shown document has run its scripts: the engine
    /// can report a navigation complete before a page's own script files have run.
    /// </summary>
    internal static async Task WhenDocumentLoadedAsync(NativeWebView web)
    {
        for (var i = 0; i < 40; i++)
        {
            try
            {
                if (await web.InvokeScript("document.readyState") == "complete") return;
            }
            catch (Exception)
            {
                return;
            }
            await Task.Delay(50);
        }
    }

    void Run(Action navigation)
    {
        _navigation = navigation;
        if (_adapter.Task.IsCompleted) navigation();
    }

    Task ApplyDropGuardAsync() =>
        ExecuteScriptAsync(DropGuardScript + "(" + (_allowExternalDrop ? "true" : "false") + ");");
}

// Stand-in for the HTML view host (an OS web view: WebView2 on Windows, WKWebView on macOS).
// The web engine is not rebuilt here: this control shows the text of the document it is given
// in a SelectableTextBlock and runs no script. Script calls complete without effect, and the
// evaluate calls answer false / empty, so the compose editor reports "not ready" (no Quill) and
// the screens keep their own fallbacks. Only the members the views call are here.
using System.Net;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Media;

namespace Lanrera.Avalonia.Views.EmailControl;

public sealed class HtmlViewHost : ContentControl
{
    /// <summary>The address a string document is shown under.</summary>
    const string HostDocumentUri = "about:blank";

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

    readonly SelectableTextBlock _text = new() { TextWrapping = TextWrapping.Wrap, Margin = new global::Avalonia.Thickness(12) };

    public HtmlViewHost()
    {
        Focusable = true;
        Content = new ScrollViewer { Content = _text };
    }

    public event Action<string>? PageMessage;
    public event Action<bool>? NavigationCompleted;
    public event Action<NavStarting>? NavigationStarting;
    public event Action<NewWindowRequest>? NewWindowRequested;

    public bool IsReady { get; private set; }

    /// <summary>Kept for the callers; the stand-in takes no drops of its own.</summary>
    public bool AllowExternalDrop { get; set; }

    public static bool IsHostDocument(string uri) =>
        string.Equals(uri, HostDocumentUri, StringComparison.OrdinalIgnoreCase);

    public Task EnsureReadyAsync()
    {
        IsReady = true;
        return Task.CompletedTask;
    }

    public void Navigate(string uri)
    {
        if (!Raise(uri)) return;
        string text = uri;
        bool ok = true;
        try
        {
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && u.IsFile)
                text = PlainText(File.ReadAllText(u.LocalPath));
        }
        catch (Exception)
        {
            ok = false;
        }
        _text.Text = text;
        NavigationCompleted?.Invoke(ok);
    }

    public void NavigateToString(string html)
    {
        if (!Raise(HostDocumentUri)) return;
        _text.Text = PlainText(html);
        NavigationCompleted?.Invoke(true);
    }

    /// <summary>No script engine: the script is not run.</summary>
    public Task ExecuteScriptAsync(string script) => Task.CompletedTask;

    /// <summary>No script engine: every evaluation answers false.</summary>
    public Task<bool> EvalBoolAsync(string script) => Task.FromResult(false);

    /// <summary>No script engine: every evaluation answers an empty string.</summary>
    public Task<string> EvalStringAsync(string script) => Task.FromResult(string.Empty);

    public void FocusContent() => _text.Focus();

    bool Raise(string uri)
    {
        var e = new NavStarting(uri);
        NavigationStarting?.Invoke(e);
        return !e.Cancel;
    }

    /// <summary>The readable text of an HTML document: scripts, styles and tags dropped, entities decoded.</summary>
    internal static string PlainText(string? html)
    {
        if (string.IsNullOrEmpty(html)) return string.Empty;
        var s = Regex.Replace(html, @"<(script|style)\b[^>]*>.*?</\1\s*>", string.Empty, RegexOptions.Singleline | RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<(br|/p|/div|/li|/tr|/h[1-6])\b[^>]*>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, "<[^>]+>", string.Empty);
        s = WebUtility.HtmlDecode(s);
        s = Regex.Replace(s, @"[ \t\r\f\v]+", " ");
        s = Regex.Replace(s, @"\n\s*\n\s*\n+", "\n\n");
        return s.Trim();
    }
}

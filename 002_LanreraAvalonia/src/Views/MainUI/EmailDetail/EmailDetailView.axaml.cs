/*
 * Keeps the reading pane's web view hosts in step with the view model's focused email across
 * unload, reload and focus changes. Unload stops the timers, drops subscriptions and clears all
 * host bookkeeping. Load undoes this: it restores the theme handler and, when needed, the page
 * host, then renders again. Focus events on each host decide which host is active, and
 * RenderFocusPage pushes a new section, refreshes the current one or falls back to a plain
 * document. Clearing to the empty state waits 200 ms so a short gap with no focused email does not
 * blank the pane.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Lanrera.Avalonia.Services;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    private void OnPaneLifecycleUnloaded(object? sender, RoutedEventArgs e)
    {
        // The flag makes unload run once; later Unloaded events do nothing until Loaded resets it.
        if (_paneDetached) return;
        _paneDetached = true;

        // Timers stop first so no tick runs against the hosts cleared below.
        _inflightPageRefresh?.Stop();
        _historyPageRefresh?.Stop();
        _clearFocusDebounce?.Stop();
        _paneSlideTimer?.Stop();

        if (_historyChangedHandler != null)
        {
            Lanrera.Windows.Views.MainUI.EmailDetail.ThreadHistoryCache.Shared.Changed -= _historyChangedHandler;
            _historyChangedHandler = null;
        }
        // The view model gets OnPageLeft while still subscribed, then handlers are removed and it
        // is detached.
        if (_vm != null) { _vm.OnPageLeft(); Unsubscribe(); _vm.Detach(); }
        try { this.ActualThemeVariantChanged -= OnAppThemeChanged; } catch { }

        // Counted before the collections are cleared; used only in the log line.
        var disposed = _hosts.Count + _bodyWebViews.Count;
        foreach (var h in _hosts) InvalidateTourRects(h);
        try { FocusPageContainer.Children.Clear(); } catch { }
        _hosts.Clear();
        _shellReadyNav.Clear();
        _stripSecs.Clear();
        _stripCurKey = null;
        _stripNeedsRender = _stripPendingClear = false;
        _activeHost = null;
        _bodyWebViews.Clear();

        Serilog.Log.Debug("[리딩펜/수명] 언로드 — 구독 해제 + 본문 호스트 {N}개 반납", disposed);
    }

    private void OnPaneLifecycleLoaded(object? sender, RoutedEventArgs e)
    {
        // A Loaded with no prior unload only renders a first page still waiting on a focused
        // email.
        if (!_paneDetached)
        {
            if (_firstPage && _vm?.FocusEmail != null) RenderFocusPage(slide: false);
            return;
        }
        _paneDetached = false;

        this.ActualThemeVariantChanged -= OnAppThemeChanged;
        this.ActualThemeVariantChanged += OnAppThemeChanged;

        // Hosts are rebuilt only when unload emptied them, and _firstPage makes the next render
        // skip the slide.
        if (_hosts.Count == 0)
        {
            InitFocusPageHost();
            _firstPage = true;
        }
        // A stored _wrappedMain is moved back into DataContext and the field emptied.
        if (_wrappedMain is { } w) { _wrappedMain = null; DataContext = w; }

        Serilog.Log.Debug("[리딩펜/수명] 재부착 — 호스트/구독 복구");
        if (_vm?.FocusEmail != null) RenderFocusPage(slide: false);
    }

    private WindowlessWebViewHost NewPageHost()
    {
        var host = new WindowlessWebViewHost();

        host.GotFocus += (_, _) =>
        {
            _activeHost = host;
            CancelClearFocusPage();
            // Moving the focused host to the last child draws it above the other pages.
            try { FocusPageContainer.Children.Move(FocusPageContainer.Children.IndexOf(host), FocusPageContainer.Children.Count - 1); }
            catch { }
        };
        host.LostFocus += (_, _) =>
        {
            // The host stays the active page host (the next mail picked in the list renders into it)
            // until another host takes focus. Losing focus with no message selected starts the
            // delayed empty-state page.
            if (_vm?.FocusEmail == null) ScheduleClearFocusPage();
        };

        host.PageShown += () => Vm.DriveTransport(this);
        host.PaneReady += () =>
        {
            // A text box the user has already clicked keeps the focus (a pane made anew shows its first page late).
            if (ReferenceEquals(host, _activeHost) && TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is not TextBox) host.Focus();
        };
        return host;
    }


    private void RenderFocusPage(bool slide)
    {
        _inflightPageRefresh?.Stop();
        _historyPageRefresh?.Stop();
        if (_activeHost == null) return;
        if (_vm?.FocusEmail == null) { ScheduleClearFocusPage(); return; }
        CancelClearFocusPage();

        var email = _vm.FocusEmail;
        var key = _vm.FocusKey;
        var firstPage = _firstPage;
        _firstPage = false;

        Serilog.Log.Debug(
            "[리딩펜/전환] RenderFocusPage 진입 mail={Mail} slide={Slide} 첫표시={First} 스트립현재={Cur} 방향={Down}",
            LogPrivacy.MailTag(email.Id), slide, firstPage, LogPrivacy.Pseudonym(_stripCurKey), _slideDown ? "아래" : "위");
        EnsureFocusPageAttachments();

        if (!ShellModeEnabled) { RenderFallbackDocument(email, "전환"); return; }

        // A non-empty key equal to the strip's current one refreshes its parts instead of pushing
        // a duplicate section.
        if (!firstPage && key.Length > 0 && string.Equals(key, _stripCurKey, System.StringComparison.Ordinal))
        { RefreshStripParts("같은 메일(인스턴스 교체·재발화)"); return; }

        // Example: slide true, not the first page, a current strip key and _slideDown true gives
        // "down"; no slide, a first page or an empty strip gives "none".
        var mode = !slide || firstPage || _stripCurKey == null ? "none" : _slideDown ? "down" : "up";
        PushSection(email, key, mode);
    }

    private void ClearFocusPage()
    {
        var host = _activeHost;
        if (host == null) return;
        Serilog.Log.Debug(
            "[리딩펜/전환] 포커스 없음 — 빈 리딩펜으로 정리 host={Host} 직전섹션={Key}",
            HostTag(host),
            LogPrivacy.Pseudonym(_stripCurKey));
        _stripSecs.Clear();
        _stripCurKey = null;
        InvalidateTourRects(host);
        if (!ShellModeEnabled)
        {
            host.NavigateToString(EmptyStatePageHtml());
            NotifyTourActivePageChanged();
            return;
        }
        // Until this host's shell is ready, the clear is deferred through _stripPendingClear and
        // any pending render is dropped.
        if (!_shellReadyNav.ContainsKey(host))
        { _stripPendingClear = true; _stripNeedsRender = false; return; }
        _stripPendingClear = false;
        // Each posted message takes the next _contentSeq value.
        PostShellJson(host, Lanrera.Windows.Views.MainUI.EmailDetail.ReadingPaneStrip.ClearJson(++_contentSeq, AccentRgbCss(), EmptyStateFragmentHtml()));
        NotifyTourActivePageChanged();
    }

    private void ScheduleClearFocusPage()
    {
        if (_activeHost == null) return;
        // The timer is created once and reused.
        if (_clearFocusDebounce == null)
        {
            _clearFocusDebounce = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(200) };
            _clearFocusDebounce.Tick += (_, _) =>
            {
                _clearFocusDebounce!.Stop();
                // The tick rechecks, so a detach or a newly focused email in the 200 ms window
                // cancels the clear.
                if (_paneDetached || _vm?.FocusEmail != null) return;
                ClearFocusPage();
            };
        }
        // Stop then Start restarts the full 200 ms, so repeated calls push the clear further out.
        _clearFocusDebounce.Stop();
        _clearFocusDebounce.Start();
    }

    private void CancelClearFocusPage() => _clearFocusDebounce?.Stop();
}

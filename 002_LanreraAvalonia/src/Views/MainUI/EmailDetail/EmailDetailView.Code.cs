/*
 * Drives the reading-pane web shell and the workflow-proposal banners for the email detail view.
 * The shell is a page loaded once into a windowless web view host and then fed content as JSON
 * messages. _shellReadyNav records, per host, the navigation id at which the shell finished
 * loading, and the message handlers ignore hosts that are not in it. Each shell load resets the
 * section mirror (_stripSecs, _stripCurKey), posts trust and key settings, then renders the
 * focused mail or applies a pending clear. Banners exist only while the view is in the visual
 * tree: they follow the DataContext view model, subscribe to the approval manager, and merge
 * bursts of approval changes into one UI-thread flush.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    /// <summary>
    /// The localized text is HTML-encoded before it is placed in markup; the icon SVG is inserted
    /// as returned.
    /// </summary>
    private static string EmptyStateFragmentHtml() =>
        "<div class=\"rp-empty\">" + IconLibrary.SymbolSvg("envelope.open", "rp-empty-svg")
        + "<div>" + WebUtility.HtmlEncode(L("mainUI.detail.selectMail")) + "</div></div>";

    // 껍데기가 준비된 호스트에서는 본문 프레임의 로컬 문서(about:srcdoc/about:blank)만 통과시키고
    // 그 밖의 이탈 네비게이션은 막는다.
    private bool OnShellNavigationStarting(WindowlessWebViewHost host, ulong navId, string uri)
    {
        // Until the host is recorded as ready, every navigation is allowed, so the shell page
        // itself can load.
        if (!_shellReadyNav.TryGetValue(host, out var readyNav))
        {
            Log.Verbose("[리딩펜/껍데기] 껍데기 네비 시작 host={Host} navId={Nav}", HostTag(host), navId);
            return false;
        }
        if (uri is "about:srcdoc" or "about:blank")
        {
            Log.Verbose("[리딩펜/껍데기] 본문 프레임 로컬 문서 로드 통과 host={Host} navId={Nav} uri={Uri}",
                HostTag(host), navId, uri);
            return false;
        }
        Log.Warning("[리딩펜/껍데기] 껍데기 이탈 네비 차단 host={Host} navId={Nav} 준비navId={Ready} uri={Uri}",
            HostTag(host), navId, readyNav, LogPrivacy.SafeUrl(uri));
        // Returning true cancels the navigation; every false return above lets it proceed.
        return true;
    }

    /// <summary>
    /// One-shot timer that only logs when the shell is late and attempts no recovery.
    /// </summary>
    private void ArmShellReadyWatchdog(WindowlessWebViewHost host)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ShellReadyWatchdogMs) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            // Nothing is logged if the pane was detached or the shell became ready before the
            // timer fired.
            if (_paneDetached || _shellReadyNav.ContainsKey(host)) return;
            Log.Error("[리딩펜/껍데기] 껍데기가 {Ms}ms 안에 준비되지 않았다 — 이 호스트는 콘텐츠를 그리지 못한다 host={Host} 표시보류={Pend}. LANRERA_RP_SHELL=0 으로 전체 문서 경로로 되돌릴 수 있다.",
                ShellReadyWatchdogMs, HostTag(host), _stripNeedsRender);
        };
        t.Start();
    }

    private void OnShellLoaded(WindowlessWebViewHost host, ulong navId)
    {
        if (_shellReadyNav.TryGetValue(host, out var oldNav))
        {
            // A repeated load event for the same navigation id is ignored, so the mirror is not
            // wiped twice.
            if (oldNav == navId) return;
            Log.Warning("[리딩펜/껍데기] 껍데기 재로드 감지 — 스트립 거울을 버리고 다시 그린다 host={Host} 옛navId={Old} 새navId={New} 옛섹션={Key}",
                HostTag(host), oldNav, navId, LogPrivacy.Pseudonym(_stripCurKey));
            // A different navigation id means the shell page reloaded, so tour rectangles measured
            // on the old page are discarded.
            InvalidateTourRects(host);
        }
        _shellReadyNav[host] = navId;
        // The new page holds no sections, so the mirror is emptied and the next render sends
        // everything again.
        _stripSecs.Clear();
        _stripCurKey = null;
        PostPageTrust(host);
        PostPageKeysSwitch(host);
        ProbeSkeletonAnimation(host);
        Log.Verbose("[리딩펜/껍데기] 껍데기 로드 완료 host={Host} navId={Nav} 표시보류={Pend} 비우기보류={Clear}",
            HostTag(host), navId, _stripNeedsRender, _stripPendingClear);
        // A focused mail takes precedence over a pending clear. _firstPage is set before
        // rendering.
        if (_vm?.FocusEmail is not null)
        {
            _firstPage = true;
            RenderFocusPage(false);
            return;
        }
        if (_stripPendingClear)
            ClearFocusPage();
    }

    /// <summary>
    /// Exceptions from the host are logged and turned into false, so callers inside event handlers
    /// keep running.
    /// </summary>
    private bool PostShellJson(WindowlessWebViewHost host, string json)
    {
        Log.Verbose("[리딩펜/껍데기] 콘텐츠 발사 host={Host} 바이트={Len}", HostTag(host), json.Length);
        try
        {
            return host.PostMessageJson(json);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[리딩펜/껍데기] 콘텐츠 발사 실패 host={Host} 바이트={Len}", HostTag(host), json.Length);
            return false;
        }
    }

    /// <summary>
    /// Accepts only seq values from 1 to _contentSeq. A seq of 0, or one newer than anything
    /// posted, is dropped.
    /// </summary>
    private void OnRpAppliedMessage(WindowlessWebViewHost host, JsonElement root)
    {
        if (!ShellModeEnabled) return;
        if (!_shellReadyNav.ContainsKey(host)) return;
        if (!root.TryGetProperty("seq", out var seqEl) || !seqEl.TryGetUInt64(out var seq)) return;
        if (seq == 0 || seq > _contentSeq) return;

        // Any src other than the exact string "completed", including a missing one, counts as
        // "dom".
        var src = root.TryGetProperty("src", out var srcEl)
                  && srcEl.ValueKind == JsonValueKind.String
                  && srcEl.GetString() == "completed"
            ? "completed"
            : "dom";
        PerfCommit(seq, src);
        // Older sequences still commit timing, but only the newest one triggers the tour. With
        // _contentSeq 5, a dom message for seq 4 only commits; one for seq 5 also calls
        // OnTourHostLoaded.
        if (src == "dom" && seq == _contentSeq)
            OnTourHostLoaded(host);
    }

    private void OnRpStripDoneMessage(WindowlessWebViewHost host, JsonElement root)
    {
        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host)) return;
        var key = root.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String
            ? keyEl.GetString()
            : null;
        // A completion for a section other than the current one is stale and ignored.
        if (key is null || !string.Equals(key, _stripCurKey, StringComparison.Ordinal)) return;

        // 현재 섹션만 남기고 나머지 섹션 거울을 버린다.
        foreach (var k in _stripSecs.Keys.ToList())
        {
            // The keys were copied with ToList, so removing entries inside this loop does not
            // break the enumeration.
            if (!string.Equals(k, key, StringComparison.Ordinal))
                _stripSecs.Remove(k);
        }
        // Slide timing is logged only when the message belongs to the measured sequence.
        if (root.TryGetProperty("seq", out var seqEl) && seqEl.TryGetUInt64(out var seq) && seq == _perfSeq)
        {
            Log.Verbose("[리딩펜/계측] 슬라이드 완료 mail={Mail} 발사→완료={Ms:F1}ms", _perfMail, PerfNowMs() - _perfAt);
        }
        NotifyTourActivePageChanged();
    }

    private void OnRpHeightMessage(WindowlessWebViewHost host, JsonElement root)
    {
        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host)) return;
        var key = root.TryGetProperty("key", out var keyEl) && keyEl.ValueKind == JsonValueKind.String
            ? keyEl.GetString()
            : null;
        // Heights are accepted only for sections still in the mirror.
        if (string.IsNullOrEmpty(key) || !_stripSecs.TryGetValue(key, out var sec)) return;
        if (!root.TryGetProperty("rk", out var rkEl)) return;

        int rk;
        // rk may arrive as a number or as an integer string parsed with the invariant culture, for
        // example "12" becomes 12.
        if (rkEl.ValueKind == JsonValueKind.String)
        {
            if (!int.TryParse(rkEl.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out rk)) return;
        }
        else if (rkEl.ValueKind != JsonValueKind.Number || !rkEl.TryGetInt32(out rk))
        {
            return;
        }

        if (!root.TryGetProperty("h", out var hEl) || hEl.ValueKind != JsonValueKind.Number || !hEl.TryGetDouble(out var h))
            return;
        // Offer yields null when it rejects the height; only an accepted value is remembered and
        // sent back to the page.
        if (sec.Heights.Offer(rk, h) is not double height) return;

        ReadingPaneBodyHeight.Remember(sec.Key, height);
        PostShellJson(host, ReadingPaneStrip.HeightJson(key, rk, height));
    }

    private void OnVmScrollRequested(int dir)
    {
        if (!ShellModeEnabled) return;
        var host = _activeHost;
        if (host is null || !_shellReadyNav.ContainsKey(host)) return;
        // Scroll requests go only to the active ready host; the send result is ignored and any
        // exception is swallowed.
        try
        {
            host.PostMessageJson(ReadingPaneStrip.ScrollJson(dir));
        }
        catch
        {
        }
    }

    private void PostPageKeysSwitch(WindowlessWebViewHost host)
    {
        if (!ShellModeEnabled || !_shellReadyNav.ContainsKey(host)) return;
        PostShellJson(host, ReadingPaneStrip.KeysJson(!HidesOpenDetail, PlatformKeyboard.Current.WebViewSwallowsChords));
    }

    /// <summary>
    /// Formats the theme accent as "r,g,b" for CSS. A Color with R=10, G=132, B=255 gives
    /// "10,132,255".
    /// </summary>
    private static string AccentRgbCss()
    {
        try
        {
            var app = Application.Current;
            if (app is not null
                && app.TryGetResource("LanreraAccent", app.ActualThemeVariant, out var res)
                && res is Color c)
            {
                return $"{c.R},{c.G},{c.B}";
            }
        }
        catch
        {
        }
        // This literal is used when there is no application, when the resource is missing or not a
        // Color, or when the lookup throws.
        return "10,132,255";
    }

    /// <summary>
    /// ??= caches only a non-null result, so a failed lookup is retried on the next access.
    /// </summary>
    private static WorkflowApprovalManager? ApprovalManager =>
        _approvalManager ??= App.Services?.GetService(typeof(WorkflowApprovalManager)) as WorkflowApprovalManager;

    private void InitProposalBanners()
    {
        AttachedToVisualTree += OnBannerAttached;
        DetachedFromVisualTree += OnBannerDetached;
    }

    private void OnBannerAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // DataContextChanged is hooked on attach and unhooked on detach, so repeated attach and
        // detach cycles stay balanced.
        DataContextChanged += OnBannerDataContextChanged;
        RebindBannerVm();
        SubscribeApprovals();
        BuildProposalBanners();
    }

    private void OnBannerDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DataContextChanged -= OnBannerDataContextChanged;
        // Detaching drops the view-model hook and the approval subscription and discards queued
        // changes.
        if (_bannerVm is not null)
            _bannerVm.PropertyChanged -= OnBannerVmChanged;
        _bannerVm = null;
        UnsubscribeApprovals();
    }

    private void OnBannerDataContextChanged(object? sender, EventArgs e)
    {
        RebindBannerVm();
        SubscribeApprovals();
        BuildProposalBanners();
    }

    /// <summary>
    /// The old view model is unhooked before the new one is hooked, so a handler is never added
    /// twice.
    /// </summary>
    private void RebindBannerVm()
    {
        if (_bannerVm is not null)
            _bannerVm.PropertyChanged -= OnBannerVmChanged;
        _bannerVm = DataContext as EmailDetailViewModel;
        if (_bannerVm is not null)
            _bannerVm.PropertyChanged += OnBannerVmChanged;
    }

    private void OnBannerVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only FocusEmail or HasFocus changes rebuild the banners; other properties are ignored.
        if (e.PropertyName is nameof(EmailDetailViewModel.FocusEmail) or nameof(EmailDetailViewModel.HasFocus))
            BuildProposalBanners();
    }

    private void SubscribeApprovals()
    {
        // Subscribes at most once. If the manager cannot be resolved yet, a later attach or data
        // context change tries again.
        if (_liveApprovals is not null) return;
        var m = ApprovalManager;
        if (m is null) return;
        _liveApprovals = m;
        m.PendingApprovalsChanged += OnPendingApprovalsChanged;
    }

    private void UnsubscribeApprovals()
    {
        if (_liveApprovals is not null)
            _liveApprovals.PendingApprovalsChanged -= OnPendingApprovalsChanged;
        _liveApprovals = null;
        _approvalChanges.Clear();
    }

    private void OnPendingApprovalsChanged(WorkflowApprovalManager.PendingApprovalChange change)
    {
        // The event may be raised off the UI thread, so queuing is marshalled to it.
        Dispatcher.UIThread.Post(() => QueueApprovalChange(change));
    }

    private void QueueApprovalChange(WorkflowApprovalManager.PendingApprovalChange change)
    {
        // Changes that arrive after unsubscribing are dropped.
        if (_liveApprovals is null) return;
        _approvalChanges.Add(change);
        // Only the first change in a burst posts a flush; three quick changes produce one flush
        // that handles all three.
        if (_approvalFlushQueued) return;
        _approvalFlushQueued = true;
        Dispatcher.UIThread.Post(FlushApprovalChanges);
    }

    private void FlushApprovalChanges()
    {
        // The flag is cleared first, so a change queued during this flush schedules a new flush.
        _approvalFlushQueued = false;
        if (_approvalChanges.Count == 0) return;
        var changes = _approvalChanges.ToList();
        _approvalChanges.Clear();

        // Falls back to _vm when no banner view model is bound.
        var vm = _bannerVm ?? _vm;
        if (_liveApprovals is null || vm is null) return;

        var card = ProposalBannerCards.CardMails(
            vm.FocusEmail,
            vm.Rows.Select(r => r.Email));
        // Cards are built from the focused mail plus every row; changes that touch none of them
        // cause no redraw.
        var affected = ProposalBannerCards.AffectedCardIds(card, changes, null);
        if (affected.Count == 0)
        {
            Log.Verbose("[리딩펜/제안] 배너 다시 그리기 건너뜀 — 걸린 카드 없음(알림 {Count}건 · 카드 {Cards}장)",
                changes.Count, card.Count);
            return;
        }

        // 보고 있는 메일이 걸렸으면 배너를 다시 그린다.
        var focusId = vm.FocusEmail?.Id;
        var focusAffected = focusId is not null && affected.Contains(focusId);
        if (focusAffected) BuildProposalBanners();

        // The focused mail is rebuilt in full above, so it is left out of the ids passed for
        // partial refresh.
        var trackIds = new HashSet<string>(affected.Where(id => id != focusId), StringComparer.Ordinal);
        RefreshBannerParts(focusAffected, trackIds,
            "승인 대기 변경");
    }

    private static List<ProposalBannerData> ResolveBannerDataList(IMailRow email) =>
        ProposalBannerCards.Resolve(email, ApprovalManager?.PendingApprovals);

    /// <summary>
    /// Run ids already in _resolvedRunIds are filtered out of the pending cards.
    /// </summary>
    private List<ProposalBannerData> PendingBannerData(IMailRow email) =>
        ProposalBannerCards.Visible(ResolveBannerDataList(email), _resolvedRunIds);

    /// <summary>
    /// Looks up the run across the focused mail and all rows, not just the mail on screen.
    /// </summary>
    private (ProposalBannerData Card, IMailRow Mail)? BannerCardFor(string runId)
    {
        var vm = _bannerVm ?? _vm;
        if (vm is null) return null;
        var card = ProposalBannerCards.CardMails(
            vm.FocusEmail,
            vm.Rows.Select(r => r.Email));
        return ProposalBannerCards.FindCard(runId, card, PendingBannerData);
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private void BuildProposalBanners()
    {
        if (ProposalBannerHost is null) return;
        // Children are cleared first, so stale cards never survive a rebuild; the host is hidden
        // when there is no focus or no pending card.
        ProposalBannerHost.Children.Clear();
        var email = _bannerVm?.FocusEmail;
        if (email is null)
        {
            ProposalBannerHost.IsVisible = false;
            return;
        }
        var data = PendingBannerData(email);
        if (data.Count == 0)
        {
            ProposalBannerHost.IsVisible = false;
            return;
        }
        foreach (var d in data)
            ProposalBannerHost.Children.Add(BuildBannerCard(d));
        ProposalBannerHost.IsVisible = true;
    }
}

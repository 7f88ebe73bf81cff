/*
 * Refreshes the reading pane for the focused mail, either by navigating the active host to one
 * full document or, in shell mode, by posting HTML parts to an already loaded shell page. Body,
 * history and attachment arrivals are funnelled through restartable dispatcher timers into
 * RefreshActivePage, so a burst of arrivals produces one redraw. Missing attachments of the
 * focused row are fetched in the background and merged on the UI thread, with an in-flight set and
 * a capped negative-probe set that stop repeated lookups. A change of mail slides a bitmap
 * snapshot of the viewport while the body web views are hidden, and EndPaneSlide restores them.
 * Built sections are cached by key, keeping only the current key and the one it was reached from.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MailKit.Net.Imap;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Windows.Models;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView
{
    /// <summary>갱신 경로를 좇는 사유 태그</summary>
    private void RefreshActivePage(string reason = "미상")
    {
        // A direct call supersedes any queued debounced refresh; the timer's own tick also lands
        // here.
        _inflightPageRefresh?.Stop();
        // Without a focused mail or an active host nothing renders, and the queued refresh stays
        // cancelled.
        if (_vm?.FocusEmail is null || _activeHost is null) return;

        // With shell mode off the whole document is rebuilt and navigated; with it on only the
        // strip parts are refreshed.
        if (!ShellModeEnabled)
        {
            RenderFallbackDocument(_vm.FocusEmail, reason);
            return;
        }

        RefreshStripParts(reason);
    }

    // 껍데기 밖: 풀뷰 문서를 기존 방식으로 싣는다
    private void RenderFallbackDocument(IMailRow focus, string reason)
    {
        var web = _activeHost;
        if (web is null) return;

        var t0 = PerfNowMs();
        var doc = SafeFocusedPageHtml(focus);
        Log.Debug("[리딩펜/문서] 전체 문서 싣기(껍데기 끔) mail={Mail} 사유={Reason} 빌드={Ms:F1}ms 길이={Len}",
            LogPrivacy.MailTag(focus.Id), reason, PerfNowMs() - t0, doc.Length);
        InvalidateTourRects(web);
        web.NavigateToString(doc);
    }

    private void OnFallbackDocumentLoaded(WindowlessWebViewHost host)
    {
        // Navigation replaced the page, so page trust, tour hooks and the current search query are
        // sent again.
        PostPageTrust(host);
        OnTourHostLoaded(host);
        ApplyFocusPageSearch();
    }

    /// <summary>이력 본체 줄 도착 -> 이력 전용 카드로 보내 다시 싣는다</summary> 
    private void OnHistoryLinesArrived(EmailDetailViewModel vm)
    {
        // The view model is notified even when it is no longer the current one; only the redraw is
        // skipped for a stale view model or a hidden history card.
        vm.OnHistoryLinesChanged();
        if (vm != _vm || _vm?.ShowThreadHistoryCard != true) return;
        // One 300 ms timer is created lazily and reused. Stop then Start restarts the countdown,
        // so a stream of arrivals gives one refresh 300 ms after the last, which then passes
        // through the 80 ms debounce.
        if (_historyPageRefresh is null)
        {
            _historyPageRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
            _historyPageRefresh.Tick += (_, _) =>
            {
                _historyPageRefresh.Stop();
                // The card may have been hidden during the wait, so the condition is checked
                // again.
                if (_vm?.ShowThreadHistoryCard == true) ScheduleInflightPageRefresh("이력 줄 도착");
            };
        }
        _historyPageRefresh.Stop();
        _historyPageRefresh.Start();
    }

    /// <summary>같은 주제가 붙은 도착을 모아 한 번만 그리기</summary>
    private void ScheduleInflightPageRefresh(string reason = "미상")
    {
        // Only the latest reason survives a burst, so the log names the last trigger.
        _refreshReason = reason;
        if (_inflightPageRefresh is null)
        {
            _inflightPageRefresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _inflightPageRefresh.Tick += (_, _) =>
            {
                _inflightPageRefresh.Stop();
                RefreshActivePage(_refreshReason);
            };
        }
        // Restarting resets the 80 ms window: arrivals at 0, 50 and 100 ms give a single refresh
        // at about 180 ms.
        _inflightPageRefresh.Stop();
        _inflightPageRefresh.Start();
    }

    private void OnFocusBodyArrived()
    {
        // The arrival may be raised off the UI thread; the method re-posts itself because timers,
        // rows and the web host are touched below.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(OnFocusBodyArrived);
            return;
        }
        if (_paneDetached) return;
        // Attachment lookup starts before the refresh; the refresh shows the current state and a
        // successful merge schedules a second one.
        EnsureFocusPageAttachments();
        RefreshActivePage("본문 도착");
    }

    private static string BodySignature(IMailRow e) => e.BodySignature;

    /// <summary>읽던 문서(포커스 행) — 화살표 이동·본문 도착·첨부 병합이 같은 기준을 쓴다</summary>
    private ThreadRowViewModel? FocusRow()
        => _vm?.Rows.FirstOrDefault(r => r.IsFocused) ?? _vm?.Rows.FirstOrDefault();

    // 본문 조각이 포커스 메일을 가리킨 한 번뿐이라서, 그때 첨부가 없던 느린 로드는 끝내 비어 남는다 — 페이지 쪽 가드 없이 직접 채운다
    private void EnsureFocusPageAttachments()
    {
        var row = FocusRow();
        if (row is null)
        {
            Log.Verbose("[리딩펜/첨부] 하이드레이션 생략 — 사유=포커스행 없음");
            return;
        }
        var email = row.Email;
        if (string.IsNullOrEmpty(email.Id)) return;
        if (email.Body == null)
        {
            Log.Verbose("[리딩펜/첨부] 하이드레이션 생략 mail={Mail} 사유=본문행 미도착", LogPrivacy.MailTag(email.Id));
            return;
        }
        if (email.Body.Attachments is { Count: > 0 })
        {
            Log.Verbose("[리딩펜/첨부] 하이드레이션 생략 mail={Mail} 사유=이미 병합됨({N}건)",
                LogPrivacy.MailTag(email.Id), email.Body.Attachments.Count);
            return;
        }
        // The probe key joins mail id and body signature, so a mail whose body signature changed
        // is looked up again even after an empty result.
        var probe = email.Id + "|" + BodySignature(email);
        if (_attEmptyProbe.Contains(probe))
        {
            Log.Verbose("[리딩펜/첨부] 하이드레이션 생략 mail={Mail} 사유=negative probe(직전 조회 0건)",
                LogPrivacy.MailTag(email.Id));
            return;
        }
        // Add returns false for an id already being fetched, so repeated triggers start one
        // lookup; the id is removed in the async method's finally block.
        if (!_attHydrating.Add(email.Id))
        {
            Log.Verbose("[리딩펜/첨부] 하이드레이션 생략 mail={Mail} 사유=이미 진행 중", LogPrivacy.MailTag(email.Id));
            return;
        }
        Log.Debug("[리딩펜/첨부] 하이드레이션 진입 mail={Mail} 첨부힌트={Hint} 힌트수={Cnt}",
            LogPrivacy.MailTag(email.Id), email.Body.HasAttachmentsHint, email.Body.AttachmentsCount);
        // Not awaited; failures are caught inside the async method.
        _ = HydrateFocusPageAttachmentsAsync(row, probe);
    }

    private async Task HydrateFocusPageAttachmentsAsync(ThreadRowViewModel row, string probe)
    {
        var merged = false;
        // The body is captured before the await so the expectation check below uses the body the
        // lookup began with.
        var body = row.Email.Body;
        try { merged = await HydrateAttachmentsAsync(row); }
        catch { /* 조회 실패는 로그에서 이미 기록됨 */ }
        finally { _attHydrating.Remove(row.Email.Id); }

        // 진짜 비었으면 기록 — 본문이 첨부를 예고하면 다음 렌더에 다시 조회한다
        if (!merged)
        {
            // A body that announces attachments is not recorded as empty, so the next body arrival
            // repeats the lookup.
            if (MailAttachments.BodyExpectsAttachments(body))
            {
                Log.Warning("[리딩펜/첨부] 첨부행 0 인데 본문은 첨부 있음 표시 — probe 미기록(다음 렌더에 재조회) mail={Mail}", LogPrivacy.MailTag(row.Email.Id));
                return;
            }
            // The set is bounded by clearing it entirely once it exceeds 256 entries; mails
            // dropped this way are looked up once more.
            if (_attEmptyProbe.Count > 256) _attEmptyProbe.Clear();
            _attEmptyProbe.Add(probe);
            Log.Verbose("[리딩펜/첨부] 첨부 없음 확정 — negative probe 기록 mail={Mail}", LogPrivacy.MailTag(row.Email.Id));
            return;
        }

        if (_vm is null) return;
        // 조회 도중 포커스가 옮겨진 경우 — 숨은 슬롯에 새로 싣지 않는다 (병합은 이미 해 두었으니 다시 돌아오면 그려진다)
        if (FocusRow() != row)
        {
            Log.Debug("[리딩펜/첨부] 병합 완료했으나 포커스가 이동 — 갱신 생략 mail={Mail}", LogPrivacy.MailTag(row.Email.Id));
            return;
        }
        Log.Debug("[리딩펜/첨부] 병합 완료 — 조각 갱신 예약(80ms) mail={Mail} 첨부={N}건",
            LogPrivacy.MailTag(row.Email.Id), row.Email.Body?.Attachments.Count ?? 0);
        ScheduleInflightPageRefresh("첨부 병합");
    }

    /// <summary>저장된 첨부를 조회해 행에 병합한다</summary>
    private static async Task<bool> HydrateAttachmentsAsync(ThreadRowViewModel row)
    {
        var email = row.Email;
        try
        {
            // A row that already has attachments reports false, which the caller handles as not
            // merged.
            if (email.Body?.Attachments is { Count: > 0 }) return false;

            // The mail's own account wins; the row's account is the fallback.
            var account = email.AccountEmail ?? row.AccountEmail;
            if (string.IsNullOrEmpty(account))
            {
                Log.Warning("[리딩펜/첨부] 조회 중단 — 계정 미상 mail={Mail}", LogPrivacy.MailTag(email.Id));
                return false;
            }

            var atts = await MailAttachments.FetchStoredAsync(account, email.Id);
            // An empty result and a missing body both count as not merged.
            if (atts == null || atts.Count == 0) return false;
            if (email.Body is null) return false;

            // The bound row is changed only on the UI thread: inline when already there, otherwise
            // marshalled and awaited so true is returned only after the merge is applied.
            if (Dispatcher.UIThread.CheckAccess())
            {
                email.Body.Attachments = atts;
                row.NotifyAttachmentsChanged();
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    email.Body.Attachments = atts;
                    row.NotifyAttachmentsChanged();
                });
            }
            return true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[리딩펜/첨부] 조회 실패 mail={Mail}", LogPrivacy.MailTag(email.Id));
            return false;
        }
    }

    /// <summary>
    /// The cast throws if StripContainer's RenderTransform is not a TranslateTransform.
    /// </summary>
    private TranslateTransform StripTransform => (TranslateTransform)StripContainer.RenderTransform!;

    // 키 누름이나 휠을 받은 시점에 넘김 방향을 기억해 둔다
    private void OnFocusWillChange(bool down)
    {
        // Recorded before focus moves and read by BeginPaneSlide when the slide starts.
        _slideDown = down;
    }

    /// <summary>혹시 모를 누락 대비 — 애니메이션 시간 + 여유가 지나도 끝나지 않았으면 정리한다</summary>
    private async Task SchedulePaneSlideFallbackAsync(long token)
    {
        // 1500 ms exceeds the 440 ms animation. EndPaneSlide increments _slideToken, so a fallback
        // for a slide that already ended sees a different token and does nothing.
        await Task.Delay(1500);
        if (_slidePending && token == _slideToken) EndPaneSlide();
    }

    private void BeginPaneSlide()
    {
        if (!_slidePending) return;
        // If no snapshot can be taken the slide ends at once and the web views reappear.
        var snapshot = CaptureViewportSync();
        if (snapshot is null)
        {
            EndPaneSlide();
            return;
        }
        var width = LiveScroll.Bounds.Width;
        var height = LiveScroll.Bounds.Height;
        ReleaseStripImages();
        StripImageB.Source = snapshot;
        StripImageB.Width = width;
        StripImageB.Height = height;
        Canvas.SetLeft(StripImageB, 0);
        var down = _slideDown;
        // Downward: B (the snapshot) sits on top and A below it, and the strip moves from 0 to
        // -height, e.g. 0 to -600 for a 600 px viewport. Upward: A on top, B below, moving from
        // -height to 0.
        if (down)
        {
            Canvas.SetTop(StripImageB, 0);
            Canvas.SetTop(StripImageA, height);
        }
        else
        {
            Canvas.SetTop(StripImageA, 0);
            Canvas.SetTop(StripImageB, height);
        }
        var fromY = down ? 0d : -height;
        var toY = down ? -height : 0d;
        StripTransform.Y = fromY;
        var sw = Stopwatch.StartNew();
        _paneSlideTimer?.Stop();
        _paneSlideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        _paneSlideTimer.Tick += (_, _) =>
        {
            // t is the elapsed share of 440 ms capped at 1; eased = 1-(1-t)^5, so at t = 0.5 about
            // 97% of the distance is already covered. Ticks come every 16 ms.
            var t = Math.Min(1d, sw.Elapsed.TotalMilliseconds / 440d);
            var eased = 1d - Math.Pow(1d - t, 5d);
            StripTransform.Y = fromY + (toY - fromY) * eased;
            if (t < 1d) return;
            _paneSlideTimer.Stop();
            // Y is reset to 0 whatever the direction, so the live content is shown untranslated
            // once the layer hides.
            StripTransform.Y = 0;
            EndPaneSlide();
        };
        _paneSlideTimer.Start();
    }

    private void EndPaneSlide()
    {
        // Returns early when the layer is already hidden and no slide is pending, so repeated
        // calls are harmless.
        if (!TransitionLayer.IsVisible && !_slidePending) return;
        _slidePending = false;
        _slideToken++;
        SetBodyWebViewsVisible(true);
        TransitionLayer.IsVisible = false;
        ReleaseStripImages();
    }

    private void ReleaseStripImages()
    {
        // Each Source is detached before disposal so no image keeps a disposed bitmap; a disposal
        // error is logged and the loop continues.
        foreach (var image in new[] { StripImageA, StripImageB })
        {
            var source = image.Source;
            image.Source = null;
            if (source is IDisposable disposable)
            {
                try { disposable.Dispose(); }
                catch (Exception ex)
                {
                    Log.Debug(ex, "[리딩펜/전환] 스냅샷 해제 실패 — 다음 전환에서 재시도");
                }
            }
        }
    }

    private RenderTargetBitmap? CaptureViewportSync()
    {
        try
        {
            var width = LiveScroll.Bounds.Width;
            var height = LiveScroll.Bounds.Height;
            // Below 1 px in either dimension no snapshot is made and the slide ends.
            if (width < 1 || height < 1) return null;

            // Rounded up to whole pixels, e.g. 640.4 becomes 641; at 96 DPI one pixel matches one
            // layout unit.
            var pw = (int)Math.Ceiling(width);
            var ph = (int)Math.Ceiling(height);
            // The live render is disposed when the method returns; the composed bitmap is returned
            // to the caller and later released by ReleaseStripImages.
            using var live = new RenderTargetBitmap(new PixelSize(pw, ph), new Vector(96, 96));
            live.Render(LiveScroll);
            var composed = new RenderTargetBitmap(new PixelSize(pw, ph), new Vector(96, 96));
            using (var ctx = composed.CreateDrawingContext())
            {
                // A theme brush (white if missing) is painted first so transparent areas of the
                // render are filled.
                ctx.DrawRectangle(Res.Brush("LanreraSurfaceTertiaryBrush", Brushes.White), null, new Rect(0, 0, width, height), 0, 0, default);
                ctx.DrawImage(live, new Rect(0, 0, width, height));
                // The last captured body preview is drawn over the live render at the bounds
                // recorded when it was captured.
                if (_focusedBodyPreview != null && _focusedBodyBounds.Width > 1 && _focusedBodyBounds.Height > 1)
                    ctx.DrawImage(_focusedBodyPreview, _focusedBodyBounds);
            }
            return composed;
        }
        catch
        {
            return null;
        }
    }

    private void SetBodyWebViewsVisible(bool visible)
    {
        // Iterates a copy so changes to the list during the loop do not break it.
        foreach (var web in _bodyWebViews.ToArray())
        {
            try { web.ContentVisible = visible; }
            catch { /* 닫히는 중인 웹뷰는 건너뛴다 */ }
        }
    }

    private async Task CaptureBodyPreviewAsync(WindowlessWebViewHost web)
    {
        try
        {
            var preview = await web.CapturePreviewAsync();
            // A null preview leaves the previous preview and bounds in place.
            if (preview is null) return;
            // Converted into LiveScroll coordinates, the space CaptureViewportSync draws in;
            // GetValueOrDefault gives (0,0) when the translation fails.
            var origin = web.TranslatePoint(new Point(0, 0), LiveScroll).GetValueOrDefault();
            _focusedBodyPreview = preview;
            _focusedBodyBounds = new Rect(origin.X, origin.Y, web.Bounds.Width, web.Bounds.Height);
            _bodyCaptureSeq++;
        }
        catch { /* 미리보기 캡처 실패는 무시한다 */ }
    }

    private void ReapplyBodySearchHighlight()
    {
        foreach (var web in _bodyWebViews.ToArray())
            _ = ApplySearchHighlightAsync(web);
    }

    private async Task ApplySearchHighlightAsync(WindowlessWebViewHost web)
    {
        try
        {
            if (!web.IsReady) return;
            // The helper script is injected first; the && guard skips the call when the function
            // is not defined.
            await web.ExecuteScriptAsync(LanreraSearchHighlightJs);
            // JSON serialization turns the query into a valid JavaScript string literal, escaping
            // quotes and backslashes; no query becomes an empty string.
            var query = JsonSerializer.Serialize(_vm?.SearchQuery ?? string.Empty);
            await web.ExecuteScriptAsync("window.lanreraSearchHighlight && window.lanreraSearchHighlight.apply(" + query + ");");
        }
        catch { /* 강조 실패는 무시한다 */ }
    }

    private void ApplyFocusPageSearch()
    {
        PostFocusPageSearch(_activeHost);
    }

    private void PostFocusPageSearch(WindowlessWebViewHost? host)
    {
        if (host is null || !host.IsReady) return;
        var query = JsonSerializer.Serialize(_vm?.SearchQuery ?? string.Empty);
        try { host.PostMessageJson("{\"type\":\"lanreraSearch\",\"query\":" + query + "}"); }
        catch { /* 전달 실패는 무시한다 */ }
    }

    private void OnAppThemeChanged(object? sender, EventArgs e)
    {
        ReapplyDarkContrastFix();
    }

    private void ReapplyDarkContrastFix()
    {
        if (_paneDetached) return;
        foreach (var host in _hosts.ToArray())
        {
            // Each script runs unawaited; the catch only sees errors thrown before the task is
            // returned.
            try { _ = host.ExecuteScriptAsync(DarkContrastFixRerunJs); }
            catch { /* 준비 안 된 호스트는 건너뛴다 */ }
        }
        foreach (var web in _bodyWebViews.ToArray())
        {
            try { _ = web.ExecuteScriptAsync(DarkContrastFixRerunJs); }
            catch { /* 준비 안 된 웹뷰는 건너뛴다 */ }
        }
    }

    private StripSection? CurrentSection
        => _stripCurKey != null && _stripSecs.TryGetValue(_stripCurKey, out var s) ? s : null;

    private HashSet<string> TailPostedSet => CurrentSection?.TailPosted ?? _fallbackTailPosted;

    // 껍데기가 올라온 뒤의 전부 — head/요약/이력/제안/첨부/본문/카드 HTML을 만들어 싣는다 + 카드 전체 갱신
    private void PushSection(IMailRow focus, string key, string dir)
    {
        var host = _activeHost;
        // Until the shell reports ready, the render is only flagged as needed and a pending clear
        // is dropped.
        if (!_shellReadyNav.ContainsKey(host))
        {
            Log.Verbose("[리딩펜/껍데기] 껍데기 미준비 — 표시 보류 host={Host} mail={Mail}", HostTag(host), LogPrivacy.MailTag(focus.Id));
            _stripNeedsRender = true;
            _stripPendingClear = false;
            return;
        }
        var row = FocusRow();
        if (row is null) return;

        var t0 = PerfNowMs();
        // 되돌아보는 곳은 받아 둔 섹션을 다시 쓴다
        var reused = _stripSecs.TryGetValue(key, out var cached) && string.Equals(cached.MailId, row.EmailId, StringComparison.Ordinal);
        var s = reused && cached != null ? cached : BuildSectionState(focus, row, key);

        // Eviction keeps the new key and, unless dir is "none", the previous current key: A then B
        // keeps A and B, then C keeps B and C.
        var sbAdj = dir == "none" ? null : _stripCurKey; // 같은 방향의 연속 넘김만 인접으로 남긴다
        foreach (var k in _stripSecs.Keys.ToList())
        {
            if (!string.Equals(k, key, StringComparison.Ordinal) && !string.Equals(k, sbAdj, StringComparison.Ordinal))
                _stripSecs.Remove(k);
        }
        _stripSecs[key] = s;
        _stripCurKey = key;
        _stripNeedsRender = false;
        _stripPendingClear = false;

        var sp = ComposeSection(s);
        var seq = ++_contentSeq;
        PostPageTrust(host);
        var json = ReadingPaneStrip.ShowJson(seq, key, dir, AccentRgbCss(), sp);
        var buildMs = PerfNowMs() - t0;
        // Timing starts only when the post succeeded.
        if (PostShellJson(host, json)) PerfBegin(seq, focus.Id, dir);
        Log.Debug("[리딩펜/스트립] 표시 mail={Mail} 방향={Dir} 재사용={Reused} 본문={Body} 빌드={Ms:F1}ms 바이트={Len}",
            LogPrivacy.MailTag(focus.Id), dir, reused, s.BodyDoc == null ? "로딩 틀" : "전문", buildMs, json.Length);

        // 재사용 섹션은 그리는 사이에 쌓인 상태(직전 방향 멤버십·선택·본문추적 창)를 따라간다
        if (reused)
        {
            RefreshStripParts("되돌아온 섹션 동기화");
            OnCardSelectionChanged();
            if (_vm is not null)
                foreach (var row2 in _vm.Rows) OnRowFlagChanged(row2);
        }
        NotifyTourActivePageChanged();
    }

    private StripSection BuildSectionState(IMailRow email, ThreadRowViewModel row, string key)
    {
        // 섹션별로 기억해 둔 본문 높이에서 시작한다
        var s = new StripSection(key, row.EmailId, new ReadingPaneBodyHeight(ReadingPaneBodyHeight.Cached(key) ?? 1));
        s.Parts["head"] = HeadPartHtml(email);
        s.Parts["summary"] = SummaryPartHtml();
        s.Parts["history"] = HistoryPartHtml();
        s.Parts["banners"] = BuildProposalBannersHtml(email);
        s.Parts["attachments"] = AttachmentsPartHtml(row);
        FillBodyPart(s, email);
        s.CardsSig = CardsSignature(row);
        s.CardsTemplate = CardsTemplate(row, s.TailPosted, s.SibBanners);
        return s;
    }

    /// <summary>본문 조각을 현재 포커스 행의 상태로 채운다 — 빠른 연타로 가로채여도 다시 되돌아오면 따라 맞춰진다. 바뀐 게 없으면 false</summary>
    private bool FillBodyPart(StripSection s, IMailRow email)
    {
        // Without a view model the state is "none"; "loading" and "none" both show the skeleton.
        var bodySig = _vm?.FocusBodyStateSignature ?? "none";
        if (bodySig is "loading" or "none")
        {
            // Once the full body is in, a later loading state does not put the skeleton back.
            if (s.BodyDoc != null) return false; // 전문을 받은 뒤라면 틀로 되쏘지 않는다
            s.BodySig = bodySig;
            var skeleton = BodySkeletonHtml();
            if (string.Equals(s.Parts.GetValueOrDefault("body"), skeleton, StringComparison.Ordinal)) return false;
            s.Parts["body"] = skeleton;
            return true;
        }
        s.BodySig = bodySig;
        var doc = BuildBodySrcdoc(email);
        // An unchanged document returns false and keeps its render key and height measurement.
        if (s.BodyDoc != null && string.Equals(s.BodyDoc, doc, StringComparison.Ordinal)) return false;
        s.BodyDoc = doc;
        // Each new body gets a distinct render key, and BeginLoad with it stops earlier
        // measurements from counting.
        s.Rk = Interlocked.Increment(ref _rkSeq);
        s.Heights.BeginLoad(s.Rk); // 이전 본문의 측정치는 현재 크기로 치지 않는다
        s.Parts["body"] = ReadingPaneStrip.BodyFrameHtml(doc, s.Rk, s.Heights.FrameHeight);
        return true;
    }

    /// <summary>
    /// The frame is rebuilt with the current FrameHeight, so height measured after FillBodyPart
    /// reaches recomposed sections.
    /// </summary>
    private static string BodyPartForCompose(StripSection s)
        => s.BodyDoc != null
            ? ReadingPaneStrip.BodyFrameHtml(s.BodyDoc, s.Rk, s.Heights.FrameHeight)
            : s.Parts.GetValueOrDefault("body") ?? string.Empty;

    /// <summary>본문 srcdoc — 삽입 뒤 byte 크기가 예산을 넘지 못하게 축약·분할</summary>
    private static string BuildBodySrcdoc(IMailRow email)
    {
        // Three stages: full body, body without inline images, then a truncated body.
        var doc = ReadingPaneStrip.EscapeSrcdoc(MailBodyHtml.Build(email));
        if (Encoding.UTF8.GetByteCount(doc) <= BodyBudgetBytes) return doc;

        Log.Warning("[리딩펜/본문] 본문이 메시지 예산 초과 — 인라인 이미지 제외 후 재구성 mail={Mail} 길이={Len}",
            LogPrivacy.MailTag(email.Id), doc.Length);
        var lean = MailBodyHtml.WithoutInlineImages(() => MailBodyHtml.Build(email));
        doc = ReadingPaneStrip.EscapeSrcdoc(lean);
        if (Encoding.UTF8.GetByteCount(doc) <= BodyBudgetBytes) return doc;

        // cut counts characters of the unescaped HTML while the budget counts UTF-8 bytes of the
        // escaped text; it starts at min(length, 425000) and halves (425000, 212500, 106250…)
        // until it fits or reaches 0.
        const int limit = 425_000;
        var cut = Math.Min(lean.Length, limit);
        do
        {
            // Closing tags are appended because the cut drops the document's own.
            doc = ReadingPaneStrip.EscapeSrcdoc(lean[..cut] + "</body></html>");
            if (cut == 0 || Encoding.UTF8.GetByteCount(doc) <= BodyBudgetBytes) break;
            cut /= 2;
        } while (true);
        Log.Error("[리딩펜/본문] 인라인을 빼도 예산 초과 — 본문을 잘라 싣는다 mail={Mail} 원본={Len} 자름={Cut}",
            LogPrivacy.MailTag(email.Id), lean.Length, cut);
        return doc;
    }

    private string ComposeSection(StripSection s)
    {
        // A copy, so replacing "body" leaves the section's stored parts unchanged.
        var p = new Dictionary<string, string>(s.Parts, StringComparer.Ordinal);
        p["body"] = BodyPartForCompose(s);
        var sb = new StringBuilder(8192);
        // Only head, summary, history and cards are top-level; banners, attachments and body
        // appear only through the slots filled in the cards template.
        sb.Append(ReadingPaneStrip.Part("head", p.GetValueOrDefault("head") ?? string.Empty))
          .Append(ReadingPaneStrip.Part("summary", p.GetValueOrDefault("summary") ?? string.Empty))
          .Append(ReadingPaneStrip.Part("history", p.GetValueOrDefault("history") ?? string.Empty))
          .Append(ReadingPaneStrip.Part("cards", ReadingPaneStrip.FillSlots(s.CardsTemplate, p)));
        return ReadingPaneStrip.SectionInner(sb.ToString());
    }
}

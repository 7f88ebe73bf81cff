/*
 * Keeps the reading-pane strip in a hosted web page in step with the view model by posting small
 * JSON patches instead of reloading the whole document. RefreshStripParts and RefreshBannerParts
 * rebuild each HTML fragment (head, summary, history, banners, body, attachments, cards) and
 * compare it ordinally with the copy cached in the strip section for the focused mail key. Only
 * fragments whose text changed are posted. When no cached section exists, or the cached one
 * belongs to another mail, the page is rendered afresh instead. When the shell has not reported
 * ready for the host, a pending-render flag is set. The card list is rebuilt only when a signature
 * of rows, draft flags, focus row and open-detail visibility changes, and sibling banners are
 * cached per mail id so later banner updates can be diffed the same way.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.Common;
using Lanrera.Avalonia.Views.MainUI.EmailDetail;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    // ──────────────────────────────────────────
    // 리딩펜 스트립 갱신 (시도 37)
    // ──────────────────────────────────────────
    // ViewModel 변경 시 문서 전체를 다시 올리지 않는다. 문서는 안정 골격(ReadingPaneStrip)이고,
    // 바뀐 자리는 그 조각만 교체해 pane.js 상태(접힘·검색)를 보존한다. 멱등 키(조각별 HTML 대조)로
    // 바뀌지 않은 조각은 건드리지 않는다.

    /// <summary>리딩펜 스트립에 변경된 조각만 올린다. 문서 전체를 다시 올리지 않고 조각별 치환(멱등 키)으로
    /// 상태(접힘·검색·본문 DOM)를 보존하며, 표시 메일이 바뀌었으면 스트립 문서를 다시 표시한다.</summary>
    private void RefreshStripParts(string reason)
    {
        // The wait is stopped before any early return, so every call ends it, including calls that
        // end up posting nothing.
        _inflightPageRefresh?.Stop();   // 어느 문이든 변경 반영 = 거짓 대기 해제

        if (_vm?.FocusEmail == null) return;
        if (_activeHost is null) return;

        var host = _activeHost;
        var key = _vm.FocusKey;
        // A section is reused only when it was baked for the same key the strip currently shows;
        // otherwise the cached parts would be diffed against another mail's markup.
        if (!string.Equals(key, _stripCurKey, StringComparison.Ordinal)
            || !_stripSecs.TryGetValue(key, out var baked))
        {
            // 스트립을 아직 안 올렸거나 표시가 다른 메일로 바뀜 — 다시 표시한다(조각은 표시 때 새로 짓는다).
            Log.Verbose("[리딩펜/스트립] 갱신 → 표시(섹션 없음) 사유={Reason} 현재={Cur} 대상={Key}",
                reason, LogPrivacy.Pseudonym(_stripCurKey), LogPrivacy.Pseudonym(key));
            // If the shell page for this host has not signalled ready, rendering is deferred by
            // setting _stripNeedsRender rather than posting into a page that cannot take it.
            if (!_shellReadyNav.ContainsKey(host)) { _stripNeedsRender = true; return; }
            RenderFocusPage(slide: false);
            return;
        }
        // The same readiness check guards the diff path, so no patch is sent before the shell is
        // ready and the flag asks for a full render later.
        if (!_shellReadyNav.ContainsKey(host)) { _stripNeedsRender = true; return; }

        // Without a focus row there is nothing to build attachments or cards from, so the method
        // stops here.
        var row = FocusRow(); if (row == null) return;
        var fe = _vm.FocusEmail;
        var changed = new List<string>(4);
        // Diff writes the new HTML into the section before it is posted, so the cache holds what
        // the page was last sent. A part missing from Parts compares as null, so it counts as
        // changed even when the new HTML is an empty string.
        void Diff(string part, string html)
        {
            if (string.Equals(baked.Parts.GetValueOrDefault(part), html, StringComparison.Ordinal)) return;
            baked.Parts[part] = html; changed.Add(part);
        }
        Diff("head", HeadPartHtml(fe));
        Diff("summary", SummaryPartHtml());
        Diff("history", HistoryPartHtml());
        Diff("banners", BuildProposalBannersHtml(fe));
        Diff("attachments", AttachmentsPartHtml(row));
        // MIDDLE-3: 본문은 본문 상태 서명이 바뀔 때만 대조한다.
        bool bodyChanged = false;
        // A signature mismatch alone does not post the body; only a true result from FillBodyPart
        // adds "body" to the changed list.
        if (!string.Equals(_vm.FocusBodyStateSignature, baked.BodySig, StringComparison.Ordinal))
            bodyChanged = FillBodyPart(baked, fe);
        if (bodyChanged) changed.Add("body");

        // 카드 조각: 행 집합/순서가 바뀌었으면 템플릿을 다시 지어 교체하고 바깥 조각을 채운다.
        var cardsSig = CardsSignature(row);
        var cardsChanged = false;
        // A changed signature replaces the whole cards fragment. TailPosted and SibBanners are
        // cleared first because CardsTemplate refills them for the rows it builds, so entries from
        // removed rows cannot suppress later patches.
        if (!string.Equals(cardsSig, baked.CardsSig, StringComparison.Ordinal))
        {
            baked.CardsSig = cardsSig;
            baked.TailPosted.Clear();
            baked.SibBanners.Clear();
            baked.CardsTemplate = CardsTemplate(row, baked.TailPosted, baked.SibBanners);
            // The slot context copies the cached parts and overrides "body" with
            // BodyPartForCompose, so the focus card's banner, body and attachment slots are filled
            // with the same values the loop below would otherwise post.
            var ctx = new Dictionary<string, string>(baked.Parts, StringComparer.Ordinal)
            { ["body"] = BodyPartForCompose(baked) };
            PostShellJson(host, ReadingPaneStrip.PatchJson(
                key, "cards", ReadingPaneStrip.FillSlots(baked.CardsTemplate, ctx)));
            cardsChanged = true;
        }
        // 형제 배너: 바뀐 조각만 갱신
        var sibBanners = cardsChanged ? 0 : PatchSiblingBanners(baked, row);
        foreach (var part in changed)
        {
            // These three parts sit in the focus card's slots and already arrived with the cards
            // patch. Head, summary and history lie outside the cards and are still posted.
            if (cardsChanged && part is "banners" or "body" or "attachments") continue;
            // Body is sent in its composed form, not the raw cached part, matching what the cards
            // fill used.
            var html = part == "body" ? BodyPartForCompose(baked) : baked.Parts[part];
            PostShellJson(host, ReadingPaneStrip.PatchJson(key, part, html));
        }
        if (changed.Count > 0 || cardsChanged || sibBanners > 0)
            Log.Debug("[리딩펜/스트립] 조각 갱신 mail={Mail} 사유={Reason} 조각={Parts}{Cards} 형제배너={SibBanners}",
                LogPrivacy.MailTag(fe!.Id), reason, string.Join(",", changed),
                cardsChanged ? " +cards" : string.Empty, sibBanners);
        else
            Log.Verbose("[리딩펜/스트립] 조각 갱신 — 변경 없음 mail={Mail} 사유={Reason}", LogPrivacy.MailTag(fe!.Id), reason);
    }

    /// <summary>
    /// Every card gets a search bar with localized previous- and next-match labels.
    /// </summary>
    private static string SearchBarHtml() =>
        ReadingPaneCardHtml.SearchBarHtml(L("reading.prevMatch"), L("reading.nextMatch"));

    /// <summary>머리 조각 — 제목 + 칩 줄.</summary>
    private string HeadPartHtml(IMailRow email)
    {
        // Without a view model there are no chip flags to read, so the head part is empty.
        if (_vm == null) return string.Empty;

        var subject = EmailDetailViewModel.ReadingPaneDisplaySubject(email);
        var sb = new System.Text.StringBuilder(1024);
        sb.Append("<div class=\"rp-title\"><div class=\"rp-subject\">").Append(Attr(subject)).Append("</div>");
        sb.Append("<div class=\"rp-chips\">");

        // Chips are emitted in a fixed order: AI summary, unsubscribe, thread count, mailbox. Each
        // clickable chip posts an rpAction message through lanreraBridge that names its action.
        if (_vm.ShowRequestSummaryButton)
        {
            sb.Append("<button class=\"rp-chip rp-ask\" title=\"").Append(Attr(_vm.RequestSummaryHelp)).Append("\" onclick=\"lanreraBridge.post({type:'rpAction',action:'requestSummary'})\">")
              .Append(IconLibrary.Svg("Rp.Sparkles", "rp-tag-svg")).Append(Attr(_vm.AiSummaryLabel)).Append("</button>");
        }
        if (_vm.HasUnsubscribe)
        {
            sb.Append("<span class=\"rp-chip rp-chip-btn\" onclick=\"lanreraBridge.post({type:'rpAction',action:'unsubscribe'})\">")
              .Append(IconLibrary.Svg("BellSlash", "rp-tag-svg")).Append(Attr(_vm.UnsubscribeLabel)).Append("</span>");
        }
        if (_vm.HasThread)
        {
            sb.Append("<span class=\"rp-chip rp-chip-strong\">")
              .Append(Attr(L("reading.threadCount", _vm.ThreadCount)))
              .Append("</span>");
        }
        // The mailbox chip takes one of three forms. Labelled mail with a tint gets the tag icon
        // and a --rp-label style, labelled mail without a tint gets only the icon, and unlabelled
        // mail shows the plain name. For example, two labels and an empty LabelTintHex give the
        // second form.
        if (!string.IsNullOrEmpty(_vm.MailboxName))
        {
            var labeled = email.LabelList.Count > 0;
            var tint = _vm.LabelTintHex;
            if (labeled && !string.IsNullOrEmpty(tint))
            {
                // 라벨색: --rp-label 키만 내고 꾸밈은 pane.css
                sb.Append("<span class=\"rp-chip label-tinted\" style=\"--rp-label:").Append(tint).Append("\">")
                  .Append(IconLibrary.Svg("Sf.TagFill", "rp-tag-svg"))
                  .Append(Attr(_vm.MailboxName))
                  .Append("</span>");
            }
            else if (labeled)
            {
                sb.Append("<span class=\"rp-chip\">")
                  .Append(IconLibrary.Svg("Sf.TagFill", "rp-tag-svg"))
                  .Append(Attr(_vm.MailboxName))
                  .Append("</span>");
            }
            else
            {
                sb.Append("<span class=\"rp-chip\">").Append(Attr(_vm.MailboxName)).Append("</span>");
            }
        }

        Log.Verbose("[ReadingPane] 칩 판정 id={Id} showAi={ShowAi} (hasSummary={HasSummary} inflight={Inflight}) hasUnsub={HasUnsub}",
            LogPrivacy.MailTag(email.Id), _vm.ShowRequestSummaryButton, _vm.HasSummary, _vm.IsCurrentInflight, _vm.HasUnsubscribe);

        // Closes rp-chips and then rp-title.
        sb.Append("</div></div>");
        return sb.ToString();
    }

    /// <summary>AI 요약 조각.</summary>
    private string SummaryPartHtml()
    {
        if (_vm == null) return string.Empty;

        // 단건 재요청 진단(시도 39): 회귀(버튼이 안 보임) 조사용 — 코드 판단 입력을 그대로 남긴다.
        Log.Verbose("[리딩펜/재요청] 단건 버튼 emit={Emit} used={Used} hasThread={Thread} hasSummary={HasSum} showCard={Card} mainEmpty={Empty} inflight={Inflight} focus={F}",
            _vm.ShowFocusRetryButton, _vm.RetryUsedForFocus, _vm.HasThread, _vm.HasSummary,
            _vm.ShowSummaryCard, string.IsNullOrEmpty(_vm.SummaryMain), _vm.IsCurrentInflight, LogPrivacy.MailTag(_vm.FocusEmail?.Id));

        var sb = new System.Text.StringBuilder(1024);
        // Three exclusive branches are checked in priority order: the filled card needs
        // ShowSummaryCard and a non-empty SummaryMain, then the loading skeleton, then the failure
        // card. If none holds, the part is an empty string, which still diffs normally.
        if (_vm.ShowSummaryCard && !string.IsNullOrEmpty(_vm.SummaryMain))
        {
            sb.Append("<div class=\"rp-summary").Append(_vm.SummaryDetailsExpanded ? " rp-fold-open" : string.Empty)
              .Append("\" data-tour=\"aiSummaryCard\"><div class=\"rp-shead rp-stoggle\" onclick=\"window.lanreraRpCard&&lanreraRpCard.fold(this,event,'summary')\">")
              .Append(IconLibrary.Svg("Rp.Sparkles", "rp-shead-svg")).Append("<span>").Append(Html(L("detail.aiSummary"))).Append("</span>");
            // The in-flight label takes precedence, so it never appears with the retry button. The
            // header click toggles the fold, and the retry button calls event.stopPropagation so
            // pressing it does not also fold the card.
            if (_vm.IsCurrentInflight)
                sb.Append("<span class=\"rp-generating\">").Append(Html(L("reading.generating"))).Append("</span>");
            else if (_vm.ShowFocusRetryButton)
                sb.Append("<button class=\"rp-retry\" title=\"").Append(Html(L("reading.retrySummaryHelp"))).Append("\" onclick=\"event.stopPropagation();lanreraBridge.post({type:'rpAction',action:'retrySummary'})\">").Append(RefreshSvg).Append(Html(_vm.RetryLabel)).Append("</button>");
            sb.Append(FoldChevronHtml).Append("</div>");
            sb.Append("<div class=\"rp-summary-main\">").Append(SkAttr(_vm.SummaryMain)).Append("</div>");
            // Details go into the rp-fold drawer. Its open state comes from SummaryDetailsExpanded
            // through rp-fold-open on the wrapper, so a rebuilt fragment keeps it.
            if (_vm.SummaryDetails.Count > 0)
            {
                sb.Append("<div class=\"rp-fold\"><div class=\"rp-fold-in\"><div class=\"rp-sdetails\">");
                foreach (var d in _vm.SummaryDetails)
                    sb.Append("<div class=\"rp-summary-detail\">").Append(SkAttr(d)).Append("</div>");
                sb.Append("</div></div></div>");
            }
            // The redaction note and its optional retry button sit outside the drawer, so they
            // stay visible while it is folded.
            if (_vm.SummaryIsRedacted)
            {
                sb.Append("<div class=\"rp-redacted-note\">").Append(Html(_vm.RedactedNotice));
                if (_vm.ShowRedactedRetryButton)
                    sb.Append("<button class=\"rp-retry\" onclick=\"event.stopPropagation();lanreraBridge.post({type:'rpAction',action:'retrySummary'})\">").Append(RefreshSvg).Append(Html(_vm.RedactedRetryLabel)).Append("</button>");
                sb.Append("</div>");
            }
            sb.Append("</div>");
        }
        else if (_vm.ShowSummaryLoadingCard)
        {
            // 생성 중 — 요약 자리에 뼈대를 보인다.
            sb.Append("<div class=\"rp-summary\" data-tour=\"aiSummaryCard\"><div class=\"rp-shead\">")
              .Append(IconLibrary.Svg("Rp.Sparkles", "rp-shead-svg")).Append("<span>").Append(Html(L("detail.aiSummary"))).Append("</span>")
              .Append("<span class=\"rp-generating\">").Append(Html(L("reading.generating"))).Append("</span></div>")
              .Append(SummarySkeletonHtml).Append("</div>");
        }
        else if (_vm.ShowSummaryFailureCard)
        {
            // This header is not a fold toggle, so its retry button needs no stopPropagation.
            // SummaryMain supplies the failure text here.
            sb.Append("<div class=\"rp-summary rp-summary-failed\" data-tour=\"aiSummaryCard\"><div class=\"rp-summary-head\">")
              .Append(Html(L("detail.aiSummary")));
            if (_vm.ShowFocusRetryButton)
                sb.Append("<button class=\"rp-retry\" title=\"").Append(Html(L("reading.retrySummaryHelp"))).Append("\" onclick=\"lanreraBridge.post({type:'rpAction',action:'retrySummary'})\">").Append(RefreshSvg).Append(Html(_vm.RetryLabel)).Append("</button>");
            sb.Append("</div>");
            sb.Append("<div class=\"rp-summary-failed-text\">").Append(SkAttr(_vm.SummaryMain)).Append("</div>");
            sb.Append("</div>");
        }
        return sb.ToString();
    }

    /// <summary>스레드 개요 조각.</summary>
    private string HistoryPartHtml()
    {
        if (_vm == null) return string.Empty;
        var sb = new System.Text.StringBuilder(1024);
        if (_vm.ShowThreadHistoryCard)
        {
            // Two independent open states are re-emitted from the view model: rp-fold-open for the
            // overview drawer and rp-hist-open for the nested history list.
            sb.Append("<div class=\"rp-summary rp-history")
              .Append(_vm.IsOverviewExpanded ? " rp-fold-open" : string.Empty)
              .Append(_vm.IsHistoryExpanded ? " rp-hist-open" : string.Empty)
              .Append("\" data-tour=\"threadHistoryCard\">");
            sb.Append("<div class=\"rp-shead rp-stoggle\" onclick=\"window.lanreraRpCard&&lanreraRpCard.fold(this,event,'overview')\">")
              .Append(IconLibrary.Svg("Rp.Sparkles", "rp-shead-svg")).Append("<span>").Append(Html(L("reading.overview"))).Append("</span>").Append(FoldChevronHtml).Append("</div>");
            if (!string.IsNullOrEmpty(_vm.OverviewMain))
                sb.Append("<div class=\"rp-summary-main\">").Append(SkAttr(_vm.OverviewMain)).Append("</div>");
            if (_vm.OverviewIsRedacted)
                sb.Append("<div class=\"rp-redacted-note\">").Append(Html(_vm.RedactedNotice)).Append("</div>");
            // 개요 서랍: 세부 서술과 히스토리 블록은 접힘 영역에 둔다.
            sb.Append("<div class=\"rp-fold\"><div class=\"rp-fold-in\">");
            if (_vm.OverviewDetails.Count > 0)
            {
                sb.Append("<div class=\"rp-sdetails\">");
                foreach (var d in _vm.OverviewDetails)
                    sb.Append("<div class=\"rp-summary-detail\">").Append(SkAttr(d)).Append("</div>");
                sb.Append("</div>");
            }
            // Both the title span and the chevron span call fold with 'history', so either one
            // toggles the entry list.
            sb.Append("<div class=\"rp-hist-block\"><div class=\"rp-divider\"></div><div class=\"rp-hist-head\">")
              .Append("<span class=\"rp-hh-t rp-stoggle\" onclick=\"window.lanreraRpCard&&lanreraRpCard.fold(this,event,'history')\">")
                  .Append(IconLibrary.SymbolSvg("clock.arrow.circlepath", "rp-shead-svg rp-hh-svg"))
                  .Append("<span>").Append(Html(L("reading.history"))).Append("</span>")
                  .Append("<span class=\"count\">").Append(Html(_vm.HistoryCountText)).Append("</span></span>");
            if (_vm.ShowRetryButton)
                sb.Append("<button class=\"rp-retry\" title=\"").Append(Html(_vm.RetryHelp)).Append("\" onclick=\"lanreraBridge.post({type:'rpAction',action:'retrySummary'})\">").Append(RefreshSvg).Append(Html(_vm.RetryLabel)).Append("</button>");
            sb.Append("<span class=\"rp-schev rp-stoggle\" onclick=\"window.lanreraRpCard&&lanreraRpCard.fold(this,event,'history')\">")
              .Append("<span class=\"c-up\">")
              .Append("<svg width='13' height='8' viewBox='0 0 13 8' fill='none' stroke='currentColor' stroke-width='1.44' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M2.14 5.85 6.2 1.7 10.26 5.85'/></svg>")
              .Append("</span><span class=\"c-dn\">")
              .Append("<svg width='13' height='8' viewBox='0 0 13 8' fill='none' stroke='currentColor' stroke-width='1.44' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M2.14 2.15 6.2 6.3 10.26 2.15'/></svg>")
              .Append("</span></span></div>");
            sb.Append("<div class=\"rp-hfold\"><div class=\"rp-fold-in\"><div class=\"rp-entries\">");
            foreach (var e in _vm.ThreadEntries)
            {
                sb.Append("<div class=\"rp-entry\"><div class=\"rp-entry-guide\"><div class=\"rp-entry-dot\"></div>");
                // The last entry omits the connecting line, so the guide ends at the final dot.
                if (!e.IsLast) sb.Append("<div class=\"rp-entry-line\"></div>");
                sb.Append("</div><div class=\"rp-entry-body\"><div class=\"rp-entry-meta\">").Append(Html(e.DateText));
                if (e.HasSender) sb.Append("<span class=\"sender\">").Append(Html(e.SenderName)).Append("</span>");
                sb.Append("</div>");
                // Entries whose history line is not ready yet get a shimmer placeholder instead of
                // text.
                if (e.HasHistoryLine)
                    sb.Append("<div class=\"rp-entry-text\">").Append(RedactedSummary.ChipHtml(Html(e.HistoryLine))).Append("</div>");
                else
                    sb.Append("<div class=\"rp-shimmer\"></div>");
                sb.Append("</div></div>");
            }
            // Closes rp-entries, rp-fold-in and rp-hfold.
            sb.Append("</div></div></div>");
            // Closes rp-hist-block, the outer rp-fold-in and rp-fold, which were opened in that
            // nesting before the details.
            sb.Append("</div></div></div>");
            // Closes the rp-summary card wrapper.
            sb.Append("</div>");
        }
        else if (_vm.ShowThreadHistoryLoadingCard)
        {
            // The loading card keeps the retry button when ShowRetryButton is set, unlike the
            // summary loading card.
            sb.Append("<div class=\"rp-summary rp-history\" data-tour=\"threadHistoryCard\"><div class=\"rp-shead\">")
              .Append(IconLibrary.Svg("Rp.Sparkles", "rp-shead-svg")).Append("<span>").Append(Html(L("reading.overview"))).Append("</span>")
              .Append("<span class=\"rp-generating\">").Append(Html(L("reading.generating"))).Append("</span>");
            if (_vm.ShowRetryButton)
                sb.Append("<button class=\"rp-retry\" title=\"").Append(Html(_vm.RetryHelp)).Append("\" onclick=\"lanreraBridge.post({type:'rpAction',action:'retrySummary'})\">").Append(RefreshSvg).Append(Html(_vm.RetryLabel)).Append("</button>");
            sb.Append("</div>").Append(SummarySkeletonHtml).Append("</div>");
        }
        return sb.ToString();
    }

    /// <summary>카드 조각 서명 — 행 키·초안 여부, 포커스 행, HidesOpenDetail.</summary>
    private string CardsSignature(Windows.Views.MainUI.EmailDetail.ThreadRowViewModel focusRow)
    {
        // For example, rows A and a draft B, with focus B and open detail shown, give
        // "A|B~d|#B#0". Any change in order, draft state, focus or HidesOpenDetail changes the
        // string.
        var sig = new StringBuilder(256);
        if (_vm != null)
            foreach (var row in _vm.Rows)
                sig.Append(row.MailKey).Append(row.IsDraft ? "~d" : string.Empty).Append('|');
        sig.Append('#').Append(focusRow.MailKey).Append('#').Append(HidesOpenDetail ? '1' : '0');
        return sig.ToString();
    }

    private string CardsTemplate(Windows.Views.MainUI.EmailDetail.ThreadRowViewModel focusRow, HashSet<string> tailPosted,
        Dictionary<string, string>? sibBanners = null)
    {
        var sb = new StringBuilder(4096);
        // Only when there is no view model or no rows does the template fall back to the focus row
        // alone.
        var rows = _vm?.Rows is { Count: > 0 } r ? (IEnumerable<Windows.Views.MainUI.EmailDetail.ThreadRowViewModel>)r : new[] { focusRow };
        sb.Append("<div class=\"rp-cards\">");
        // Focus is decided by reference, so a different row object with the same key would be
        // built as a sibling.
        foreach (var row in rows) AppendCard(sb, row, ReferenceEquals(row, focusRow), tailPosted, sibBanners);
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>형제 카드의 배너 자리. 지은 배너는 sibBanners 에 기록한다.</summary>
    private void AppendSiblingBanners(System.Text.StringBuilder sb, Windows.Views.MainUI.EmailDetail.ThreadRowViewModel r,
        Dictionary<string, string>? sibBanners)
    {
        var banners = BuildProposalBannersHtml(r.Email);
        // Recording each built banner lets PatchSiblingBanners later diff against exactly what the
        // page holds.
        if (sibBanners != null) sibBanners[r.EmailId] = banners;
        sb.Append("<div class=\"rp-cbanners\">").Append(banners).Append("</div>");
    }

    /// <summary>형제 카드의 배너를 그 자리에서 갱신한다(섹션에 실린 배너와 멱등 대조).
    /// onlyMailIds 가 있으면 그 메일만 본다. 보낸 패치 수를 돌려준다.</summary>
    private int PatchSiblingBanners(StripSection s, Windows.Views.MainUI.EmailDetail.ThreadRowViewModel focusRow,
        IReadOnlySet<string>? onlyMailIds = null)
    {
        if (_vm == null) return 0;
        var n = 0;
        foreach (var r in _vm.Rows)
        {
            // The focus row's banners live in the strip's "banners" part and are patched there,
            // not here.
            if (ReferenceEquals(r, focusRow)) continue;
            if (onlyMailIds != null && !onlyMailIds.Contains(r.EmailId)) continue;
            var banners = BuildProposalBannersHtml(r.Email);
            // A missing entry counts as empty, so a sibling never recorded whose banners are empty
            // sends nothing.
            if (string.Equals(s.SibBanners.GetValueOrDefault(r.EmailId) ?? string.Empty, banners, StringComparison.Ordinal)) continue;
            s.SibBanners[r.EmailId] = banners;
            // The message is assembled by hand, but the mail id and HTML go through JsonSerializer
            // with ShellJson, so quotes and markup arrive as JSON string values.
            PostCardPatch("{\"type\":\"rpCard\",\"op\":\"banners\",\"mid\":" + JsonSerializer.Serialize(r.EmailId, ShellJson)
                + ",\"html\":" + JsonSerializer.Serialize(banners, ShellJson) + "}");
            n++;
        }
        return n;
    }

    /// <summary>배너만 갱신한다 — 포커스는 스트립 배너 조각으로, 형제는 지정된 메일의 배너 조각만.</summary>
    private void RefreshBannerParts(bool focus, IReadOnlySet<string> siblingIds, string reason)
    {
        // With no focus update and no sibling targets there is nothing to patch.
        if (!focus && siblingIds.Count == 0) return;
        if (_vm?.FocusEmail is null || _activeHost is null) return;
        // Without shell mode there are no strip sections to patch, so the whole fallback document
        // is rendered instead.
        if (!ShellModeEnabled) { RenderFallbackDocument(_vm.FocusEmail, reason); return; }

        var host = _activeHost;
        var key = _vm.FocusKey;
        // Without a matching section the update is dropped, because the next render builds banners
        // fresh.
        if (!string.Equals(key, _stripCurKey, StringComparison.Ordinal)
            || !_stripSecs.TryGetValue(key, out var s))
        { Log.Verbose("[리딩펜/스트립] 배너 갱신 건너뜀 — 섹션 없음(표시 때 새로 짓는다) 사유={Reason}", reason); return; }
        if (!_shellReadyNav.ContainsKey(host)) { _stripNeedsRender = true; return; }
        var row = FocusRow(); if (row == null) return;

        var fChanged = false;
        if (focus)
        {
            var html = BuildProposalBannersHtml(_vm.FocusEmail);
            if (!string.Equals(s.Parts.GetValueOrDefault("banners"), html, StringComparison.Ordinal))
            { s.Parts["banners"] = html; PostShellJson(host, ReadingPaneStrip.PatchJson(key, "banners", html)); fChanged = true; }
        }
        // siblingIds is passed as the onlyMailIds filter, so only the named siblings are rebuilt
        // and diffed.
        var sibBanners = siblingIds.Count == 0 ? 0 : PatchSiblingBanners(s, row, siblingIds);
        Log.Debug("[리딩펜/스트립] 배너 갱신 mail={Mail} 사유={Reason} 포커스={Focus} 형제배너={SibBanners}/{SibTargets}",
            LogPrivacy.MailTag(_vm.FocusEmail.Id), reason, fChanged, sibBanners, siblingIds.Count);
    }

    private void AppendCard(System.Text.StringBuilder sb, Windows.Views.MainUI.EmailDetail.ThreadRowViewModel r,
        bool focusCard, HashSet<string> tailPosted, Dictionary<string, string>? sibBanners = null)
    {
        // A card counts as selected only while the open detail is shown; with HidesOpenDetail set,
        // both the selected and open-detail flags are false.
        var state = new ReadingPaneCardHtml.CardState(
            r.IsExpanded, r.ShowDetails,
            !HidesOpenDetail && _vm?.IsCardSelected(r) == true,
            !HidesOpenDetail,
            focusCard);
        ReadingPaneCardHtml.AppendCardHead(sb, r, state);

        if (focusCard)
        {
            // 포커스 카드 = 스트립 슬롯만 놓는다. 배너·본문·첨부는 조각 갱신으로 채워진다.
            sb.Append(SearchBarHtml());
            // The slot names must match the keys used in the slot context and in the part patches,
            // or the filled HTML would have no place to go.
            sb.Append(ReadingPaneStrip.Slot("banners"));
            sb.Append("<div class=\"rp-tail\">")
              .Append(ReadingPaneStrip.Slot("body"))
              .Append(ReadingPaneStrip.Slot("attachments"));
            AppendOpenRow(sb, r, focusCard: true);
            sb.Append("</div>");
        }
        else if (r.IsExpanded && !r.NeedsBodyLoad)
        {
            // 본문이 있는 펼친 형제: 꼬리(본문·첨부·여는 줄)를 바로 짓는다.
            sb.Append(SearchBarHtml());
            AppendSiblingBanners(sb, r, sibBanners);
            sb.Append("<div class=\"rp-tail\">");
            AppendSiblingTailContent(sb, r);
            sb.Append("</div>");
            // The sibling's id goes into tailPosted to record that its tail was built inline.
            tailPosted.Add(r.EmailId);
        }
        else
        {
            // 본문이 아직 없는 형제: 본문 자리에 스켈레톤을 둔다.
            sb.Append(SearchBarHtml());
            AppendSiblingBanners(sb, r, sibBanners);
            // data-pending marks this tail as a placeholder still waiting for content.
            sb.Append("<div class=\"rp-tail\" data-pending=\"1\">");
            AppendBodySkeleton(sb);
            sb.Append("</div>");
            // 펼친 채 본문이 없는 형제는 꼬리를 이어서 채운다.
            if (r.IsExpanded)
                Dispatcher.UIThread.Post(() => EnsureSiblingTail(r));
        }
        ReadingPaneCardHtml.AppendCardClose(sb);
    }

    /// <summary>펼친 형제의 꼬리(본문 + 첨부 + 여는 줄)를 짓는다.</summary>
    private void AppendSiblingTailContent(System.Text.StringBuilder sb, Windows.Views.MainUI.EmailDetail.ThreadRowViewModel r)
    {
        // 본문은 srcdoc 프레임에 싣는다.
        var bodySrc = ReadingPaneStrip.EscapeSrcdoc(MailBodyHtml.Build(r.Email));
        // The body HTML from MailBodyHtml.Build is escaped by EscapeSrcdoc before being placed in
        // the sibling frame's srcdoc.
        sb.Append("<div class=\"rp-body\">").Append(ReadingPaneStrip.SiblingFrameHtml(bodySrc)).Append("</div>");
        // Attachments get the same fetching predicate as the focus part, so download state renders
        // alike on both kinds of card.
        AppendAttachments(sb, r, AttachmentFetching(r));
        AppendOpenRow(sb, r, focusCard: false);
    }

    /// <summary>본문 로딩 스켈레톤 — 스피너와 문구, 줄 모양 뼈대.</summary>
    private static void AppendBodySkeleton(System.Text.StringBuilder sb)
    {
        // The spinner has eight strokes rotated in 45-degree steps, and the skeleton has eight
        // bars with fixed widths. The loading text is HTML-encoded before insertion.
        sb.Append("<div class=\"rp-body\">")
          .Append("<div class=\"rp-loading\">")
          .Append("<svg class='rp-msp' viewBox='0 0 32 32' aria-hidden='true'>")
          .Append("<line x1='16' y1='8' x2='16' y2='2'/><line x1='16' y1='8' x2='16' y2='2' transform='rotate(45 16 16)'/>")
          .Append("<line x1='16' y1='8' x2='16' y2='2' transform='rotate(90 16 16)'/><line x1='16' y1='8' x2='16' y2='2' transform='rotate(135 16 16)'/>")
          .Append("<line x1='16' y1='8' x2='16' y2='2' transform='rotate(180 16 16)'/><line x1='16' y1='8' x2='16' y2='2' transform='rotate(225 16 16)'/>")
          .Append("<line x1='16' y1='8' x2='16' y2='2' transform='rotate(270 16 16)'/><line x1='16' y1='8' x2='16' y2='2' transform='rotate(315 16 16)'/>")
          .Append("</svg>")
          .Append("<span class=\"rp-loading-t\">").Append(WebUtility.HtmlEncode(L("detail.loadingBody"))).Append("</span></div>")
          .Append("<div class=\"rp-skel\">")
          .Append("<i style=\"width:94%\"></i><i style=\"width:81%\"></i><i style=\"width:88%\"></i>")
          .Append("<i style=\"width:62%\"></i><i style=\"width:91%\"></i><i style=\"width:78%\"></i>")
          .Append("<i style=\"width:85%\"></i><i style=\"width:55%\"></i>")
          .Append("</div></div>");
    }

    /// <summary>본문 로딩 스켈레톤 HTML.</summary>
    private static string BodySkeletonHtml()
    {
        // Wraps the appender for callers that need a string rather than a builder.
        var sb = new System.Text.StringBuilder(512);
        AppendBodySkeleton(sb);
        return sb.ToString();
    }

    /// <summary>첨부 조각.</summary>
    private string AttachmentsPartHtml(Windows.Views.MainUI.EmailDetail.ThreadRowViewModel r)
    {
        // Uses the same attachment builder as sibling tails, so the focus card's attachments part
        // matches them.
        var sb = new System.Text.StringBuilder(512);
        AppendAttachments(sb, r, AttachmentFetching(r));
        return sb.ToString();
    }

    /// <summary>첨부 번호별로 받는 중인지 알려주는 판정 — ViewModel 이 없으면 null.</summary>
    private System.Func<int, bool>? AttachmentFetching(Windows.Views.MainUI.EmailDetail.ThreadRowViewModel r)
    {
        // A null predicate is passed on to AppendAttachments when there is no view model.
        if (_vm == null) return null;
        var gate = _vm.AttachmentWork;
        var mid = r.EmailId;
        // The gate and mail id are captured once, but each call queries the gate live, so a kept
        // predicate reflects the current state. For example, calling it with 2 asks
        // IsFetching(mid, 2) at that moment.
        return i => gate.IsFetching(mid, i);
    }
}

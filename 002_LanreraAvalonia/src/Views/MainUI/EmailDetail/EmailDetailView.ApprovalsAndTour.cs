/*
 * Renders workflow proposal banners, sends approve and reject decisions to the approval manager,
 * receives JSON messages from embedded web hosts, and links the main UI tour to the reading pane.
 * In the HTML path, each banner's buttons post rpAction messages through lanreraBridge.
 * OnPageWebMessage parses each message, checks it with PageMessagePasses and dispatches it by
 * type. An approve leads to DecideAsync, and a reject start opens a reject strip that a timer
 * closes. The _resolvedRunIds and _rejectStrips collections are shared by the native and HTML
 * paths. Tour visibility is pushed to every host as a gate message, and scroll or resize events
 * are debounced before tour frames are re-resolved.
 */
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Lanrera.Avalonia.Platform;
using Lanrera.Avalonia.Theme;
using Lanrera.Avalonia.Views.MainUI.EmailList;
using Lanrera.Avalonia.Views.Tour;
using Lanrera.Avalonia.Views.Workflow.NodeUI.ModuleViews;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Utilities;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Lanrera.Windows.Views.Tour;
using Lanrera.Windows.Views.Workflow.Views;
using Lanrera.Windows.WorkflowEngine.Core;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

public partial class EmailDetailView : UserControl
{
    /// <summary>
    /// Drops null, empty and whitespace entries and joins the rest with ", ". For example, ["a@x",
    /// " ", null] gives ("a@x", false). When nothing remains, including for a null list, it returns
    /// the localized unknown text with Unknown set to true, and the HTML banner then adds a warn
    /// class and a warning icon.
    /// </summary>
    private static (string Text, bool Unknown) RecipientsDisplay(IReadOnlyList<string>? recipients)
    {
        List<string> list = (from r in recipients ?? Array.Empty<string>()
            where !string.IsNullOrWhiteSpace(r)
            select r).ToList();
        if (list.Count != 0)
        {
            return (Text: string.Join(", ", list), Unknown: false);
        }
        return (Text: InsightLocalizer.L("wf.proposal.recipientUnknown"), Unknown: true);
    }

    /// <summary>
    /// Turns markup into readable plain text; it does not parse HTML. For example,
    /// "&lt;p&gt;Hi&amp;nbsp;there&lt;/p&gt;&lt;p&gt;&lt;/p&gt;&lt;p&gt;Bye&lt;/p&gt;" becomes "Hi
    /// there\n\nBye": closing tags become newlines, the other tags are removed, the entity is
    /// decoded, and the trailing blank line is trimmed.
    /// </summary>
    private static string StripHtmlLite(string raw)
    {
        string text = raw;
        // Line breaks and closing block tags are turned into newlines before the generic tag
        // removal below, which would otherwise delete them without leaving a line break.
        text = Regex.Replace(text, "<br\\s*/?>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "</(p|div|li|tr|h[1-6]|blockquote)>", "\n", RegexOptions.IgnoreCase);
        text = Regex.Replace(text, "<[^>]+>", string.Empty);
        List<(string, string)> entities = new List<(string, string)>();
        entities.AddRange(new(string pattern, string replacement)[]
        {
            new("&nbsp;", " "),
            new("&amp;", "&"),
            new("&lt;", "<"),
            new("&gt;", ">"),
            new("&quot;", "\""),
            new("&#39;", "'")
        });
        // &amp; is decoded before &lt; and &gt;, so "&amp;lt;" ends up as "<" and not as "&lt;".
        foreach (var item in entities)
        {
            var (pattern, replacement) = item;
            text = text.Replace(pattern, replacement);
        }
        // Only spaces and tabs are collapsed. Newlines stay so that the line-based pass below
        // still sees the paragraph structure.
        text = Regex.Replace(text, "[ \\t]+", " ");
        IEnumerable<string> trimmedLines = from l in text.Split('\n')
            select l.Trim(new char[2] { ' ', '\t' });
        List<string> lines = new List<string>();
        bool previousBlank = false;
        foreach (string line in trimmedLines)
        {
            bool blank = line.Length == 0;
            // A blank line is kept only when the previously kept line was not blank, so any run of
            // empty lines becomes a single one. previousBlank changes only when a line is added.
            if (!(blank && previousBlank))
            {
                lines.Add(line);
                previousBlank = blank;
            }
        }
        // The final Trim removes a single blank line that may remain at the start or end.
        return string.Join("\n", lines).Trim();
    }

    /// <summary>
    /// Accepts six hex digits with or without a leading '#' and with surrounding whitespace, and
    /// returns "#RRGGBB" or null. For example, " 0088ff" gives "#0088ff". Three-digit or alpha
    /// forms such as "#FFF" or "#FF0088FF" give null.
    /// </summary>
    private static string? NormalizeHex(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
        {
            return null;
        }
        string text = hex.Trim();
        if (!text.StartsWith('#'))
        {
            text = "#" + text;
        }
        // Only values that match this exact pattern are returned, and these are what the HTML
        // builder places in inline style attributes.
        if (!Regex.IsMatch(text, "^#[0-9a-fA-F]{6}$"))
        {
            return null;
        }
        return text;
    }

    /// <summary>
    /// Uses the banner's own colour when it normalizes and parses. Otherwise it returns whatever
    /// Res.Brush gives for the LanreraAccentBrush key, with DodgerBlue passed as the default.
    /// </summary>
    private static IBrush AccentBrush(string? hex)
    {
        string text = NormalizeHex(hex);
        if (text != null)
        {
            try
            {
                return new SolidColorBrush(Color.Parse(text));
            }
            catch (FormatException)
            {
            }
        }
        return Lanrera.Avalonia.Views.MainUI.EmailList.Res.Brush("LanreraAccentBrush", Brushes.DodgerBlue);
    }

    /// <summary>
    /// Non-solid brushes fall back to gray. Only the RGB channels of the source are kept; its alpha
    /// is replaced by the opacity.
    /// </summary>
    private static IBrush Tint(IBrush source, double opacity)
    {
        Color color = (source as ISolidColorBrush)?.Color ?? Colors.Gray;
        return new SolidColorBrush(WithAlpha(color, opacity));
    }

    /// <summary>
    /// Opacity is expected between 0 and 1 and maps onto the alpha byte. For example, 0.15 gives
    /// Math.Round(38.25) = 38.
    /// </summary>
    private static Color WithAlpha(Color c, double opacity)
    {
        return Color.FromArgb((byte)Math.Round(255.0 * opacity), c.R, c.G, c.B);
    }

    /// <summary>
    /// Gathers the manager's pending approvals, the banner data for this run, and the focus email
    /// id (from _bannerVm when set, else _vm). ProposalBannerCards.DecisionEmailId chooses the
    /// email id to send with the decision.
    /// </summary>
    private string? ResolvedEmailIdForRunId(string runId)
    {
        IReadOnlyList<WorkflowApprovalManager.PendingApproval> pending = ApprovalManager?.PendingApprovals;
        ProposalBannerData? item = BannerCardFor(runId)?.Item1;
        EmailDetailViewModel? emailDetailViewModel = _bannerVm ?? _vm;
        return ProposalBannerCards.DecisionEmailId(runId, pending, item, emailDetailViewModel?.FocusEmail?.Id);
    }

    /// <summary>
    /// Handler for the native banner buttons. An empty run id is ignored, and the shared
    /// DecideAsync is used in native mode.
    /// </summary>
    private async void OnApprovalDecision(string runId, bool approved)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        await DecideAsync(runId, approved, html: false);
    }

    /// <summary>
    /// Used by both banner paths. The email id is looked up first, before the run is marked
    /// resolved and the banners are redrawn.
    /// </summary>
    private async Task DecideAsync(string runId, bool approved, bool html)
    {
        WorkflowApprovalManager mgr = ApprovalManager;
        string emailId = ResolvedEmailIdForRunId(runId);
        // The run is recorded as resolved and the banners are redrawn before the manager call is
        // awaited, so the redraw does not wait for the decision to finish.
        _resolvedRunIds.Add(runId);
        RedrawBanners(html, "제안 승인/거부");
        try
        {
            if (mgr != null)
            {
                await mgr.DecideAsync(runId, approved, emailId);
            }
        }
        catch (Exception exception)
        {
            // A failed decision is only logged and not rethrown, so the banners stay as they were
            // redrawn above.
            Log.Warning(exception, "[리딩펜/제안] 승인 처리 실패 runId={RunId} 승인={Approved}", runId, approved);
        }
        // When the manager still awaits a decision for the same run, as with a chained approval,
        // the run is taken out of the resolved set and the banners are drawn again to show the
        // next card. Remove returns true only if the id was present. A null manager never reaches
        // this branch.
        if (mgr?.AwaitsDecision(runId) == true && _resolvedRunIds.Remove(runId))
        {
            RedrawBanners(html, "체인 승인 — 다음 카드");
        }
    }

    /// <summary>
    /// The HTML path refreshes the whole active page with the given reason, while the native path
    /// rebuilds only the proposal banners.
    /// </summary>
    private void RedrawBanners(bool html, string reason)
    {
        if (html)
        {
            RefreshActivePage(reason);
        }
        else
        {
            BuildProposalBanners();
        }
    }

    /// <summary>
    /// Opens the reject-reason strip for a run. A second call while a strip for that run is open
    /// does nothing. When the timer ticks, the reject is finished with no reason, so the rejection
    /// proceeds even if the user never picks a chip. In HTML mode there is no redraw, because the
    /// page's own reject button has already marked the card.
    /// </summary>
    private void BeginRejectReason(ProposalBannerData b, bool html)
    {
        if (_rejectStrips.ContainsKey(b.RunId))
        {
            return;
        }
        string runId = b.RunId;
        DispatcherTimer timer = new DispatcherTimer
        {
            Interval = EmailDetailView.RejectStripTimeout
        };
        timer.Tick += delegate
        {
            _ = FinishRejectAsync(runId, null);
        };
        // The strip keeps the email id, action type, reason chips, timer and mode so that later
        // steps can use them by run id.
        _rejectStrips[runId] = new EmailDetailView.RejectStrip(b.EmailId, b.ActionType, NodeOutcomeRows.ReasonChips(b.NodeOutcomes), timer, html);
        timer.Start();
        if (!html)
        {
            BuildProposalBanners();
        }
    }

    /// <summary>
    /// Builds the banner block for the HTML reading page, or an empty string when the email has no
    /// pending banners. Each banner gets a header, process steps, outcome rows or a schedule or
    /// mail fallback box, the action buttons and a reject strip.
    /// </summary>
    private string BuildProposalBannersHtml(IMailRow? email)
    {
        List<ProposalBannerData> banners = PendingBannerData(email);
        if (banners.Count == 0)
        {
            return string.Empty;
        }
        StringBuilder stringBuilder = new StringBuilder(2048);
        stringBuilder.Append("<div class=\"rp-banners\">");
        foreach (var banner in banners)
        {
            // The banner colour wins when it is a valid #RRGGBB value. Otherwise the system blue
            // resource is used, with "#0088FF" as its default.
            string accent = NormalizeHex(banner.ButtonColorHex) ?? ModuleCardChrome.AccentHex("LanreraSystemBlueBrush", "#0088FF");
            // "schedule" and "mail" get their own icons, and any other kind gets the lightbulb.
            string kind = ResolveKind(banner);
            var (symbol, glyph) = kind switch
            {
                "schedule" => (symbol: "calendar.badge.clock", glyph: "📅"),
                "mail" => (symbol: "paperplane.fill", glyph: "✈"),
                _ => (symbol: "lightbulb.fill", glyph: "💡"),
            };
            // The rp-rejecting class is written when a strip is open for the run, so a page
            // refresh keeps the card in its rejecting state.
            stringBuilder.Append("<div class=\"rp-banner").Append(_rejectStrips.ContainsKey(banner.RunId) ? " rp-rejecting" : string.Empty).Append("\" style=\"--rp-accent:")
                .Append(accent)
                .Append("\">");
            stringBuilder.Append("<div class=\"rp-banner-head\">").Append(EmailDetailView.SymbolHtml(symbol, glyph, "rp-banner-svg", "rp-banner-glyph"))
                .Append("<span class=\"rp-banner-title\">")
                .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.title")))
                .Append("</span>");
            if (!string.IsNullOrEmpty(banner.Question))
            {
                stringBuilder.Append("<span class=\"rp-banner-q\">· ").Append(EmailDetailView.HtmlEscape(banner.Question)).Append("</span>");
            }
            stringBuilder.Append("</div>");
            // Splits the process summary on " → " and on newlines and drops empty parts. For
            // example, "Read → ⏸ Send" gives "Read" and "⏸ Send".
            List<string> steps = (from s in (banner.ProcessSummary ?? string.Empty).Replace(" → ", "\n").Split('\n')
                where !string.IsNullOrEmpty(s)
                select s).ToList();
            if (steps.Count > 0)
            {
                stringBuilder.Append("<div class=\"rp-banner-steps\">");
                foreach (string step in steps)
                {
                    bool paused = step.Contains('⏸');
                    // The pause marker is removed both with its trailing space and alone. "⏸ Send"
                    // is shown as "Send" with the pause icon and the pause class.
                    string value = step.Replace("⏸ ", string.Empty).Replace("⏸", string.Empty);
                    stringBuilder.Append("<span class=\"rp-step").Append(paused ? " pause" : string.Empty).Append("\">").Append(EmailDetailView.SymbolHtml(paused ? "pause.circle.fill" : "checkmark.circle.fill", paused ? "⏸" : "✓", "rp-step-svg", "rp-step-glyph"))
                        .Append("<span>")
                        .Append(EmailDetailView.HtmlEscape(value))
                        .Append("</span></span>");
                }
                stringBuilder.Append("</div>");
            }
            // True only for a non-null list with at least one outcome.
            bool hasOutcomes = banner.NodeOutcomes is { Count: >0 };
            if (hasOutcomes)
            {
                stringBuilder.Append("<div class=\"rp-outcomes\">");
                foreach (OutcomeRowView nodeOutcome in banner.NodeOutcomes)
                {
                    // An outcome with no valid colour gets "#8E8E93" as its CSS variable.
                    stringBuilder.Append("<div class=\"rp-outcome\" style=\"--rp-oc:").Append(NormalizeHex(nodeOutcome.ColorHex) ?? "#8E8E93").Append("\">")
                        .Append("<div class=\"rp-oc-head\">")
                        .Append(EmailDetailView.SymbolHtml(nodeOutcome.Symbol, nodeOutcome.Glyph, "rp-oc-svg", "rp-oc-glyph"))
                        .Append("<span>")
                        .Append(EmailDetailView.HtmlEscape(nodeOutcome.DisplayName))
                        .Append("</span></div>");
                    foreach (OutcomeLineView line in nodeOutcome.Lines)
                    {
                        // Block lines show the label and value as separate parts. Inline lines add
                        // a colon after a non-empty label and leave an empty label span otherwise.
                        if (line.IsBlock)
                        {
                            stringBuilder.Append("<div class=\"rp-oc-block\"><span class=\"rp-oc-label\">").Append(EmailDetailView.HtmlEscape(line.Label)).Append("</span><span class=\"rp-oc-value\">")
                                .Append(EmailDetailView.HtmlEscape(line.Value))
                                .Append("</span></div>");
                        }
                        else
                        {
                            stringBuilder.Append("<div class=\"rp-oc-line\"><span class=\"rp-oc-label\">").Append(EmailDetailView.HtmlEscape((!string.IsNullOrEmpty(line.Label)) ? (line.Label + ":") : string.Empty)).Append("</span><span class=\"rp-oc-value\">")
                                .Append(EmailDetailView.HtmlEscape(line.Value))
                                .Append("</span></div>");
                        }
                    }
                    stringBuilder.Append("</div>");
                }
                stringBuilder.Append("</div>");
            }
            // When outcome rows exist, they take the place of the schedule and mail boxes below.
            if (!hasOutcomes && kind == "schedule")
            {
                stringBuilder.Append("<div class=\"rp-banner-box\"><div class=\"rp-box-head\">").Append(EmailDetailView.SymbolHtml("calendar.badge.clock", "📅", "rp-line-svg rp-bh-accent rp-ls-cbc", "rp-line-glyph")).Append("<span>")
                    .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.scheduleLabel")))
                    .Append("</span></div>");
                if (!string.IsNullOrEmpty(banner.ScheduleTitle))
                {
                    stringBuilder.Append("<div class=\"rp-sched-title\">").Append(EmailDetailView.HtmlEscape(banner.ScheduleTitle)).Append("</div>");
                }
                if (!string.IsNullOrEmpty(banner.ScheduleDate))
                {
                    stringBuilder.Append("<div class=\"rp-sched-line\">").Append(EmailDetailView.SymbolHtml("clock", "🕒", "rp-line-svg", "rp-line-glyph")).Append("<span>")
                        .Append(EmailDetailView.HtmlEscape(banner.ScheduleDate))
                        .Append("</span></div>");
                }
                if (!string.IsNullOrEmpty(banner.ScheduleCalendar))
                {
                    stringBuilder.Append("<div class=\"rp-sched-line dim\">").Append(EmailDetailView.SymbolHtml("calendar", "📆", "rp-line-svg rp-ls-cal", "rp-line-glyph")).Append("<span>")
                        .Append(EmailDetailView.HtmlEscape(banner.ScheduleCalendar))
                        .Append("</span></div>");
                }
                stringBuilder.Append("</div>");
            }
            // The draft box needs a non-empty body in addition to the mail kind.
            if (!hasOutcomes && kind == "mail" && !string.IsNullOrEmpty(banner.DraftBody))
            {
                stringBuilder.Append("<div class=\"rp-draft\"><div class=\"rp-box-head\">").Append(EmailDetailView.SymbolHtml("doc.text", "📄", "rp-line-svg", "rp-line-glyph")).Append("<span>")
                    .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.aiDraftReply")))
                    .Append("</span></div>");
                var (recipients, unknown) = EmailDetailView.RecipientsDisplay(banner.DraftRecipients);
                stringBuilder.Append("<div class=\"rp-draft-recip").Append(unknown ? " warn" : string.Empty).Append("\">")
                    .Append(EmailDetailView.SymbolHtml(unknown ? "exclamationmark.triangle.fill" : "person.crop.circle", unknown ? "⚠" : "👤", "rp-line-svg", "rp-line-glyph"))
                    .Append("<span>")
                    .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.recipientPrefix", recipients)))
                    .Append("</span></div>");
                if (!string.IsNullOrEmpty(banner.DraftSubject))
                {
                    stringBuilder.Append("<div class=\"rp-draft-subj\">")
                        .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.subjectPrefix", banner.DraftSubject)))
                        .Append("</div>");
                }
                // The draft body is stripped to plain text and then escaped, so any leftover
                // markup is shown as text.
                stringBuilder.Append("<div class=\"rp-draft-body\">").Append(EmailDetailView.HtmlEscape(EmailDetailView.StripHtmlLite(banner.DraftBody))).Append("</div>");
                stringBuilder.Append("</div>");
            }
            // The page receives a handle from _pageTrust instead of the raw run id. The email id
            // is first made a JS literal and then HTML-escaped, because it sits inside a
            // double-quoted onclick attribute.
            string runHandle = EmailDetailView.JsString(_pageTrust.HandleForRun(banner.RunId));
            string emailIdArg = EmailDetailView.HtmlEscape(EmailDetailView.JsString(banner.EmailId));
            // The reject button marks its card as rejecting in the page right away and then posts
            // rejectStart. The approve button posts approve. Both carry the run handle and the
            // email id.
            stringBuilder.Append("<div class=\"rp-banner-btns\">").Append("<button class=\"rp-bbtn reject\" onclick=\"var c=this.closest('.rp-banner');if(c)c.classList.add('rp-rejecting');").Append("lanreraBridge.post({type:'rpAction',action:'rejectStart',runId:")
                .Append(runHandle)
                .Append(",emailId:")
                .Append(emailIdArg)
                .Append("})\">")
                .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.reject")))
                .Append("</button>")
                .Append("<button class=\"rp-bbtn accept\" onclick=\"lanreraBridge.post({type:'rpAction',action:'approve',runId:")
                .Append(runHandle)
                .Append(",emailId:")
                .Append(emailIdArg)
                .Append("})\">")
                .Append(EmailDetailView.SymbolHtml("checkmark", "✓", "rp-acc-svg", "rp-acc-glyph"))
                .Append("<span>")
                .Append(EmailDetailView.HtmlEscape(EmailDetailView.NonEmpty(banner.ButtonName) ?? InsightLocalizer.L("wf.proposal.accept")))
                .Append("</span></button>")
                .Append("</div>");
            // The strip markup is written for every banner. Its close button posts rejectReason
            // without a chip, which finishes the reject with no reason, the same as the timeout.
            stringBuilder.Append("<div class=\"rp-reject-strip\"><div class=\"rp-rs-head\"><span class=\"rp-rs-prompt\">").Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.reject.reasonPrompt"))).Append("</span><span class=\"rp-rs-opt\">")
                .Append(EmailDetailView.HtmlEscape(InsightLocalizer.L("wf.proposal.reject.optional")))
                .Append("</span>")
                .Append("<button class=\"rp-rs-x\" onclick=\"lanreraBridge.post({type:'rpAction',action:'rejectReason',runId:")
                .Append(runHandle)
                .Append("})\">")
                .Append(EmailDetailView.SymbolHtml("xmark", "✕", "rp-rs-svg", "rp-rs-glyph"))
                .Append("</button></div>")
                .Append("<div class=\"rp-rs-chips\">");
            // Each chip posts rejectReason with its key. Suppress chips get an extra class.
            foreach (RejectReasonChip item in NodeOutcomeRows.ReasonChips(banner.NodeOutcomes))
            {
                stringBuilder.Append("<button class=\"rp-rs-chip").Append(item.IsSuppress ? " suppress" : string.Empty).Append("\" onclick=\"lanreraBridge.post({type:'rpAction',action:'rejectReason',runId:")
                    .Append(runHandle)
                    .Append(",chip:")
                    .Append(EmailDetailView.HtmlEscape(EmailDetailView.JsString(item.Key)))
                    .Append("})\">")
                    .Append(EmailDetailView.SymbolHtml(item.Symbol, item.Glyph, "rp-rs-svg", "rp-rs-glyph"))
                    .Append("<span>")
                    .Append(EmailDetailView.HtmlEscape(item.Label))
                    .Append("</span></button>");
            }
            stringBuilder.Append("</div></div>");
            stringBuilder.Append("</div>");
        }
        stringBuilder.Append("</div>");
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Prefers the inline SVG from IconLibrary. When that is empty, it falls back to a span holding
    /// the HTML-encoded glyph.
    /// </summary>
    private static string SymbolHtml(string symbol, string glyph, string svgClass, string glyphClass)
    {
        string text = IconLibrary.SymbolSvg(symbol, svgClass);
        if (text.Length <= 0)
        {
            return "<span class=\"" + glyphClass + "\">" + WebUtility.HtmlEncode(glyph) + "</span>";
        }
        return text;
    }

    private static string JsString(string? s)
    {
        StringBuilder stringBuilder = new StringBuilder("'");
        string text = s ?? string.Empty;
        foreach (char c in text)
        {
            stringBuilder.Append(c switch
            {
                '\\' => "\\\\",
                '\'' => "\\'",
                '"' => "\\\"",
                '\n' => "\\n",
                '\r' => "\\r",
                '<' => "\\u003C",
                '>' => "\\u003E",
                '&' => "\\u0026",
                _ => c.ToString(),
            });
        }
        stringBuilder.Append('\'');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Handler for HTML page messages. It uses the same decision flow with html set to true, so the
    /// redraw refreshes the page.
    /// </summary>
    private async void OnRpApprovalMessage(string runId, bool approved)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        await DecideAsync(runId, approved, html: true);
    }

    /// <summary>
    /// When no banner card exists for the run, there are no chips to offer, so the run is rejected
    /// at once without a reason. Otherwise the strip opens in HTML mode.
    /// </summary>
    private void OnRpRejectStartMessage(string runId)
    {
        if (string.IsNullOrEmpty(runId))
        {
            return;
        }
        ProposalBannerData? b = BannerCardFor(runId)?.Item1;
        if (b == null)
        {
            Log.Information("[리딩펜/제안] 거부 사유 — 카드 없음 → 사유 없이 바로 거부 runId={RunId}", runId);
            OnRpApprovalMessage(runId, approved: false);
        }
        else
        {
            BeginRejectReason(b, html: true);
        }
    }

    /// <summary>
    /// A null chip key means the strip was closed or no reason was chosen. An empty run id is
    /// ignored.
    /// </summary>
    private void OnRpRejectReasonMessage(string runId, string? chipKey)
    {
        if (!string.IsNullOrEmpty(runId))
        {
            _ = FinishRejectAsync(runId, chipKey);
        }
    }

    private static TourState MainUITour => TourManager.Shared.MainUI;

    /// <summary>
    /// Subscribes to attach and detach, so the tour wiring follows the view's time in the visual
    /// tree.
    /// </summary>
    private void InitTourBridge()
    {
        base.AttachedToVisualTree += OnTourBridgeAttached;
        base.DetachedFromVisualTree += OnTourBridgeDetached;
    }

    /// <summary>
    /// Each handler is removed before it is added, so repeated attaches do not stack duplicate
    /// subscriptions. Virtual frames are registered and the current tour visibility is pushed to
    /// the hosts.
    /// </summary>
    private void OnTourBridgeAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        MainUITour.PropertyChanged -= OnMainTourStateChanged;
        MainUITour.PropertyChanged += OnMainTourStateChanged;
        if (LiveScroll != null)
        {
            LiveScroll.ScrollChanged -= OnPaneScrolled;
            LiveScroll.ScrollChanged += OnPaneScrolled;
            LiveScroll.SizeChanged -= OnPaneResized;
            LiveScroll.SizeChanged += OnPaneResized;
        }
        RegisterTourVirtuals();
        SyncTourGate();
    }

    /// <summary>
    /// Undoes the attach wiring. The pending re-resolve timer is stopped so that it does not fire
    /// after detach.
    /// </summary>
    private void OnTourBridgeDetached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        MainUITour.PropertyChanged -= OnMainTourStateChanged;
        UnregisterTourVirtuals();
        if (LiveScroll != null)
        {
            LiveScroll.ScrollChanged -= OnPaneScrolled;
            LiveScroll.SizeChanged -= OnPaneResized;
        }
        _tourReresolveTimer?.Stop();
    }

    /// <summary>
    /// Only changes to tour visibility affect the gate.
    /// </summary>
    private void OnMainTourStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "IsVisible")
        {
            SyncTourGate();
        }
    }

    /// <summary>
    /// Posts the gate state to every host. When the tour turns on, the registry is told to
    /// re-resolve virtual frames. When it turns off, any pending re-resolve is cancelled.
    /// </summary>
    private void SyncTourGate()
    {
        bool on = MainUITour.IsVisible;
        foreach (WindowlessWebViewHost h in _hosts)
        {
            PostTourGate(h, on);
        }
        if (on)
        {
            TourFrameRegistry.NotifyVirtualChanged();
        }
        else
        {
            _tourReresolveTimer?.Stop();
        }
    }

    private void OnPaneScrolled(object? sender, ScrollChangedEventArgs e)
    {
        ScheduleTourReresolve();
    }

    private void OnPaneResized(object? sender, SizeChangedEventArgs e)
    {
        ScheduleTourReresolve();
    }

    /// <summary>
    /// Debounces scroll and resize. Each event restarts a 120 ms timer, so a full second of
    /// continuous scrolling leads to one notification about 120 ms after the last event. Nothing is
    /// scheduled while the tour is hidden, and the timer is created lazily.
    /// </summary>
    private void ScheduleTourReresolve()
    {
        if (MainUITour.IsVisible)
        {
            if (_tourReresolveTimer == null)
            {
                _tourReresolveTimer = CreateTourReresolveTimer();
            }
            _tourReresolveTimer.Stop();
            _tourReresolveTimer.Start();
        }
    }

    private DispatcherTimer CreateTourReresolveTimer()
    {
        DispatcherTimer timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120.0)
        };
        timer.Tick += delegate
        {
            // Stopping the timer on its first tick makes it one-shot. Visibility is checked again
            // because the tour may have closed during the delay.
            timer.Stop();
            if (MainUITour.IsVisible)
            {
                TourFrameRegistry.NotifyVirtualChanged();
            }
        };
        return timer;
    }

    private void RegisterTourVirtuals()
    {
        // Resolvers are created once and cached, so the same delegate instances are later passed
        // to UnregisterVirtual.
        _tourAiSummaryResolver ??= () => ResolveTourRect("aiSummaryCard");
        _tourThreadHistoryResolver ??= () => ResolveTourRect("threadHistoryCard");
        _tourReplyArrowsResolver ??= () => ResolveTourRect("readingPaneReplyArrows");
        _tourOpenButtonResolver ??= () => ResolveTourRect("readingPaneOpenButton");
        TourFrameRegistry.RegisterVirtual("aiSummaryCard", _tourAiSummaryResolver);
        TourFrameRegistry.RegisterVirtual("threadHistoryCard", _tourThreadHistoryResolver);
        TourFrameRegistry.RegisterVirtual("readingPaneReplyArrows", _tourReplyArrowsResolver);
        TourFrameRegistry.RegisterVirtual("readingPaneOpenButton", _tourOpenButtonResolver);
    }

    /// <summary>
    /// Ids whose resolver was never created are skipped.
    /// </summary>
    private void UnregisterTourVirtuals()
    {
        if (_tourAiSummaryResolver != null)
        {
            TourFrameRegistry.UnregisterVirtual("aiSummaryCard", _tourAiSummaryResolver);
        }
        if (_tourThreadHistoryResolver != null)
        {
            TourFrameRegistry.UnregisterVirtual("threadHistoryCard", _tourThreadHistoryResolver);
        }
        if (_tourReplyArrowsResolver != null)
        {
            TourFrameRegistry.UnregisterVirtual("readingPaneReplyArrows", _tourReplyArrowsResolver);
        }
        if (_tourOpenButtonResolver != null)
        {
            TourFrameRegistry.UnregisterVirtual("readingPaneOpenButton", _tourOpenButtonResolver);
        }
    }

    /// <summary>
    /// A host that finishes loading while the tour is visible is switched on here. Hosts loaded
    /// while it is hidden receive no message.
    /// </summary>
    private void OnTourHostLoaded(WindowlessWebViewHost host)
    {
        if (MainUITour.IsVisible)
        {
            PostTourGate(host, on: true);
        }
    }

    /// <summary>
    /// Any exception from posting is swallowed, so one failing host does not stop SyncTourGate's
    /// loop over the others.
    /// </summary>
    private static void PostTourGate(WindowlessWebViewHost host, bool on)
    {
        try
        {
            host.PostMessageJson(on ? "{\"type\":\"lanreraTourGate\",\"on\":true}" : "{\"type\":\"lanreraTourGate\",\"on\":false}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Both handlers capture the host, so every message and new-window request is attributed to the
    /// host it came from.
    /// </summary>
    private void WireTourBridge(WindowlessWebViewHost host)
    {
        host.PageMessage += delegate(string raw)
        {
            OnPageWebMessage(host, raw);
        };
        host.PaneNewWindowRequested += delegate(string uri)
        {
            OnPaneNewWindow(host, uri);
        };
    }

    /// <summary>
    /// Logs each message except key repeats, parses it as JSON, and dispatches it by its "type"
    /// string. Any exception, including a parse failure, is reported with whatever type and action
    /// had been read by then, which is null when parsing failed.
    /// </summary>
    private void OnPageWebMessage(WindowlessWebViewHost host, string raw)
    {
        string type = null;
        string action = null;
        try
        {
            if (!IsPageKeyRepeat(raw))
            {
                Log.Verbose("[리딩펜/브릿지] 페이지 메시지 수신 host={Host} 길이={Len} 앞={Head}", HostTag(host), raw?.Length ?? 0, (raw == null) ? "-" : TextClip.Prefix(raw, 120));
            }
            using JsonDocument document = JsonDocument.Parse(raw);
            JsonElement rootElement = document.RootElement;
            if (rootElement.ValueKind != JsonValueKind.Object)
            {
                // A JSON value that is not an object is reported as an unknown message with no
                // type.
                EmailDetailViewModel.ReportUnknownPageMessage(null);
                return;
            }
            type = ((rootElement.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String) ? value.GetString() : null);
            action = ((rootElement.TryGetProperty("action", out var value2) && value2.ValueKind == JsonValueKind.String) ? value2.GetString() : null);
            // rpResized messages return before the trust check, so they are neither handled nor
            // reported as dropped.
            if (type == "rpResized" || !PageMessagePasses(host, rootElement, type, action))
            {
                return;
            }
            switch (type)
            {
                case "tourRects":
                    OnTourRectsMessage(host, rootElement);
                    break;
                case "rpAction":
                    OnRpActionMessage(host, rootElement);
                    break;
                case "rpAttachment":
                    OnRpAttachmentMessage(host, rootElement);
                    break;
                case "rpApplied":
                    OnRpAppliedMessage(host, rootElement);
                    break;
                case "rpStripDone":
                    OnRpStripDoneMessage(host, rootElement);
                    break;
                case "rpHeight":
                    OnRpHeightMessage(host, rootElement);
                    break;
                case "rpTip":
                    OnRpTipMessage(host, rootElement);
                    break;
                case "rpKey":
                    OnRpKeyMessage(host, rootElement);
                    break;
                case "rpPaneFocus":
                    OnRpPaneFocusMessage(host);
                    break;
                case "rpChord":
                    OnRpChordMessage(host, rootElement);
                    break;
                case "rpLink":
                    OnRpLinkMessage(host, rootElement);
                    break;
                default:
                    EmailDetailViewModel.ReportUnknownPageMessage(type);
                    break;
            }
        }
        catch (Exception exception)
        {
            EmailDetailViewModel.ReportPageMessageFailure(type, action, exception);
        }
    }

    /// <summary>
    /// Gathers the inputs for _pageTrust.Judge: the optional "tk" string token, the seconds since
    /// the last user input, and whether the host's window is active. A null clock reading is noted
    /// before judging. A host that is not in a WindowBase counts as active. Any verdict other than
    /// Accept is reported with the same inputs and blocks dispatch.
    /// </summary>
    private bool PageMessagePasses(WindowlessWebViewHost host, JsonElement root, string? type, string? action)
    {
        string token;
        if (root.TryGetProperty("tk", out var val) && val.ValueKind == JsonValueKind.String)
        {
            token = val.GetString();
        }
        else
        {
            token = null;
        }
        double? secondsSinceInput = UserInputClock.Current.SecondsSinceInput();
        if (!secondsSinceInput.HasValue)
        {
            PageMessageTrust.NoteClockUnknown();
        }
        bool hostActive;
        if (TopLevel.GetTopLevel(host) is WindowBase windowBase)
        {
            hostActive = windowBase.IsActive;
        }
        else
        {
            hostActive = true;
        }
        PageMessageVerdict pageMessageVerdict = _pageTrust.Judge(type, action, token, secondsSinceInput, hostActive);
        if (pageMessageVerdict == PageMessageVerdict.Accept)
        {
            return true;
        }
        _pageTrust.ReportDropped(pageMessageVerdict, type, action, secondsSinceInput, hostActive);
        return false;
    }
}

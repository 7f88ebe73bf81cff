using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Lanrera.Avalonia.Theme;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Lanrera.Windows.Views.MainUI.EmailDetail;
using Serilog;

namespace Lanrera.Avalonia.Views.MainUI.EmailDetail;

/// <summary>
/// Small helpers the reading pane's page builders, shell posts and attachment jobs call.
/// </summary>
public partial class EmailDetailView
{
    /// <summary>How long a page host may take to report its shell page loaded before the watchdog logs it.</summary>
    private const int ShellReadyWatchdogMs = 5000;

    /// <summary>Largest body srcdoc, in UTF-8 bytes, that one shell message may carry.</summary>
    private const int BodyBudgetBytes = 1_500_000;

    private static readonly string RefreshSvg = IconLibrary.SymbolSvg("arrow.clockwise", "rp-retry-svg");

    private static readonly string FoldChevronHtml =
        "<span class=\"rp-fold\">" + IconLibrary.SymbolSvg("chevron.down", "rp-fold-svg") + "</span>";

    private const string SummarySkeletonHtml =
        "<div class=\"rp-skel\"><i style=\"width:92%\"></i><i style=\"width:78%\"></i><i style=\"width:86%\"></i></div>";

    /// <summary>Re-runs the dark-mode contrast fix that the body document installs, after a theme change.</summary>
    private const string DarkContrastFixRerunJs =
        "window.lanreraDarkContrastFix && window.lanreraDarkContrastFix();";

    /// <summary>
    /// Installs window.lanreraSearchHighlight(query) once: it wraps each match of the query in the
    /// body text in a mark element, after removing the marks of the previous query.
    /// </summary>
    private const string LanreraSearchHighlightJs =
        "(function(){if(window.lanreraSearchHighlight)return;\n" +
        "window.lanreraSearchHighlight=function(q){\n" +
        " var old=document.querySelectorAll('mark.lanrera-hl');\n" +
        " for(var i=0;i<old.length;i++){var m=old[i];m.parentNode.replaceChild(document.createTextNode(m.textContent),m);}\n" +
        " if(document.body)document.body.normalize();\n" +
        " if(!q||!document.body)return;\n" +
        " var needle=q.toLowerCase();var w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT,null);\n" +
        " var nodes=[];while(w.nextNode())nodes.push(w.currentNode);\n" +
        " nodes.forEach(function(n){var t=n.nodeValue;var at=t.toLowerCase().indexOf(needle);if(at<0)return;\n" +
        "  var f=document.createDocumentFragment();var pos=0;\n" +
        "  while(at>=0){f.appendChild(document.createTextNode(t.substring(pos,at)));\n" +
        "   var mk=document.createElement('mark');mk.className='lanrera-hl';mk.textContent=t.substr(at,q.length);f.appendChild(mk);\n" +
        "   pos=at+q.length;at=t.toLowerCase().indexOf(needle,pos);}\n" +
        "  f.appendChild(document.createTextNode(t.substring(pos)));n.parentNode.replaceChild(f,n);});\n" +
        "};})();";

    private static string L(string key) => Loc.L(key);
    private static string L(string key, params object[] args) => Loc.L(key, args);

    /// <summary>Text for element content.</summary>
    private static string Html(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Text for an attribute value (quotes are encoded too).</summary>
    private static string Attr(string? value) => WebUtility.HtmlEncode(value ?? string.Empty);

    /// <summary>Summary text with its **bold** marks and redaction chips, encoded for the page.</summary>
    private static string SkAttr(string? value) => RenderSummaryMain(value ?? string.Empty);

    /// <summary>Short tag naming a page host in the log: its place among the hosts, or "-".</summary>
    private string HostTag(WindowlessWebViewHost? host)
    {
        if (host == null) return "-";
        var i = _hosts.IndexOf(host);
        return i < 0 ? "h?" : "h" + i.ToString(CultureInfo.InvariantCulture);
    }

    private static double PerfNowMs() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

    /// <summary>Marks the start of a shown section, so the page's apply and strip-done reports can be timed.</summary>
    private void PerfBegin(ulong seq, string mailId, string dir)
    {
        _perfSeq = seq;
        _perfMail = LogPrivacy.MailTag(mailId);
        _perfAt = PerfNowMs();
        Log.Verbose("[리딩펜/계측] 발사 seq={Seq} mail={Mail} 방향={Dir}", seq, _perfMail, dir);
    }

    private void PerfCommit(ulong seq, string src)
    {
        if (seq != _perfSeq) return;
        Log.Verbose("[리딩펜/계측] 적용 mail={Mail} src={Src} 발사→적용={Ms:F1}ms", _perfMail, src, PerfNowMs() - _perfAt);
    }

    /// <summary>Hands the page a fresh trust token; banner buttons send it back with their messages.</summary>
    private void PostPageTrust(WindowlessWebViewHost host) =>
        PostShellJson(host, ReadingPaneStrip.TrustJson(_pageTrust.IssueToken()));

    /// <summary>Logs whether the loaded page can run the skeleton shimmer (reduced-motion pages show it still).</summary>
    private void ProbeSkeletonAnimation(WindowlessWebViewHost host)
    {
        _ = host.ExecuteScriptAsync(
            "document.documentElement.classList.toggle('rp-still',window.matchMedia&&window.matchMedia('(prefers-reduced-motion: reduce)').matches);");
    }

    /// <summary>Posts a card patch to the active host once its shell is ready; before that the next full render carries the state.</summary>
    private void PostCardPatch(string json)
    {
        if (_activeHost is not { } host || !_shellReadyNav.ContainsKey(host)) return;
        PostShellJson(host, json);
    }

    private static string EmptyStatePageHtml() =>
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>" + EmptyStateFragmentHtml() + "</body></html>";

    /// <summary>
    /// The page's side of the host bridge for the full document: lanreraBridge.post hands a message
    /// to the engine (invokeCSharpAction, or chrome.webview on WebView2) with the trust token the
    /// host last delivered (rpTrust); the body frame's link clicks come back as rpLink messages.
    /// </summary>
    internal const string FullPageBridgeJs =
        "(function(){\n" +
        "if(window.lanreraBridge)return;\n" +
        "var tk=null,B={};\n" +
        "B.post=function(o){try{\n" +
        "  if(o&&typeof o==='object'&&tk)o.tk=tk;\n" +
        "  var s=typeof o==='string'?o:JSON.stringify(o);\n" +
        "  if(window.invokeCSharpAction){window.invokeCSharpAction(s);return;}\n" +
        "  if(window.chrome&&window.chrome.webview){window.chrome.webview.postMessage(s);}\n" +
        "}catch(e){}};\n" +
        "B.deliver=function(d){try{\n" +
        "  var o=(typeof d==='string')?JSON.parse(d):d;\n" +
        "  if(o&&o.type==='rpTrust')tk=o.tk;\n" +
        "}catch(e){}};\n" +
        "try{if(window.chrome&&window.chrome.webview){\n" +
        "  window.chrome.webview.addEventListener('message',function(e){B.deliver(e.data);});\n" +
        "}}catch(e){}\n" +
        "window.lanreraBridge=B;\n" +
        // Page keys are bound only by the shell's keys verb, so the frame's keys stay with the app.
        "window.__lanreraRpKeys={key:function(){return false;},pane:function(){B.post({type:'rpPaneFocus'});},\n" +
        "  link:function(h){B.post({type:'rpLink',href:h});}};\n" +
        // The body frame takes the height of its document, so the page scrolls as one.
        "function fit(f){try{var d=f.contentDocument;if(d&&d.documentElement)f.style.height=d.documentElement.scrollHeight+'px';}catch(e){}}\n" +
        "document.addEventListener('DOMContentLoaded',function(){\n" +
        "  document.querySelectorAll('iframe.rp-main-frame').forEach(function(f){\n" +
        "    f.addEventListener('load',function(){fit(f);setTimeout(function(){fit(f);},400);\n" +
        "      try{new ResizeObserver(function(){fit(f);}).observe(f.contentDocument.documentElement);}catch(e){}});\n" +
        "    f.addEventListener('lanrera-docend',function(){fit(f);});});});\n" +
        "})();";

    /// <summary>The full document's own look: the parts' chips, cards and attachment rows in plain form.</summary>
    private const string FullPageCss =
        ":root{color-scheme:light dark}body{margin:0;padding:14px 18px;font:14px/1.45 'Pretendard',sans-serif}" +
        "svg{width:15px;height:15px;vertical-align:-2px;fill:currentColor}" +
        ".rp-subject{font-size:19px;font-weight:600;margin-bottom:8px}.rp-chips{display:flex;flex-wrap:wrap;gap:6px;margin-bottom:10px}" +
        ".rp-chip{display:inline-flex;gap:4px;align-items:center;padding:3px 10px;border-radius:12px;border:1px solid rgba(127,127,127,.35);background:none;color:inherit;font:inherit}" +
        ".rp-ask,.rp-chip-btn,.rp-att,button{cursor:pointer}" +
        ".rp-summary,.rp-banner{border:1px solid rgba(127,127,127,.3);border-radius:10px;padding:10px 12px;margin-bottom:10px}" +
        ".rp-skel i{display:block;height:10px;margin:7px 0;border-radius:5px;background:rgba(127,127,127,.2)}" +
        ".rp-main-frame{display:block;width:100%;border:0}" +
        ".rp-atts{margin-top:10px}.rp-att{display:flex;gap:8px;align-items:center;padding:6px 8px;border-radius:8px}" +
        ".rp-att:hover{background:rgba(127,127,127,.12)}.rp-att-size{opacity:.6}.rp-att-save{margin-left:auto;min-width:26px;min-height:22px;background:none;border:1px solid rgba(127,127,127,.35);border-radius:6px;color:inherit}" +
        ".rp-open-row{margin-top:10px}";

    /// <summary>
    /// The full document of the focused mail for the path without the shell: the head, AI summary,
    /// thread overview and proposal parts the shell would patch in, the mail's own document in a
    /// body frame (under its own script policy), then the attachment rows and the open row.
    /// </summary>
    private string SafeFocusedPageHtml(IMailRow focus)
    {
        var sb = new StringBuilder(16384);
        sb.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>").Append(FullPageCss)
          .Append("</style><script>").Append(FullPageBridgeJs).Append("</script></head><body>")
          .Append(HeadPartHtml(focus)).Append(SummaryPartHtml()).Append(HistoryPartHtml())
          .Append(BuildProposalBannersHtml(focus))
          .Append(ReadingPaneStrip.BodyFrameHtml(ReadingPaneStrip.EscapeSrcdoc(SafeBodyPageHtml(focus)), 0, 1));
        if (FocusRow() is { } row)
        {
            AppendAttachments(sb, row, AttachmentFetching(row));
            AppendOpenRow(sb, row, focusCard: true);
        }
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>The body document of a mail; a build failure shows the empty body.</summary>
    private static string SafeBodyPageHtml(IMailRow focus)
    {
        try
        {
            return MailBodyHtml.Build(focus);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[리딩펜/문서] 전체 문서 빌드 실패 mail={Mail}", LogPrivacy.MailTag(focus.Id));
            return MailBodyHtml.Empty();
        }
    }

    /// <summary>The open row under a card: open the mail in the detail view (hidden where the host hides it).</summary>
    private void AppendOpenRow(StringBuilder sb, ThreadRowViewModel r, bool focusCard)
    {
        if (HidesOpenDetail) return;
        var mid = JsonSerializer.Serialize(r.EmailId ?? string.Empty, ShellJson).Replace("\"", "&quot;");
        sb.Append("<div class=\"rp-open-row").Append(focusCard ? " rp-open-focus" : string.Empty).Append("\">")
          .Append("<button class=\"rp-open\" onclick=\"event.stopPropagation();lanreraBridge.post({type:'rpAction',action:'open',mid:")
          .Append(mid).Append("})\">")
          .Append(Html(L("reading.openDetail"))).Append("</button></div>");
    }

    /// <summary>The attachment rows of a card; each row opens or saves through an rpAttachment message.</summary>
    private static void AppendAttachments(StringBuilder sb, ThreadRowViewModel r, Func<int, bool>? fetching)
    {
        var atts = r.VisibleAttachments;
        if (atts.Count == 0) return;
        var mid = JsonSerializer.Serialize(r.EmailId ?? string.Empty, ShellJson).Replace("\"", "&quot;");
        sb.Append("<div class=\"rp-atts\">");
        for (int i = 0; i < atts.Count; i++)
        {
            var a = atts[i];
            var name = a.Filename ?? string.Empty;
            var symbol = ReadingPaneCardHtml.AttachmentSymbol(a.MimeType ?? string.Empty, name);
            var (head, tail) = ReadingPaneCardHtml.SplitMiddle(name);
            var idx = i.ToString(CultureInfo.InvariantCulture);
            var busy = fetching?.Invoke(i) == true;
            sb.Append("<div class=\"rp-att").Append(busy ? " rp-busy" : string.Empty).Append("\" data-idx=\"").Append(idx)
              .Append("\" onclick=\"lanreraBridge.post({type:'rpAttachment',action:'open',mid:").Append(mid).Append(",idx:").Append(idx).Append("})\">")
              .Append(IconLibrary.SymbolSvg(symbol, "rp-att-svg"))
              .Append("<span class=\"rp-att-name\"><span class=\"rp-att-h\">").Append(Html(head)).Append("</span><span class=\"rp-att-t\">").Append(Html(tail)).Append("</span></span>")
              .Append("<span class=\"rp-att-size\">").Append(Html(ReadingPaneCardHtml.AttachmentSizeText(a.DataLength, a.Size))).Append("</span>")
              .Append("<button class=\"rp-att-save\" onclick=\"event.stopPropagation();lanreraBridge.post({type:'rpAttachment',action:'save',mid:").Append(mid).Append(",idx:").Append(idx).Append("})\">")
              .Append(IconLibrary.SymbolSvg("arrow.down.circle", "rp-att-save-svg")).Append("</button></div>");
        }
        sb.Append("</div>");
    }

    /// <summary>Loads an expanded sibling's body, then refreshes the strip so its tail is written in.</summary>
    private async void EnsureSiblingTail(ThreadRowViewModel r)
    {
        if (_vm == null || r.IsFocused || TailPostedSet.Contains(r.EmailId)) return;
        try
        {
            if (r.NeedsBodyLoad) await _vm.EnsureBodyLoadedAsync(r);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[리딩펜/형제] 본문 로드 실패 mail={Mail}", LogPrivacy.MailTag(r.EmailId));
            return;
        }
        if (r.NeedsBodyLoad || _paneDetached) return;
        RefreshStripParts("형제 본문 도착");
    }

    /// <summary>A card was selected or unselected: the strip parts are rebuilt from the view model.</summary>
    private void OnCardSelectionChanged() =>
        Dispatcher.UIThread.Post(() => RefreshStripParts("카드 선택"));

    /// <summary>A row's flag changed: a short-delayed page refresh carries it (several rows collapse into one).</summary>
    private void OnRowFlagChanged(ThreadRowViewModel row) =>
        Dispatcher.UIThread.Post(() => ScheduleInflightPageRefresh("깃발"));

    /// <summary>Opens an attachment with the system's default app, from a temporary copy.</summary>
    private async Task OpenAttachmentAsync(EmailAttachmentEntity att, EmailEntity mail, Action onDone)
    {
        try
        {
            var resolved = await MailAttachments.ResolveBytesAsync(att, mail);
            if (resolved is not { } file) return;
            var dir = Path.Combine(Path.GetTempPath(), "Lanrera", "Attachments", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, Path.GetFileName(file.Name));
            await File.WriteAllBytesAsync(path, file.Bytes);
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (TopLevel.GetTopLevel(this) is { } top)
                    await top.Launcher.LaunchFileInfoAsync(new FileInfo(path));
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[리딩펜/첨부열기] 열기 실패 mail={Mail}", LogPrivacy.MailTag(mail.Id));
        }
        finally
        {
            Dispatcher.UIThread.Post(onDone);
        }
    }

    /// <summary>Saves an attachment where the user picks.</summary>
    private async Task SaveAttachmentAsync(EmailAttachmentEntity att, EmailEntity mail, Action onDone)
    {
        try
        {
            var resolved = await MailAttachments.ResolveBytesAsync(att, mail);
            if (resolved is not { } file) return;
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (TopLevel.GetTopLevel(this) is not { } top) return;
                var target = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    SuggestedFileName = file.Name,
                });
                if (target == null) return;
                await using var stream = await target.OpenWriteAsync();
                await stream.WriteAsync(file.Bytes);
            });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[리딩펜/첨부저장] 저장 실패 mail={Mail}", LogPrivacy.MailTag(mail.Id));
        }
        finally
        {
            Dispatcher.UIThread.Post(onDone);
        }
    }
}

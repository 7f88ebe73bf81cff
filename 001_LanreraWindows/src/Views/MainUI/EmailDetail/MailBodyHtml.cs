/*
 * Turns a stored mail into the HTML document the WebView shows, or into a placeholder when there
 * is nothing to show. Build picks the body in this order: the decoded Content bytes, then the IMAP
 * HTML, then the plain text. It normalizes that body and turns it back into escaped plain text
 * when normalization leaves nothing meaningful. It then maps inline attachments to cid keys within
 * a byte budget and renders through EmailHtmlRenderer. AssembleDocument adds a nonce-based CSP and
 * two nonce-tagged scripts. WithoutInlineImages sets a static flag that BuildInlineAttachmentMap
 * reads, so builds run inside its callback get an empty cid map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Lanrera.Windows.EmailControl.Html;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// 메일 본문을 WebView 표시용 HTML 문서로 조립한다 — cid 인라인 이미지 임베드, CSP, 프레임 브리지·다크 대비 스크립트.
/// </summary>
internal static class MailBodyHtml
{
    /// <summary>cid:→data-URI 임베드 총예산.</summary>
    private const int InlineEmbedBudgetBytes = 900_000;

    /// <summary><see cref="WithoutInlineImages{T}"/> 실행 중에는 인라인 이미지를 임베드하지 않는다.</summary>
    private static bool _suppressInlineEmbed;

    /// <summary>다크 모드에서 배경과 대비가 낮은 글자색을 보정하는 스크립트 본체.</summary>
    private const string DarkContrastFixJsBody =
        "(function(){\n"
        + "  try {\n"
        + "    if (!window.matchMedia || !window.matchMedia('(prefers-color-scheme: dark)').matches) return;\n"
        + "    if (!document.body) return;\n"
        + "    var MAX = 6000, THRESHOLD = 3.0, FALLBACK = [38,38,38];\n"
        + "    function parseColor(s){\n"
        + "      if(!s) return null;\n"
        + "      var m = s.match(/rgba?\\(([^)]+)\\)/i);\n"
        + "      if(!m) return null;\n"
        + "      var p = m[1].split(',').map(function(x){return parseFloat(x);});\n"
        + "      if(p.length<3 || isNaN(p[0])) return null;\n"
        + "      return [p[0],p[1],p[2], p.length>3 ? p[3] : 1];\n"
        + "    }\n"
        + "    function relLum(r,g,b){\n"
        + "      function c(v){ v/=255; return v<=0.03928 ? v/12.92 : Math.pow((v+0.055)/1.055,2.4); }\n"
        + "      return 0.2126*c(r)+0.7152*c(g)+0.0722*c(b);\n"
        + "    }\n"
        + "    function contrast(l1,l2){ var a=Math.max(l1,l2), b=Math.min(l1,l2); return (a+0.05)/(b+0.05); }\n"
        + "    function effBg(el){\n"
        + "      var node = el;\n"
        + "      while(node && node.nodeType===1){\n"
        + "        var st = getComputedStyle(node);\n"
        + "        if(st.backgroundImage && st.backgroundImage !== 'none') return null;\n"
        + "        var bc = parseColor(st.backgroundColor);\n"
        + "        if(bc && bc[3] > 0.1) return [bc[0],bc[1],bc[2]];\n"
        + "        node = node.parentElement;\n"
        + "      }\n"
        + "      return FALLBACK;\n"
        + "    }\n"
        + "    function rgbToHsl(r,g,b){\n"
        + "      r/=255;g/=255;b/=255;\n"
        + "      var mx=Math.max(r,g,b), mn=Math.min(r,g,b), h, s, l=(mx+mn)/2;\n"
        + "      if(mx===mn){ h=0; s=0; }\n"
        + "      else{ var d=mx-mn; s = l>0.5 ? d/(2-mx-mn) : d/(mx+mn);\n"
        + "        if(mx===r) h=(g-b)/d+(g<b?6:0);\n"
        + "        else if(mx===g) h=(b-r)/d+2;\n"
        + "        else h=(r-g)/d+4;\n"
        + "        h/=6;\n"
        + "      }\n"
        + "      return [h,s,l];\n"
        + "    }\n"
        + "    function hslToRgb(h,s,l){\n"
        + "      function f(p,q,t){ if(t<0)t+=1; if(t>1)t-=1;\n"
        + "        if(t<1/6)return p+(q-p)*6*t; if(t<1/2)return q;\n"
        + "        if(t<2/3)return p+(q-p)*(2/3-t)*6; return p; }\n"
        + "      var r,g,b;\n"
        + "      if(s===0){ r=g=b=l; }\n"
        + "      else{ var q=l<0.5?l*(1+s):l+s-l*s, p=2*l-q;\n"
        + "        r=f(p,q,h+1/3); g=f(p,q,h); b=f(p,q,h-1/3); }\n"
        + "      return [Math.round(r*255),Math.round(g*255),Math.round(b*255)];\n"
        + "    }\n"
        + "    function hasOwnText(el){\n"
        + "      for(var i=0;i<el.childNodes.length;i++){\n"
        + "        var n=el.childNodes[i];\n"
        + "        if(n.nodeType===3 && n.nodeValue && n.nodeValue.trim().length>0) return true;\n"
        + "      }\n"
        + "      return false;\n"
        + "    }\n"
        + "    var all = document.body.querySelectorAll('*');\n"
        + "    var count = Math.min(all.length, MAX);\n"
        + "    for(var i=0;i<count;i++){\n"
        + "      var el = all[i];\n"
        + "      if(el.hasAttribute('data-lanrera-cf')) continue;\n"
        + "      if(!hasOwnText(el)) continue;\n"
        + "      var cs = getComputedStyle(el);\n"
        + "      if(cs.visibility==='hidden' || cs.display==='none') continue;\n"
        + "      var fg = parseColor(cs.color);\n"
        + "      if(!fg) continue;\n"
        + "      var bg = effBg(el);\n"
        + "      if(!bg) continue;\n"
        + "      var lb = relLum(bg[0],bg[1],bg[2]);\n"
        + "      var cr = contrast(relLum(fg[0],fg[1],fg[2]), lb);\n"
        + "      if(cr >= THRESHOLD) continue;\n"
        + "      var bgDark = lb < 0.35;\n"
        + "      var hsl = rgbToHsl(fg[0],fg[1],fg[2]);\n"
        + "      var target;\n"
        + "      if(hsl[1] < 0.18){\n"
        + "        target = bgDark ? [232,232,236] : [26,26,26];\n"
        + "      } else {\n"
        + "        target = hslToRgb(hsl[0], Math.max(hsl[1],0.45), bgDark ? 0.74 : 0.32);\n"
        + "        if(contrast(relLum(target[0],target[1],target[2]), lb) < THRESHOLD){\n"
        + "          target = bgDark ? [232,232,236] : [26,26,26];\n"
        + "        }\n"
        + "      }\n"
        + "      el.style.setProperty('color','rgb('+target[0]+','+target[1]+','+target[2]+')','important');\n"
        + "      el.setAttribute('data-lanrera-cf','1');\n"
        + "    }\n"
        + "  } catch(e){ /* never break rendering */ }\n"
        + "})();";

    /// <summary>스크립트를 전혀 허용하지 않는 CSP.</summary>
    internal const string NoScriptCsp = "script-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-src 'none'";

    /// <summary>
    /// The flag is reset in finally, so an exception thrown by build does not leave inline
    /// embedding switched off for later builds.
    /// </summary>
    public static T WithoutInlineImages<T>(Func<T> build)
    {
        _suppressInlineEmbed = true;
        try { return build(); }
        finally { _suppressInlineEmbed = false; }
    }

    /// <summary>
    /// 본문의 cid: 참조 중 인라인 맵으로 해석되지 않는 것을 건수와 가명으로 로그에 남긴다(진단용).
    /// <c>user@host</c> 꼴 참조는 '@' 앞부분으로도 찾아 본다.</summary>
    private static void LogInlineCidResolution(
        EmailEntity email,
        string html,
        Dictionary<string, Lanrera.Windows.EmailControl.Html.InlineImageResource> map)
    {
        // Any failure here is swallowed, so this diagnostic logging can never stop Build from
        // producing a document.
        try
        {
            // Each reference is group 1 of InlineCidRefRegex with angle brackets trimmed and
            // lowercased. Empty results are dropped and duplicates removed by ordinal comparison.
            // For example, "cid:<Img1@x>" captures "<Img1@x" because '>' ends the match, and that
            // becomes "img1@x".
            var refs = InlineCidRefRegex.Matches(html)
                .Select(m => m.Groups[1].Value.Trim('<', '>').ToLowerInvariant()).Where(s => s.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // When the body has no cid references and there are no inline resources, there is
            // nothing to report.
            if (refs.Count == 0 && map.Count == 0) return;
            // A reference counts as unresolved when neither it nor "cid:"+it is a map key. If '@'
            // appears after position 0, the part before '@' is also tried. For "img1@x" the keys
            // tried are "img1@x", "cid:img1@x" and "img1". When '@' is absent (at = -1) or first
            // (at = 0), only the first two keys are tried.
            var bad = refs.Where(cid => !map.ContainsKey(cid) && !map.ContainsKey("cid:" + cid) &&
                (cid.IndexOf('@') is var at && (at <= 0 || !map.ContainsKey(cid.Substring(0, at))))).ToList();
            // At most the first 8 unresolved references are listed, and each is passed through
            // LogPrivacy.Pseudonym rather than logged as written.
            var badTags = bad.Count == 0 ? "" : string.Join(",", bad.Take(8).Select(LogPrivacy.Pseudonym));
            // When every reference resolves, the log goes at Debug level with the raw mail id.
            // Unresolved references are logged at Information level with the id passed through
            // LogPrivacy.MailTag.
            if (bad.Count == 0) Serilog.Log.Debug(
                "[리딩펜/인라인] cid 해석 mail={Mail} 맵={MapN}건 본문cid참조={RefN}건 미해석=0건",
                email.Id, map.Count, refs.Count);
            else Serilog.Log.Information(
                "[리딩펜/인라인] cid 해석 mail={Mail} 맵={MapN}건 본문cid참조={RefN}건 미해석={BadN}건 {Bad}",
                LogPrivacy.MailTag(email.Id), map.Count, refs.Count, bad.Count, badTags);
        }
        catch { }
    }

    /// <summary>본문의 cid: 참조 추출(대소문자 무시).</summary>
    internal static readonly Regex InlineCidRefRegex = new(
        "cid:([^\"'\\s>)]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any row that is not an EmailEntity, including null, gets the empty-body notice.
    /// </summary>
    public static string Build(IMailRow? row)
    {
        if (row is not EmailEntity email) return Empty();
        return Build(email);
    }

    public static string Build(EmailEntity email)
    {
        // Guards direct callers that pass null; the IMailRow overload never passes null here.
        if (email == null) return Empty();

        string? rawHtml = null;
        // The trimmed plain body serves as the fallback at several later steps. It is empty when
        // Body or its plain text is missing.
        var plainBody = (email.Body?.ImapPlainBody ?? string.Empty).Trim();

        // 원본 HTML: Content → ImapHtmlBody
        var content = email.Body?.Content;
        // The Content bytes count as HTML only if the decoded text is non-empty and
        // HtmlHasMeaningfulBody accepts it. Otherwise the IMAP HTML is tried next.
        if (content is { Length: > 0 })
        {
            var htmlCandidate = DecodeBodyContent(content).Trim();
            if (htmlCandidate.Length > 0 && HtmlSanitizerUtil.HtmlHasMeaningfulBody(htmlCandidate))
                rawHtml = htmlCandidate;
        }

        // Unlike Content, the IMAP HTML is accepted once it is non-empty after trimming, without
        // the meaningful-body check.
        if (string.IsNullOrEmpty(rawHtml))
        {
            var imapHtml = email.Body?.ImapHtmlBody;
            if (!string.IsNullOrEmpty(imapHtml))
            {
                var candidate = imapHtml.Trim();
                if (candidate.Length > 0) rawHtml = candidate;
            }
        }

        // HTML 원본이 없으면 text 원본 → 폴백
        if (string.IsNullOrEmpty(rawHtml) && plainBody.Length > 0)
        {
            // Plain text that already contains tags is used as HTML unchanged. Other text is
            // escaped, then linkified, and wrapped in a lanrera-plain div, which PlainBodyCss
            // styles to keep its line breaks.
            rawHtml = HtmlSanitizerUtil.ContainsHtmlTags(plainBody)
                ? plainBody
                : "<div class=\"lanrera-plain\">" + HtmlSanitizerUtil.LinkifyUrls(HtmlSanitizerUtil.EscapeHtml(plainBody)) + "</div>";
        }

        // At this point none of the three sources produced anything. A body that has not been
        // downloaded yet shows the spinner, and any other body shows the empty notice.
        if (string.IsNullOrEmpty(rawHtml))
        {
            // 본문을 아직 받지 않은 메일은 로딩 화면, 그 밖에는 빈 본문 안내.
            return EmailBodyEntity.NeedsBodyLoad(email.Body) ? Loading() : Empty();
        }

        // Every later check and the renderer work on this normalized HTML, not on the raw source.
        var normalized = HtmlSanitizerUtil.NormalizeIncomingHtml(rawHtml);

        // 정규화 결과가 비어 있는데 text 원본이 있으면 → text까지 다시 조립
        if (!HtmlSanitizerUtil.HtmlHasMeaningfulBody(normalized) && plainBody.Length > 0)
        {
            // Normalization emptied the HTML but a plain body exists, so the plain body replaces
            // it in the same escaped and linkified wrapper.
            normalized = "<div class=\"lanrera-plain\">" + HtmlSanitizerUtil.LinkifyUrls(HtmlSanitizerUtil.EscapeHtml(plainBody)) + "</div>";
        }
        else if (!HtmlSanitizerUtil.HtmlHasMeaningfulBody(normalized))
        {
            // HTML에서 텍스트라도 뽑아 평문으로 보이고, 그것도 없으면 빈 본문으로 기록한다.
            var extractedText = HtmlSanitizerUtil.ExtractPlainTextFromHtml(normalized);
            // Without a plain body, text pulled out of the normalized HTML becomes the fallback.
            // The normalized HTML itself is kept only when even that text is empty.
            if (extractedText.Length > 0)
            {
                normalized = "<div class=\"lanrera-plain\">" + HtmlSanitizerUtil.LinkifyUrls(HtmlSanitizerUtil.EscapeHtml(extractedText)) + "</div>";
            }
            else
            {
                // Reporting the empty body is best effort. A failure logs only the exception type
                // name, and rendering goes on with the empty normalized HTML.
                try { AppStatus.Sensors.EmailParseSensor.EmptyBody(email.Id, email.AccountEmail); }
                catch (Exception ex) { Serilog.Log.Debug("[MailBodyHtml] 빈 본문 기록 실패 code={Code}", ex.GetType().Name); }
            }
        }

        // inline cid → data-URI 맵
        var cidMap = BuildInlineAttachmentMap(email);

        // Resolution is logged against the normalized HTML, which is the same string the renderer
        // receives, so the counts match what is rendered.
        LogInlineCidResolution(email, normalized, cidMap);
        // The viewer render context carries the cid map for inline images and PlainBodyCss for the
        // lanrera-plain wrapper.
        var processed = Lanrera.Windows.EmailControl.Html.EmailHtmlRenderer.Render(normalized,
            Lanrera.Windows.EmailControl.Html.RenderContext.Viewer(cidMap, PlainBodyCss));

        // Bottom padding of 24 is injected only when the render result is a full HTML document;
        // fragments are passed on unchanged.
        if (HtmlDocumentBuilder.IsFullHtmlDocument(processed))
        {
            processed = HtmlDocumentBuilder.InjectBottomPaddingCss(processed, 24);
        }

        // The CSP and scripts must go in last, because their nonce is derived from this final
        // rendered text.
        return AssembleDocument(processed);
    }

    /// <summary>The viewer's style for a plain-text body: its line breaks and runs of spaces are kept, long lines still wrap.</summary>
    internal const string PlainBodyCss = ".lanrera-plain{white-space:pre-wrap;overflow-wrap:anywhere}";

    /// <summary>
    /// 렌더 결과 문서의 맨 앞(doctype이 있으면 그 뒤)에 nonce CSP, 프레임 브리지, 다크 대비 스크립트를 끼워 넣는다.
    /// nonce는 <paramref name="processed"/> 내용에서 만들므로 이미 <c>EmailHtmlRenderer.Render</c> 결과여야 한다.
    /// </summary>
    private static string AssembleDocument(string processed)
    {
        // The nonce is computed before the trailer is inserted, from the rendered text alone. The
        // same rendered text therefore gets the same nonce for the life of the process.
        var nonce = NonceFor(processed);
        // The contrast script acts only when prefers-color-scheme is dark. It checks up to 6000
        // elements that have their own text, against the nearest background with alpha above 0.1,
        // and skips background images. The fallback background is 38,38,38. When contrast is below
        // 3.0 it recolors the text and marks it data-lanrera-cf. For example, black text on the
        // fallback has luminance 0 against about 0.019, giving a contrast of about 1.39. Its
        // saturation is below 0.18 and the background is dark, so the text becomes 232,232,236.
        var trailer =
            "<meta http-equiv=\"Content-Security-Policy\" content=\"" + BodyCsp(nonce) + "\">" +
            FrameBridgeHtml(nonce) +
            DarkContrastRunnerHtml(nonce);
        // The trailer goes right after a leading doctype so the doctype stays first. For
        // "<!DOCTYPE html><html>…" the match length is 15, so the insertion is at index 15.
        // Without a doctype it goes at index 0.
        var m = LeadingDoctype.Match(processed);
        return processed.Insert(m.Success ? m.Length : 0, trailer);
    }

    /// <summary>문서 내용을 프로세스 수명 무작위 키로 HMAC한 nonce(앞 16바이트, 소문자 hex).</summary>
    internal static string NonceFor(string document)
    {
        // HMAC-SHA256 gives 32 bytes. Taking the first 16 yields 32 hex characters, lowercased to
        // form the nonce.
        return Convert.ToHexString(
            System.Security.Cryptography.HMACSHA256.HashData(NonceKey, System.Text.Encoding.UTF8.GetBytes(document)),
            0, 16).ToLowerInvariant();
    }

    /// <summary>
    /// Scripts run only when they carry this nonce; the other directives are the same as in
    /// NoScriptCsp.
    /// </summary>
    internal static string BodyCsp(string nonce)
        => "script-src 'nonce-" + nonce + "'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-src 'none'";

    /// <summary>위생 처리한 HTML에 스크립트 금지 CSP를 끼운 읽기 전용 문서.</summary>
    internal static string ReadOnlyDocument(string? html)
        => WithNoScriptCsp(HtmlSanitizerUtil.Sanitize(html ?? string.Empty));

    /// <summary>문서 맨 앞(doctype이 있으면 그 뒤)에 스크립트 금지 CSP만 끼워 넣는다.</summary>
    internal static string WithNoScriptCsp(string document)
    {
        // A null document becomes an empty string, so the result is then just the CSP meta tag.
        var doc = document ?? string.Empty;
        var m = LeadingDoctype.Match(doc);
        // This uses the same directives as NoScriptCsp, so no script in the document can run.
        return doc.Insert(m.Success ? m.Length : 0,
            "<meta http-equiv=\"Content-Security-Policy\" content=\""
            + "script-src 'none'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-src 'none'"
            + "\">");
    }

    /// <summary>
    /// Beyond the wheel and link handling, the framed flag makes a style rule hide vertical
    /// overflow in the frame. docend fires a lanrera-docend event on the frame element once the DOM
    /// is ready. keydown passes the parent a descriptor that includes an IME flag (isComposing or
    /// keyCode 229) and an edit flag for input, textarea, select or contentEditable targets. The
    /// default key action is cancelled only when K.key returns a truthy value.
    /// </summary>
    private static string FrameBridgeHtml(string nonce)
    {
        // The frame bridge does nothing in a top-level window. In a frame it forwards vertical
        // wheel scrolling to the enclosing .rp-sec section or the parent, converting line mode ×16
        // and page mode × the parent height (800 if that is unreachable), and forwards keys,
        // pointer-down and trusted link clicks to the parent's __lanreraRpKeys handlers.
        return "<style>html[data-lanrera-framed],html[data-lanrera-framed] body{overflow-y:hidden!important;}</style>"
            + "<script nonce='" + nonce + "'>"
            + "(function(){"
            + "if(window.parent===window)return;"
            + "try{document.documentElement.setAttribute('data-lanrera-framed','1');}catch(e){}"
            + "window.__lanreraWheel=1;"
            + "function outer(){try{var fe=window.frameElement;var s=fe&&fe.closest?fe.closest('.rp-sec'):null;return s||window.parent;}catch(e){return null;}}"
            + "window.addEventListener('wheel',function(e){"
            + "if(e.shiftKey)return;"
            + "if(Math.abs(e.deltaX)>Math.abs(e.deltaY))return;"
            + "var dy=e.deltaY;"
            + "if(e.deltaMode===1)dy*=16;"
            + "else if(e.deltaMode===2){try{dy*=window.parent.innerHeight;}catch(x){dy*=800;}}"
            + "var o=outer();if(!o)return;"
            + "try{o.scrollBy(0,dy);}catch(x){return;}"
            + "e.preventDefault();"
            + "},{passive:false,capture:true});"
            + "function docend(){try{var fe=window.frameElement;if(fe)fe.dispatchEvent(new CustomEvent('lanrera-docend'));}catch(e){}}"
            + "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',docend);else docend();"
            + "function rk(){try{return window.parent.__lanreraRpKeys||null;}catch(e){return null;}}"
            + "function ed(t){try{while(t&&t.nodeType!==1)t=t.parentNode;if(!t)return false;"
            + "var g=t.tagName;return g==='INPUT'||g==='TEXTAREA'||g==='SELECT'||!!t.isContentEditable;}catch(e){return false;}}"
            + "window.addEventListener('keydown',function(e){var K=rk();if(!K)return;"
            + "if(K.key({code:e.code,key:e.key,shift:e.shiftKey,ctrl:e.ctrlKey,alt:e.altKey,meta:e.metaKey,rep:e.repeat,ime:e.isComposing||e.keyCode===229,edit:ed(e.target)}))e.preventDefault();"
            + "},true);"
            + "window.addEventListener('pointerdown',function(e){var K=rk();if(K&&e.isPrimary!==false)K.pane();},true);"
            // 사용자의 링크 클릭은 부모 쪽(K.link)으로 넘긴다.
            + "window.addEventListener('click',function(e){"
            + "if(!e.isTrusted)return;"
            + "var K=rk();if(!K||!K.link)return;"
            + "try{var t=e.target;while(t&&t.nodeType!==1)t=t.parentNode;"
            + "var a=t&&t.closest?t.closest('a[href],area[href]'):null;if(!a)return;"
            // 문서 내부 fragment(#id)는 네이티브 이동에 맡긴다.
            + "if((a.getAttribute('href')||'').charAt(0)==='#')return;"
            + "e.preventDefault();"
            + "K.link(a.href);"
            + "}catch(x){}"
            + "},true);"
            + "})();"
            + "</script>";
    }

    /// <summary>다크 대비 보정 스크립트를 실행하는 러너. <c>window.__lanreraCFRerun</c>으로 보정을 되돌린 뒤 다시 돌릴 수 있다.</summary>
    private static string DarkContrastRunnerHtml(string nonce)
    {
        // 다크 모드 대비 보정 — 문서 준비 시, load 시, 350ms 뒤에 실행한다.
        return "<script nonce='" + nonce + "'>"
            + "(function(){function __lanreraCF(){" + DarkContrastFixJsBody + "}"
            + "function run(){try{__lanreraCF();}catch(e){}}"
            + "function undo(){try{var ns=document.querySelectorAll('[data-lanrera-cf]');"
            + "for(var i=0;i<ns.length;i++){ns[i].style.removeProperty('color');ns[i].removeAttribute('data-lanrera-cf');}"
            + "}catch(e){}}"
            + "window.__lanreraCFRerun=function(){undo();run();};"
            + "if(document.readyState==='loading'){document.addEventListener('DOMContentLoaded',run);}else{run();}"
            + "window.addEventListener('load',run);setTimeout(run,350);"
            + "})();"
            + "</script>";
    }

    // ── inline 첨부파일 data-URI 맵 ───────────────────────────────

    private static Dictionary<string, Lanrera.Windows.EmailControl.Html.InlineImageResource> BuildInlineAttachmentMap(EmailEntity email)
    {
        // Keys are compared ordinally, so they match only when the case is identical. The map
        // stays empty when embedding is suppressed or the body has no attachments.
        var cidMap = new Dictionary<string, Lanrera.Windows.EmailControl.Html.InlineImageResource>(StringComparer.Ordinal);
        if (_suppressInlineEmbed) return cidMap;
        var attachments = email.Body?.Attachments;
        if (attachments == null) return cidMap;

        // The budget is spent greedily in attachment order. With 500,000- and 450,000-byte images,
        // the first leaves 400,000 and the second is skipped with a warning. A later 300,000-byte
        // image still fits.
        var remaining = InlineEmbedBudgetBytes;
        foreach (var att in attachments)
        {
            if (!att.IsInline) continue;
            var bytes = att.Data;
            // Attachments with no data are skipped before the budget check, so they use none of
            // the budget.
            if (bytes == null || bytes.Length == 0) continue;
            if (bytes.Length > remaining)
            {
                Serilog.Log.Warning(
                    "[리딩펜/인라인] 임베드 예산 초과 — 이 이미지는 임베드하지 않는다 mail={Mail} 파일={File} 크기={Size} 잔여={Left}",
                    LogPrivacy.MailTag(email.Id), Lanrera.Windows.WorkflowEngine.Core.AiObservation.FileTag(att.Filename), bytes.Length, remaining);
                continue;
            }
            remaining -= bytes.Length;
            // An attachment with no MIME type is embedded as image/png.
            var mime = string.IsNullOrEmpty(att.MimeType) ? "image/png" : att.MimeType;

            // The canonical key is stored on the resource, while every key from MatchingKeys maps
            // to the same resource. When two attachments share a key, the later one replaces the
            // earlier entry, yet both have been charged to the budget.
            var normalizedContentId = InlineCidResolver.CanonicalKey(att.ContentID, att.Filename, false, true);
            var matchKeys = InlineCidResolver.MatchingKeys(att.ContentID, att.Filename, att.LocalPath);
            var resource = new Lanrera.Windows.EmailControl.Html.InlineImageResource(bytes, mime, normalizedContentId);
            foreach (var key in matchKeys)
                cidMap[key] = resource;
        }
        return cidMap;
    }

    /// <summary>
    /// The encodings are tried in order and the first one that does not throw is returned. If all
    /// of them and the final UTF-8 retry throw, the result is an empty string, and Build then moves
    /// on to the IMAP HTML.
    /// </summary>
    private static string DecodeBodyContent(byte[] data)
    {
        foreach (var encoding in new[]
        {
            System.Text.Encoding.UTF8,
            System.Text.Encoding.Unicode,
            System.Text.Encoding.Latin1,
        })
        {
            try { return encoding.GetString(data); }
            catch { continue; }
        }

        try { return System.Text.Encoding.UTF8.GetString(data); }
        catch { return string.Empty; }
    }

    /// <summary>
    /// The localized notice is HTML-encoded before it is interpolated into the markup.
    /// </summary>
    public static string Empty()
    {
        // 문서 톤은 color-scheme으로 시스템 라이트/다크를 따른다.
        var escaped = WebUtility.HtmlEncode(AppCopy.L("reading.noBody"));
        // The color-scheme meta lets the WebView render this page light or dark to match the
        // system.
        return $"<html><head><meta name='color-scheme' content='light dark'></head>"
             + "<body style='color:#6B6B70;font-family:Pretendard,sans-serif;text-align:center;padding:44px 20px;margin:0'>"
             + $"<div>{escaped}</div></body></html>";
    }

    /// <summary>본문을 아직 받지 않은 메일의 자리표시 — 회색 스피너와 안내 문구, color-scheme으로 라이트/다크를 따른다.</summary>
    public static string Loading()
    {
        // The localized text is encoded just as in Empty. The spinner is a rotating bordered
        // circle whose grey top edge is more opaque than the rest.
        var escaped = WebUtility.HtmlEncode(AppCopy.L("sync.bodyDownloading"));
        return "<html><head><meta name='color-scheme' content='light dark'>"
             + "<style>@keyframes owluspin{to{transform:rotate(360deg)}}"
             + ".lanrera-sp{width:22px;height:22px;margin:0 auto 12px;border-radius:50%;"
             + "border:2.5px solid rgba(128,128,128,.25);border-top-color:rgba(128,128,128,.85);"
             + "animation:owluspin .8s linear infinite}</style></head>"
             + "<body style='color:#6B6B70;font-family:Pretendard,sans-serif;text-align:center;padding:44px 20px;margin:0'>"
             + $"<div class='lanrera-sp'></div><div>{escaped}</div></body></html>";
    }

    // 문두의 `<!doctype …>` — CSP/스크립트 삽입 기준점.
    private static readonly Regex LeadingDoctype = new(
        @"^\s*<!doctype[^<>]*>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // nonce용 HMAC 키 — 프로세스 수명 동안 쓰는 무작위 값.
    private static readonly byte[] NonceKey = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// Fragment-strip contract: the C# emit surface mirroring
/// Resources/ReadingPane/strip.js — the stable root part slots, the body iframe / lazy-sibling
/// frame wire HTML, and the bridge message builders (show/patch/height, trust, clear, scroll,
/// keys). Pure builders; the host (<see cref="ReadingPaneStripPage"/>)
/// owns view state and message ordering.
/// </summary>
public static class ReadingPaneStrip
{
    /// <summary>Stable part contract — mirrors parts.head/summary/banners/body/attachments.</summary>
    public const string PartHead = "head";
    public const string PartSummary = "summary";
    /// <summary>Collapsed same-sender folded-history footer (AppKit historySummaryView) — append-only
    /// under parts.history; parts.head/.summary stay frozen.</summary>
    public const string PartHistory = "history";
    /// <summary>Always-present sibling container that strip.js renders every message card into.
    /// Additive; the parts.* contract (head/summary/banners/body/attachments) stays frozen.</summary>
    public const string PartCards = "cards";
    public const string PartBanners = "banners";
    public const string PartBody = "body";
    public const string PartAttachments = "attachments";

    public const string DirDown = "down";
    public const string DirUp = "up";
    public const string DirNone = "none";

    /// <summary>Body frame sandbox — scripts on are load-bearing: the frame's printScale /
    /// viewport-clamp / dark-scrollbar script arrives inside the same document.</summary>
    public const string BodyFrameSandbox = "allow-same-origin allow-scripts";

    /// <summary>Wraps a part's markup in its stable <c>data-part</c> div (the root slots mirror
    /// Resources/ReadingPane/strip.js).</summary>
    public static string Part(string name, string html) =>
        "<div data-part=\"" + name + "\">" + html + "</div>";

    /// <summary>The slot token for a fillable part: its name between U+E000 delimiters (a
    /// private-use character that cannot occur in sanitized card HTML).</summary>
    public static string Slot(string name) => "\uE000" + name + "\uE000";

    /// <summary>Substitutes the template's banners/body/attachments tokens with the given
    /// part markup (each wrapped in its stable data-part div). Tokens absent from the template
    /// contribute nothing.</summary>
    public static string FillSlots(string template, IReadOnlyDictionary<string, string> parts)
    {
        var html = template;
        // Only these three parts are filled; head, summary, history and cards tokens are left in
        // the template untouched.
        foreach (var name in new[] { PartBanners, PartBody, PartAttachments })
        {
            var token = Slot(name);
            // Absent tokens are skipped, while a present token with no dictionary entry is still
            // replaced by an empty part div, so the slot exists for later patches.
            if (!html.Contains(token, StringComparison.Ordinal)) continue;
            html = html.Replace(token, Part(name, parts.TryGetValue(name, out var content) ? content : string.Empty), StringComparison.Ordinal);
        }
        return html;
    }

    /// <summary>Wraps a part's content in the indent column (choreography slide target).</summary>
    public static string SectionInner(string html) => "<div class=\"rp-sec-in\">" + html + "</div>";

    /// <summary>Escapes a document for embedding in a srcdoc attribute.</summary>
    public static string EscapeSrcdoc(string doc) =>
        doc.Replace("&", "&amp;").Replace("\"", "&quot;");

    /// <summary>The body frame wire markup — style.height carries the per-row height
    /// token (body-frame.js reads style.height).</summary>
    public static string BodyFrameHtml(string escapedSrcdoc, int rk, double height) =>
        "<div class=\"rp-body\"><iframe id=\"rp-body-frame\" class=\"rp-main-frame\" sandbox=\"" + BodyFrameSandbox +
        "\" data-rk=\"" + rk.ToString(CultureInfo.InvariantCulture) + "\" style=\"height:" +
        Math.Max(1, Math.Round(height)).ToString(CultureInfo.InvariantCulture) + "px\" srcdoc=\"" + escapedSrcdoc + "\"></iframe></div>";

    /// <summary>A lazy measurement sibling frame for an expanded message card; once loaded it is
    /// handed to <c>lanreraRpCard.frame</c>, which measures it and relays its height.</summary>
    public static string SiblingFrameHtml(string escapedSrcdoc) =>
        "<iframe class=\"rp-sib-frame\" sandbox=\"" + BodyFrameSandbox +
        "\" onload=\"window.lanreraRpCard&&lanreraRpCard.frame(this)\" srcdoc=\"" + escapedSrcdoc + "\"></iframe>";

    /// <summary>
    /// Relaxed escaping keeps HTML characters such as '&lt;' and '&amp;' literal in the JSON, which
    /// holds because the result is posted as a message rather than inlined into a script block.
    /// </summary>
    private static string Str(string s) => JsonSerializer.Serialize(s ?? string.Empty, Json);

    /// <summary>
    /// Example: 240.456 becomes 240.46 and 240.0 becomes 240, with '.' as separator in every
    /// culture.
    /// </summary>
    private static string Num(double d) => d.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>The full-reload showThread message.</summary>
    public static string ShowJson(ulong seq, string key, string dir, string accent, string html) =>
        "{\"type\":\"rpStrip\",\"op\":\"show\",\"seq\":" + seq.ToString(CultureInfo.InvariantCulture) +
        ",\"key\":" + Str(key) + ",\"dir\":" + Str(dir) + ",\"accent\":" + Str(accent) + ",\"html\":" + Str(html) + "}";

    /// <summary>The updateMessage patch message for one named part.</summary>
    public static string PatchJson(string key, string part, string html) =>
        "{\"type\":\"rpStrip\",\"op\":\"patch\",\"key\":" + Str(key) + ",\"part\":" + Str(part) + ",\"html\":" + Str(html) + "}";

    /// <summary>The messageHeight token message (exposed so the parent-side wire shape can be
    /// asserted).</summary>
    public static string HeightJson(string key, int rk, double height) =>
        "{\"type\":\"rpStrip\",\"op\":\"height\",\"key\":" + Str(key) + ",\"rk\":" + rk.ToString(CultureInfo.InvariantCulture) +
        ",\"h\":" + Num(height) + "}";

    /// <summary>The clearStrip message — reset with the accent hold.</summary>
    public static string ClearJson(ulong seq, string accent, string html) =>
        "{\"type\":\"rpStrip\",\"op\":\"clear\",\"seq\":" + seq.ToString(CultureInfo.InvariantCulture) +
        ",\"accent\":" + Str(accent) + ",\"html\":" + Str(html) + "}";

    /// <summary>The trust-toggle relay verb (rpTrust) from a banner button click.</summary>
    public static string TrustJson(string token) =>
        "{\"type\":\"rpTrust\",\"tk\":" + Str(token) + "}";

    /// <summary>The cross-message scroll verb: −1 for the card above, 1 for the card below.</summary>
    public static string ScrollJson(int dir) =>
        "{\"type\":\"rpStrip\",\"op\":\"scroll\",\"dir\":" + (dir < 0 ? "-1" : "1") + "}";

    /// <summary>Binds or releases the bare page keys (strip.js keys verb): while bound, card.js claims
    /// ←/→/Enter/Esc/Delete/Ctrl+D and relays each as a bridge verb; off leaves them to every
    /// native owner (compose text boxes, settings, sheets).</summary>
    public static string KeysJson(bool on, bool chords = false) =>
        // chords (default false) also binds the action letters (ReadingPageKey union).
        "{\"type\":\"rpStrip\",\"op\":\"keys\",\"on\":" + (on ? "true" : "false") +
        ",\"chords\":" + (on && chords ? "true" : "false") + "}";


    /// <summary>Maps a relayed card.js key token onto the ReadingPageKey union. Unknown tokens
    /// are ignored.</summary>
    public static bool TryParsePageKey(string token, out ReadingPageKey key)
    {
        switch (token)
        {
            case "left": key = ReadingPageKey.Left; return true;
            case "right": key = ReadingPageKey.Right; return true;
            case "enter": key = ReadingPageKey.Enter; return true;
            case "escape": key = ReadingPageKey.Escape; return true;
            case "delete": key = ReadingPageKey.Delete; return true;
            case "d": key = ReadingPageKey.D; return true;
            case "a": key = ReadingPageKey.A; return true;
            case "v": key = ReadingPageKey.V; return true;
            case "f": key = ReadingPageKey.F; return true;
            case "s": key = ReadingPageKey.S; return true;
            case "r": key = ReadingPageKey.R; return true;
            case "c": key = ReadingPageKey.C; return true;
            default:
                // Left is just a placeholder for the out parameter; callers must check the false
                // return before using key.
                key = ReadingPageKey.Left;
                return false;
        }
    }

    /// <summary>
    /// Shared by Str so every string field is encoded the same way.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
}

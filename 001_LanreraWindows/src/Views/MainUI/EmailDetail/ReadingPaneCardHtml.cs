using System;
using System.Globalization;
using System.Net;
using System.Text;

namespace Lanrera.Windows.Views.MainUI.EmailDetail;

/// <summary>
/// Static HTML builders for the grouped reading pane cards: the expanded/collapsed card head
/// (star/sender/recipient + Reply/ReplyAll/Forward/Collapse), the attachment icon/size/name mapping,
/// and the middle-tail name split with its measured row height. Pure functions over the existing
/// view-models.
/// </summary>
public static class ReadingPaneCardHtml
{
    /// <summary>AppKit star glyph (20-point symbol space): unfilled outline at rest,
    /// filled star on flag.</summary>
    public const string StarSvg =
        "<svg width='20' height='20' viewBox='0 0 20 20' aria-hidden='true'><path class='s-off' fill='none' stroke='currentColor' stroke-width='1.51' stroke-linejoin='round' d='M9.64 2.91Q9.8 2.44 9.96 2.91L11.72 8.23Q11.73 8.25 11.74 8.25L17.35 8.28Q17.85 8.29 17.45 8.58L12.93 11.9Q12.92 11.91 12.92 11.93L14.62 17.28Q14.77 17.75 14.37 17.46L9.81 14.19Q9.8 14.18 9.79 14.19L5.23 17.46Q4.83 17.75 4.98 17.28L6.68 11.93Q6.68 11.91 6.67 11.9L2.15 8.58Q1.75 8.29 2.25 8.28L7.86 8.25Q7.87 8.25 7.88 8.23Z'/><path class='s-on' fill='currentColor' stroke='currentColor' stroke-width='1.53' stroke-linejoin='round' d='M9.63 2.87Q9.8 2.36 9.97 2.87L11.7 8.17Q11.72 8.22 11.77 8.22L17.35 8.23Q17.88 8.24 17.45 8.55L12.95 11.84Q12.91 11.87 12.92 11.92L14.63 17.23Q14.8 17.74 14.36 17.43L9.84 14.16Q9.8 14.13 9.76 14.16L5.24 17.43Q4.8 17.74 4.97 17.23L6.68 11.92Q6.69 11.87 6.65 11.84L2.15 8.55Q1.72 8.24 2.25 8.23L7.83 8.22Q7.88 8.22 7.9 8.17Z'/></svg>";

    /// <summary>Collapsed-row star: outline at rest, filled on flag.</summary>
    public const string CollapsedStarSvg =
        "<svg width='16' height='15' viewBox='0 0 16 15' aria-hidden='true'><path class='s-off' fill='none' stroke='currentColor' stroke-width='0.88' stroke-linejoin='round' d='M7.51 2.31Q7.7 1.72 7.89 2.31L9.2 6.35Q9.2 6.36 9.21 6.36L13.46 6.35Q14.08 6.35 13.58 6.72L10.13 9.21Q10.13 9.21 10.13 9.22L11.45 13.26Q11.64 13.85 11.14 13.49L7.71 10.98Q7.7 10.98 7.69 10.98L4.26 13.49Q3.76 13.85 3.95 13.26L5.27 9.22Q5.27 9.21 5.27 9.21L1.82 6.72Q1.32 6.35 1.94 6.35L6.19 6.36Q6.2 6.36 6.2 6.35Z'/><path class='s-on' fill='currentColor' stroke='currentColor' stroke-width='1.21' stroke-linejoin='round' d='M7.7 2.21L9.07 6.47Q9.08 6.51 9.13 6.51L13.6 6.5L9.97 9.12Q9.94 9.15 9.95 9.19L11.35 13.44L7.73 10.8Q7.7 10.77 7.67 10.8L4.05 13.44L5.45 9.19Q5.46 9.15 5.43 9.12L1.8 6.5L6.27 6.51Q6.32 6.51 6.33 6.47Z'/></svg>";

    /// <summary>AppKit <c>arrow.right</c> glyph (12-point symbol space).</summary>
    public const string ArrowRightSvg =
        "<svg width='12' height='10' viewBox='0 0 12 10' fill='none' stroke='currentColor' stroke-width='1.2' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M1.84 5.29H10M6.77 2.04 10 5.29 6.77 8.53'/></svg>";

    /// <summary>AppKit <c>info.circle</c> glyph (15-point symbol space): outline at rest, solid
    /// accent disc with a knocked-out "i" on details-open.</summary>
    public const string InfoSvg =
        "<svg width='16' height='16' viewBox='0 0 16 16' aria-hidden='true'>" +
        "<g class='i-off'><circle cx='7.68' cy='8.32' r='5.91' fill='none' stroke='currentColor' stroke-width='1.29'/>" +
        "<circle cx='7.85' cy='5.38' r='0.84' fill='currentColor'/>" +
        "<path d='M6.71 7.73H7.85V11.31M6.6 11.31H9.1' fill='none' stroke='currentColor' stroke-width='1.05' stroke-linecap='round' stroke-linejoin='round'/></g>" +
        "<g class='i-on'><circle cx='7.68' cy='8.32' r='6.56' fill='currentColor'/>" +
        "<circle class='i-knock' cx='7.84' cy='5.24' r='0.89'/>" +
        "<path class='i-knock' d='M6.64 7.69H7.84V11.45M6.52 11.45H9.17' fill='none' stroke-width='1.07' stroke-linecap='round' stroke-linejoin='round'/></g></svg>";

    /// <summary>AppKit <c>chevron.up</c> glyph (11-point symbol space).</summary>
    public const string ChevronUpSvg =
        "<svg width='14' height='9' viewBox='0 0 14 9' fill='none' stroke='currentColor' stroke-width='1.59' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M2.29 7.2 6.77 2.64 11.24 7.2'/></svg>";

    /// <summary>AppKit <c>chevron.down</c> glyph (10-point symbol space) — expanded→collapsed affordance.</summary>
    public const string ChevronDownSvg =
        "<svg width='13' height='8' viewBox='0 0 13 8' fill='none' stroke='currentColor' stroke-width='1.44' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M2.14 2.15 6.2 6.3 10.26 2.15'/></svg>";

    /// <summary>AppKit <c>chevron.up</c> glyph (10-point symbol space) — search prev/next.</summary>
    public const string ChevronUpSmallSvg =
        "<svg width='13' height='8' viewBox='0 0 13 8' fill='none' stroke='currentColor' stroke-width='1.44' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M2.14 5.85 6.2 1.7 10.26 5.85'/></svg>";

    /// <summary>Characters kept visible at the end of the middle-tail name split (AppKit
    /// <c>middleTailNameLength</c>).</summary>
    public const int MiddleTailChars = 10;

    /// <summary>The attachment-name row line height used by the reading-pane card.</summary>
    public const double AttachmentNameLineHeight = 16;

    /// <summary>AppKit <c>ReadingPaneAttachmentCardView.rowPadding</c> (4 top + 4 bottom).</summary>
    public const double AttachmentRowPadding = 8;

    // Reply/reply-all/forward action glyphs (in-card action arrows).
    public const string ReplySvg =
        "<svg width='15' height='13' viewBox='0 0 15 13' fill='none' stroke='currentColor' stroke-width='1.4' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M4.5 2.08 1.5 5.2l3 3.12'/><path d='M1.5 5.2h6.75Q13.8 5.2 12.9 12.35'/></svg>";

    public const string ReplyAllSvg =
        "<svg width='18' height='13' viewBox='0 0 18 13' fill='none' stroke='currentColor' stroke-width='1.4' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M9.72 2.08 6.12 5.2l3.6 3.12'/><path d='M4.68 2.08 1.08 5.2l3.6 3.12'/><path d='M6.12 5.2h3.78Q16.56 5.2 15.48 12.35'/></svg>";

    public const string ForwardSvg =
        "<svg width='15' height='13' viewBox='0 0 15 13' fill='none' stroke='currentColor' stroke-width='1.4' stroke-linecap='round' stroke-linejoin='round' aria-hidden='true'><path d='M10.5 2.08 13.5 5.2l-3 3.12'/><path d='M13.5 5.2H6.75Q1.2 5.2 2.1 12.35'/></svg>";

    public readonly record struct CardState(bool Expanded, bool DetailsOpen, bool Selected, bool ShowModeActions, bool TourAnchors);

    /// <summary>Fragment-contract card-head markup: the card div (draft strip when a draft)
    /// plus the corresponding <c>rp-crow</c> (collapsed) / <c>rp-meta</c> (expanded) row. Message
    /// card HTML is emitted by the caller after this; the panel wrapper closes with
    /// <see cref="AppendCardClose"/>.</summary>
    public static void AppendCardHead(StringBuilder sb, ThreadRowViewModel row, CardState state)
    {
        // The card div stays open past this method: the caller appends message HTML, then
        // AppendCardClose emits the two closing tags for this div and the rp-full div opened
        // below.
        sb.Append("<div class=\"rp-card");
        if (row.IsDraft) sb.Append(" rp-draft-card");
        if (state.Selected) sb.Append(" rp-selected");
        if (row.IsFlagged) sb.Append(" rp-flagged");
        // Both the collapsed row and the full meta bar are always emitted; this class alone
        // decides which one shows, so toggling expand state never requires rebuilding the markup.
        if(!state.Expanded) sb.Append(" rp-collapsed");
        if(state.DetailsOpen) sb.Append(" rp-det-open");
        // Every interpolated string goes through Esc, so a null EmailId renders as an empty
        // attribute rather than the text of a null.
        sb.Append("\" data-mid=\"").Append(Esc(row.EmailId));
        // The window.lanreraRpCard guard makes clicks inert until the card script has loaded,
        // instead of throwing a reference error.
        sb.Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.card(event,this)\">");
        // The draft strip sits before the collapsed row so it shows in both collapsed and expanded
        // states.
        if (row.IsDraft) sb.Append("<div class=\"rp-draft-bar\"></div>");
        AppendCollapsedRow(sb, row);
        // Opened here and closed by the second tag in AppendCardClose; AppendMetaBar and
        // AppendDetails must stay balanced inside it.
        sb.Append("<div class=\"rp-full\">");
        AppendMetaBar(sb, row, state);
        AppendDetails(sb, row);
    }

    public static void AppendCardClose(StringBuilder sb) => sb.Append("</div></div>");

    private static void AppendCollapsedRow(StringBuilder sb, ThreadRowViewModel row)
    {
        sb.Append("<div class=\"rp-crow\" title=\"").Append(Esc(row.ExpandHelp)).Append("\">")
          .Append("<span class=\"rp-cstar\">").Append(CollapsedStarSvg).Append("</span>")
          .Append("<span class=\"rp-csender\">").Append(Esc(row.SenderName)).Append("</span>")
          .Append("<span class=\"rp-csubject\">").Append(Esc(row.SubjectText)).Append("</span>")
          .Append("<span class=\"rp-cgap\"></span>")
          .Append("<span class=\"rp-cdate\">").Append(Esc(row.ShortDate)).Append("</span>")
          // LIVE: date-ward collapse→expand arrow (AppKit trailing chevron.down).
          .Append("<span class=\"rp-cchev\">").Append(ChevronDownSvg).Append("</span>")
          .Append("</div>");
    }

    private static void AppendMetaBar(StringBuilder sb, ThreadRowViewModel row, CardState state)
    {
        sb.Append("<div class=\"rp-meta\">");
        // Flag, info, action and collapse buttons pass the event to the script alongside the
        // element, so the handler can act on the button without the card-level onclick also
        // toggling the card.
        sb.Append("<button type=\"button\" class=\"rp-hbtn rp-star\" title=\"").Append(Esc(row.FlagToolTip))
          .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.flag(this,event)\">").Append(StarSvg).Append("</button>");
        sb.Append("<span class=\"rp-sender\">").Append(Esc(row.SenderName)).Append("</span>");
        // The arrow and recipient are emitted together, so the arrow never appears without a
        // recipient after it.
        if (row.HasRecipientDisplay)
            sb.Append("<span class=\"rp-arrow\">").Append(ArrowRightSvg).Append("</span>")
              .Append("<span class=\"rp-recipient\">").Append(Esc(row.RecipientDisplay)).Append("</span>");
        sb.Append("<button type=\"button\" class=\"rp-hbtn rp-info\" title=\"").Append(Esc(row.MailDetailsHelp))
          .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.info(this,event)\">").Append(InfoSvg).Append("</button>");
        // Empty spacer span that pushes the date and trailing buttons to the right edge.
        sb.Append("<span class=\"rp-mgap\"></span>");
        sb.Append("<span class=\"rp-date\">").Append(Esc(row.DateText)).Append("</span>");
        // Per-card reply/reply-all/forward (AppKit forMessage: actions).
        if (state.ShowModeActions)
            sb.Append("<span class=\"rp-actions\"")
              // First-run-tour spotlight anchor.
              .Append(state.TourAnchors ? " data-tour=\"readingPaneReplyArrows\"" : string.Empty)
              .Append('>')
              .Append("<button type=\"button\" class=\"rp-hbtn rp-abtn\" title=\"").Append(Esc(row.ReplyHelp))
              .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.act(this,event,'reply')\">").Append(ReplySvg).Append("</button>")
              .Append("<button type=\"button\" class=\"rp-hbtn rp-abtn\" title=\"").Append(Esc(row.ReplyAllHelp))
              .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.act(this,event,'replyAll')\">").Append(ReplyAllSvg).Append("</button>")
              .Append("<button type=\"button\" class=\"rp-hbtn rp-abtn\" title=\"").Append(Esc(row.ForwardHelp))
              .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.act(this,event,'forward')\">").Append(ForwardSvg).Append("</button>")
              .Append("</span>");
        // LIVE: expanded-card collapse affordance (AppKit trailing chevron.up).
        sb.Append("<button type=\"button\" class=\"rp-hbtn rp-collapse\" title=\"").Append(Esc(row.CollapseHelp))
          .Append("\" onclick=\"window.lanreraRpCard&&lanreraRpCard.collapse(this,event)\">").Append(ChevronUpSvg).Append("</button>");
        // Closes rp-meta only; rp-full stays open for AppendDetails and the caller's message HTML.
        sb.Append("</div>");
    }

    private static void AppendDetails(StringBuilder sb, ThreadRowViewModel row)
    {
        // Three nested wrappers: the outer and clip divs leave the details block free to animate
        // open and closed without the rows reflowing.
        sb.Append("<div class=\"rp-dwrap\"><div class=\"rp-dclip\"><div class=\"rp-details\">");
        // From and Received rows are always present; To and Account appear only when their flags
        // are set, so the row count ranges from two to four.
        AppendDetailRow(sb, row.FromLabel, row.FromDetailText);
        if (row.HasRecipient)
            AppendDetailRow(sb, row.ToLabel, row.RecipientText);
        if (row.HasAccountText)
            AppendDetailRow(sb, row.AccountLabel, row.AccountText);
        AppendDetailRow(sb, row.ReceivedLabel, row.DateText);
        sb.Append("</div></div></div>");
    }

    private static void AppendDetailRow(StringBuilder sb, string label, string value)
        => sb.Append("<div class=\"rp-drow\"><span class=\"rp-dk\">").Append(Esc(label))
              .Append("</span><span class=\"rp-dv\">").Append(Esc(value)).Append("</span></div>");

    /// <summary>
    /// Null inputs become empty text, so every builder here tolerates null view-model strings.
    /// </summary>
    private static string Esc(string s) => WebUtility.HtmlEncode(s ?? string.Empty);

    #region Attachment-card mapping (AppKit ReadingPaneAttachmentCardView)

    /// <summary>AppKit <c>imageName(mimeType:filename:)</c>: the attachment symbol for a card,
    /// image mime / image extensions win first, then PDF, archives (zip/gz/tar/7z/rar), video/audio,
    /// office documents, spreadsheets, presentations, generic doc.</summary>
    public static string AttachmentSymbol(string mimeType, string filename)
    {
        // A null mime type becomes empty, which fails every mime test and leaves the decision to
        // the extension.
        var mime = (mimeType ?? string.Empty).ToLowerInvariant();
        var ext = PathExtension(filename);
        // Order matters: image beats PDF, and mime-based video/audio is checked before document
        // extensions, so a file with both a matching mime and a matching extension takes the
        // earlier symbol.
        if (mime.StartsWith("image/", StringComparison.Ordinal) ||
            ext is "png" or "jpg" or "gif" or "bmp" or "jpeg" or "heic" or "webp" or "tiff")
            return "photo";
        if (mime == "application/pdf" || ext == "pdf") return "doc.richtext";
        // Archives are matched by extension only; an archive mime type with no recognised
        // extension falls through to "doc".
        if (ext is "zip" or "gz" or "tar" or "7z" or "rar") return "doc.zipper";
        if (mime.StartsWith("video/", StringComparison.Ordinal)) return "film";
        if (mime.StartsWith("audio/", StringComparison.Ordinal)) return "music.note";
        if (ext is "doc" or "docx" or "pages" or "rtf" or "txt") return "doc.text";
        if (ext is "xls" or "xlsx" or "numbers" or "csv") return "tablecells";
        if (ext is "ppt" or "pptx" or "key") return "rectangle.on.rectangle";
        return "doc";
    }

    private static string PathExtension(string filename)
    {
        if (string.IsNullOrEmpty(filename)) return string.Empty;
        // Only '/' is treated as a separator; the extension is taken from the last segment, so a
        // dot in a directory name is ignored.
        var slash = filename.LastIndexOf('/');
        var leaf = slash >= 0 ? filename[(slash + 1)..] : filename;
        var dot = leaf.LastIndexOf('.');
        // A leading dot (".profile") or trailing dot ("a.") yields no extension: dot must be past
        // index 0 and before the last character.
        return dot > 0 && dot < leaf.Length - 1 ? leaf[(dot + 1)..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>AppKit <c>sizeText(dataLength:size:)</c>: the data length, else the reported size. Under 1 MiB
    /// renders "N KB" (rounded, never below 1), else "X.Y MB" — invariant culture so the card text
    /// reads identically on every machine.</summary>
    public static string AttachmentSizeText(long? dataLength, long size)
    {
        // A non-null data length wins even when it is zero, in which case the result is empty
        // although size may be positive.
        var bytes = dataLength ?? size;
        // Zero or negative byte counts render nothing rather than "0 KB".
        if (bytes <= 0) return string.Empty;
        const double mib = 1024d * 1024d;
        var d = (double)bytes;
        // MidpointRounding.ToEven pinned so the rendered "N KB"/"X.Y MB" text never drifts.
        return d < mib
            ? Math.Round(Math.Max(1, d / 1024d), 0, MidpointRounding.ToEven).ToString("0", CultureInfo.InvariantCulture) + " KB"
            : Math.Round(d / mib, 1, MidpointRounding.ToEven).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }

    /// <summary>AppKit <c>splitMiddle(_:)</c>: the tail keeps up to the last <see cref="MiddleTailChars"/>
    /// grapheme clusters (at most half the name), the head holds the rest; a single-cluster name
    /// renders whole.</summary>
    public static (string Head, string Tail) SplitMiddle(string name)
    {
        if (string.IsNullOrEmpty(name)) return (string.Empty, string.Empty);
        // Clusters keep combining marks and surrogate pairs whole, so the split never cuts inside
        // a character.
        var clusterStarts = StringInfo.ParseCombiningCharacters(name);
        var count = clusterStarts.Length;
        // The tail is capped at half the clusters. Example: a 7-cluster name gets a 3-cluster
        // tail; a 30-cluster name gets 10.
        var tailCount = Math.Min(MiddleTailChars, count / 2);
        // A single-cluster name gives 1 / 2 = 0, so it is returned whole with an empty tail.
        if (tailCount <= 0) return (name, string.Empty);
        var start = clusterStarts[count - tailCount];
        return (name[..start], name[start..]);
    }

    /// <summary>AppKit <c>iconHeight(for:)</c>: the per-symbol icon height.</summary>
    public static double AttachmentIconHeight(string symbol) => symbol switch
    {
        "photo" or "film" or "tablecells" => 15.5,
        "music.note" or "rectangle.on.rectangle" => 17,
        "doc.zipper" => 19,
        _ => 18,
    };

    /// <summary>AppKit <c>measuredRowHeight(for:)</c>: the row padding plus
    /// max(name line height, icon height).</summary>
    public static double AttachmentRowHeight(string symbol)
        => AttachmentRowPadding + Math.Max(AttachmentNameLineHeight, AttachmentIconHeight(symbol));
    #endregion

    #region Search-bar markup (cross-thread message search, card preamble)

    /// <summary>AppKit <c>buildSearchBar()</c>: a hit-count span starting at <c>0</c> plus prev/next
    /// chevron buttons; the search script relays the count and handles prev/next, leaving the
    /// buttons inert without it.</summary>
    public static string SearchBarHtml(string prevTip, string nextTip)
        => "<div class=\"rp-search-bar\"><span class=\"rp-search-count\">0</span>"
          + "<button class=\"rp-search-prev\" title=\"" + Esc(prevTip) + "\" onclick=\"window.__lanreraRpSearch&&__lanreraRpSearch.prev(this)\">" + ChevronUpSmallSvg + "</button>"
          + "<button class=\"rp-search-next\" title=\"" + Esc(nextTip) + "\" onclick=\"window.__lanreraRpSearch&&__lanreraRpSearch.next(this)\">" + ChevronDownSvg + "</button></div>";
    #endregion
}

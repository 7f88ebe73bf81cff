/*
 * Builds read-only display rows for the insight drilldown tables and cards from insight records
 * such as AccountActivity, InboxRow, AiActionItem, ContactComm and MultiRecipientMail. Each row
 * does its formatting once, in its constructor or static factory: localized text through the
 * insight localizer, and colors as uint ARGB values looked up by theme token with an RGB fallback.
 * Nullable or empty inputs become null texts or Has flags, which let the view hide those parts.
 * DrilldownLabels holds the weekday, two-hour range, date-time and percentage formatting that
 * several rows share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Insights.Charts;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Insights
{
    /// <summary>
    /// Account activity table row.
    /// </summary>
    public sealed class AccountActivityRow
    {
        public string Email { get; }
        public uint DotArgb { get; }
        public IReadOnlyList<ChartSegment> Segments { get; }
        public string TotalSentText { get; }
        public string NewMailText { get; }
        public string ReplyText { get; }
        public string? ForwardText { get; }
        public bool HasForward => ForwardText != null;
        public string? SelfSendText { get; }
        public bool HasSelfSend => SelfSendText != null;
        public string SentToLabel { get; }
        public string ExistingText { get; }
        public string NewContactText { get; }
        public IReadOnlyList<ContactPatternRow> TopContacts { get; }
        public bool HasTopContacts => TopContacts.Count > 0;
        public bool ShowDivider { get; }

        /// <summary>
        /// index picks the dot color from the account palette modulo its size, so colors repeat in
        /// order; with a six-color palette, index 7 gets palette[1]. isLast only controls the
        /// divider, so the default of true hides it for a single row.
        /// </summary>
        public AccountActivityRow(AccountActivity a, int index = 0, bool isLast = true)
        {
            Email = a.Email;
            var palette = InsightDrilldownViewModel.AcctPalette();
            DotArgb = palette[index % palette.Count];
            TotalSentText = Loc("insight.activity.totalSent", a.TotalSent);
            NewMailText = Loc("insight.activity.newMailCount", a.NewMailCount);
            ReplyText = Loc("insight.activity.replyCount", a.ReplyCount);
            // Forward and self-send texts stay null when their count is zero, which makes
            // HasForward and HasSelfSend false so the view drops those labels.
            ForwardText = a.ForwardCount > 0 ? Loc("insight.activity.forwardCount", a.ForwardCount) : null;
            SelfSendText = a.SelfSendCount > 0 ? Loc("insight.activity.selfSendCount", a.SelfSendCount) : null;
            SentToLabel = Loc("insight.activity.sentTo");
            ExistingText = Loc("insight.activity.existing", a.ToExistingCount);
            NewContactText = Loc("insight.activity.newContact", a.ToNewContactCount);
            ShowDivider = !isLast;
            {
                // Each color is a theme token with a fallback RGB value. The mail-kind colors are
                // drawn at 0.6 alpha, while self-send uses gray at only 0.10 alpha, so it reads as
                // background filler.
                var net = InsightDrilldownViewModel.Tok("LanreraNav.Network.Base", InsightDrilldownViewModel.Rgb(0x2666D9u));
                var ok = InsightDrilldownViewModel.Tok("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759u));
                var ai = InsightDrilldownViewModel.Tok("LanreraNav.Agent.Base", InsightDrilldownViewModel.Rgb(0xF28026u));
                var sep = InsightDrilldownViewModel.Alpha(InsightDrilldownViewModel.Tok("LanreraSystemGrayBrush", InsightDrilldownViewModel.Rgb(0x8E8E93u)), 0.10);
                // New-mail and reply segments are always present, even at zero. Forward and
                // self-send segments are appended only when positive, so the bar has two to four
                // segments in the order new, reply, forward, self-send.
                var segs = new List<ChartSegment>
                {
                    new(a.NewMailCount, InsightDrilldownViewModel.Alpha(net, 0.6), null),
                    new(a.ReplyCount, InsightDrilldownViewModel.Alpha(ok, 0.6), null),
                };
                if (a.ForwardCount > 0) { segs.Add(new(a.ForwardCount, InsightDrilldownViewModel.Alpha(ai, 0.6), null)); }
                if (a.SelfSendCount > 0) { segs.Add(new(a.SelfSendCount, sep, null)); }
                Segments = segs;
            }
            // A contact without a name shows its address as the main text and gets no second line,
            // so the address never appears twice. The counts read as replies, then new mails.
            TopContacts = a.TopContacts.Select(c => new ContactPatternRow(
                c.Name ?? c.Email,
                c.Name != null ? c.Email : null,
                Loc("insight.activity.replyCount", c.ReplyCount) + " / " + Loc("insight.activity.newMailCount", c.NewMailCount))).ToList();
        }

        /// <summary>Shorthand for the insight localizer.</summary>
        internal static string Loc(string k, params object[] args) => InsightDrilldownViewModel.L(k, args);
    }

    /// <summary>
    /// Frequent contact row. The name falls back to the address; EmailText is only set when a name exists.
    /// </summary>
    public sealed record ContactPatternRow(string NameText, string? EmailText, string CountsText)
    {
        public bool HasEmail => EmailText != null;
    }

    /// <summary>
    /// Time pattern table row (hour/weekday). Response time is not collected, so it shows a dash.
    /// </summary>
    public sealed class ActivityTableRow
    {
        public string Label { get; }
        public int Received { get; }
        public int Replied { get; }
        public int Sent { get; }
        public string RespText => "-";

        private ActivityTableRow(string label, int received, int replied, int sent)
        {
            Label = label;
            Received = received;
            Replied = replied;
            Sent = sent;
        }

        /// <summary>
        /// The label is a two-hour range starting at the block's start hour, e.g. StartHour 8 fills
        /// the localized pattern with 8 and 10.
        /// </summary>
        public static ActivityTableRow Hour(HourBlockRow h) => new(DrilldownLabels.HourRange(h.StartHour), h.Received, h.Replied, h.Sent);

        public static ActivityTableRow Weekday(WeekdayRow w) => new(DrilldownLabels.Weekday(w.Weekday), w.Received, w.Replied, w.Sent);
    }

    /// <summary>
    /// Weekday, hour, date and percentage label formatters.
    /// </summary>
    internal static class DrilldownLabels
    {
        /// <summary>
        /// Keys run Sunday to Saturday, matching DayOfWeek's numeric values 0 to 6, so Weekday can
        /// index by the cast value directly.
        /// </summary>
        private static readonly string[] WeekdayKeys =
        {
            "insight.weekday.sun", "insight.weekday.mon", "insight.weekday.tue", "insight.weekday.wed",
            "insight.weekday.thu", "insight.weekday.fri", "insight.weekday.sat",
        };

        public static string Weekday(DayOfWeek d) => InsightLocalizer.L(WeekdayKeys[(int)d]);

        /// <summary>
        /// Both numbers use invariant culture, and the end is start + 2 without wrapping, so a
        /// block starting at 22 shows 22 and 24.
        /// </summary>
        public static string HourRange(int start) => InsightLocalizer.L("insight.time.hourRange", start.ToString(System.Globalization.CultureInfo.InvariantCulture), (start + 2).ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// Formats a stored time with the localized pattern; '/' and ':' are kept as literals and 'a' becomes the AM/PM designator.
        /// </summary>
        public static string DateTimeText(DateTime stored)
        {
            // Converts the localized pattern into a .NET custom format string, one character at a
            // time.
            var sb = new StringBuilder();
            string fmt = InsightLocalizer.L("insight.title.dateTimeFormat");
            for (int i = 0; i < fmt.Length; i++)
            {
                char ch = fmt[i];
                // '/' and ':' are quoted so the culture's own date and time separators do not
                // replace them. Every 'a' becomes "tt", e.g. "yyyy/MM/dd h:mm a" turns into
                // "yyyy'/'MM'/'dd h':'mm tt".
                sb.Append(ch switch { '/' => "'/'", ':' => "':'", 'a' => "tt", _ => ch.ToString(), });
            }
            // The stored value goes through InsightPeriod.LocalOf before it is formatted with the
            // localizer's culture, not the thread culture.
            return InsightPeriod.LocalOf(stored).ToString(sb.ToString(), InsightLocalizer.Culture);
        }

        /// <summary>Formats a ratio as a whole-number percentage.</summary>
        public static string Percent0(double ratio) => CFormat.Fixed(ratio * 100, 0) + "%";

        /// <summary>
        /// Extracts the display subject using the shared subject extraction.
        /// </summary>
        public static string ExtractTitle(string raw) => BuildDraftPayloadTool.ExtractSubject(raw);
    }

    /// <summary>
    /// Per-account section (inbox / hour / weekday tables).
    /// </summary>
    public sealed class PerAccountTableGroup
    {
        public string Email { get; }
        public IReadOnlyList<InboxTableRow> ByInbox { get; }
        /// <summary>
        /// Lets the view show an empty state for the inbox table instead of an empty grid.
        /// </summary>
        public bool ByInboxEmpty => ByInbox.Count == 0;
        public IReadOnlyList<ActivityTableRow> ByHour { get; }
        public IReadOnlyList<ActivityTableRow> ByWeekday { get; }
        /// <summary>
        /// Optional; null unless the caller passes a drilldown view model for label text.
        /// </summary>
        public MailActivityDrilldownViewModel? Labels { get; }

        public PerAccountTableGroup(string email, IReadOnlyList<InboxTableRow> byInbox,
            IReadOnlyList<ActivityTableRow> byHour, IReadOnlyList<ActivityTableRow> byWeekday,
            MailActivityDrilldownViewModel? labels = null)
        {
            Email = email;
            ByInbox = byInbox;
            ByHour = byHour;
            ByWeekday = byWeekday;
            Labels = labels;
        }
    }

    /// <summary>Per-inbox row.</summary>
    public sealed class InboxTableRow
    {
        public string Label { get; }
        public int Received { get; }
        public int Replied { get; }
        public string ReplyRateText { get; }
        public uint ReplyRateArgb { get; }
        public int Sent { get; }
        public string RespText => "-";

        public InboxTableRow(InboxRow r)
        {
            Label = r.Name;
            Received = r.Received;
            Replied = r.Replied;
            // The percentage is formatted with one decimal place, while the contact table's
            // Percent0 shows whole numbers.
            ReplyRateText = Lanrera.Windows.Utilities.StringNormalizer.FormatPercentage(r.ReplyRate, 1);
            // A reply rate below 0.10 is shown in the critical color; exactly 0.10 and above use
            // the primary text color.
            ReplyRateArgb = r.ReplyRate < 0.10
                ? InsightDrilldownViewModel.Tok("LanreraCritical", InsightDrilldownViewModel.Rgb(0xFF3B30))
                : InsightDrilldownViewModel.Tok("LanreraTextPrimary", InsightDrilldownViewModel.Rgb(0x1d1d1f));
            Sent = r.Sent;
        }
    }

    /// <summary>
    /// AI action candidate row.
    /// </summary>
    public sealed class AiItemRow
    {
        /// <summary>Account the candidate belongs to.</summary>
        public string Account { get; }
        public IReadOnlyList<AiRecipientLine> RecipientLines { get; }
        public string Subject { get; }
        public string TimeText { get; }
        public string KindText { get; }
        public uint KindArgb { get; }

        public AiItemRow(AiActionItem item, bool suggested)
        {
            Account = item.Account;
            // Only the first five recipients get their own line. A nameless recipient shows its
            // address as a Primary line; a named one shows name and address as a secondary line.
            var lines = item.Recipients.Take(5).Select(r => string.IsNullOrEmpty(r.Name)
                ? new AiRecipientLine(null, r.Email, Primary: true)
                : new AiRecipientLine(r.Name, r.Email, Primary: false)).ToList();
            // For more than five recipients, an overflow line carries the remaining count, e.g. 8
            // recipients give five lines plus a "more" line with 3.
            if (item.Recipients.Count > 5)
            {
                lines.Add(new AiRecipientLine(null, InsightLocalizer.L("insight.ai.moreItems", item.Recipients.Count - 5), Primary: false));
            }

            // With no recipients, a single dash line keeps the card from rendering an empty
            // recipient block.
            if (item.Recipients.Count == 0)
            {
                lines.Add(new AiRecipientLine(null, "-", Primary: false));
            }
            RecipientLines = lines;
            // A null or empty subject is replaced by the localized no-subject text.
            Subject = string.IsNullOrEmpty(item.Subject) ? InsightLocalizer.L("insight.mcp.noSubject") : item.Subject;
            // A missing ActionAt shows a dash; otherwise the time goes through the shared
            // localized date-time format.
            TimeText = item.ActionAt is { } t ? DrilldownLabels.DateTimeText(t) : "-";
            // Only the exact string "reply" counts as a reply. Any other Kind, null included, is
            // labeled and colored as a forward.
            bool reply = item.Kind == "reply";
            KindText = InsightLocalizer.L(reply ? "insight.activity.reply" : "insight.activity.forward");
            KindArgb = reply
                ? InsightDrilldownViewModel.Tok("LanreraSuccess", InsightDrilldownViewModel.Rgb(0x33C759))
                : InsightDrilldownViewModel.Tok("LanreraNav.Agent.Base", InsightDrilldownViewModel.Rgb(0xF28026));
        }
    }

    /// <summary>
    /// Recipient line in an AI candidate card. Primary marks an address shown without a name.
    /// </summary>
    public sealed record AiRecipientLine(string? Name, string Text, bool Primary)
    {
        public bool HasName => !string.IsNullOrEmpty(Name);
        /// <summary>
        /// The inverse of Primary, exposed so the view can bind to either state directly.
        /// </summary>
        public bool IsSecondary => !Primary;
    }

    /// <summary>
    /// Contact communication row.
    /// </summary>
    public sealed class ContactCommRow
    {
        public string Name { get; }
        public string Email { get; }
        public int Received { get; }
        public int Sent { get; }
        public string CommRateText { get; }
        public uint CommRateArgb { get; }

        public ContactCommRow(ContactComm c)
        {
            // Only a null name falls back to the localized no-name text; an empty string is kept
            // as is.
            Name = c.Name ?? InsightDrilldownViewModel.L("insight.contact.noName");
            Email = c.Email;
            Received = c.Received;
            Sent = c.Sent;
            CommRateText = DrilldownLabels.Percent0(c.CommRate);
            // Three color tiers: above 0.5 is positive, above 0 up to 0.5 is primary text, and 0
            // or below is critical. A rate of exactly 0.5 therefore shows as primary.
            var p = c.CommRate > 0.5
                ? InsightDrilldownViewModel.Tok("LanreraPositive", InsightDrilldownViewModel.Rgb(0x34C759))
                : c.CommRate > 0
                    ? InsightDrilldownViewModel.Tok("LanreraTextPrimary", InsightDrilldownViewModel.Rgb(0x1d1d1f))
                    : InsightDrilldownViewModel.Tok("LanreraCritical", InsightDrilldownViewModel.Rgb(0xFF3B30));
            CommRateArgb = p;
        }
    }

    /// <summary>
    /// Multi-recipient mail row.
    /// </summary>
    public sealed class MultiRecipientMailRow
    {
        public string Subject { get; }
        /// <summary>Address of the mailbox account.</summary>
        public string AccountEmail { get; }
        public string? SenderLabel { get; }
        public string? SenderName { get; }
        public bool HasSenderName => !string.IsNullOrEmpty(SenderName);
        /// <summary>Sender address (empty for sent mail).</summary>
        public string SenderEmail { get; }
        /// <summary>
        /// True for received mail.
        /// </summary>
        public bool IsInbound { get; }
        public bool IsEvenRow { get; }
        /// <summary>
        /// Rows with an even index (0, 2, 4...) get a light tint; odd rows return 0, a fully
        /// transparent ARGB value.
        /// </summary>
        public uint RowBgArgb => IsEvenRow ? InsightDrilldownViewModel.SecondaryTint(0.03) : 0u;
        /// <summary>Recipient lines with tag and weight.</summary>
        public IReadOnlyList<MultiRecipientLine> RecipientLines { get; }
        /// <summary>Recipients as plain text lines.</summary>
        public IReadOnlyList<string> Recipients { get; }
        public string MyAccountLabel => InsightDrilldownViewModel.L("insight.table.myAccount");
        public string CoRecipientsLabel => InsightDrilldownViewModel.L("insight.rel.coRecipients");
        /// <summary>Sender column header label.</summary>
        public string SenderColLabel => InsightDrilldownViewModel.L("insight.table.sender");
        /// <summary>Co-received-with column header label.</summary>
        public string CoReceivedWithLabel => InsightDrilldownViewModel.L("insight.rel.coReceivedWith");

        public MultiRecipientMailRow(MultiRecipientMail m, bool inbound, int index = 0)
        {
            // A null subject is replaced before extraction, so ExtractTitle always receives a
            // string.
            Subject = DrilldownLabels.ExtractTitle(m.Subject ?? InsightDrilldownViewModel.L("common.noSubject"));
            AccountEmail = m.AccountEmail;
            IsInbound = inbound;
            IsEvenRow = index % 2 == 0;
            // Sender fields are cleared for sent mail: the name becomes null and the address an
            // empty string, so HasSenderName is false.
            SenderName = inbound ? m.SenderName : null;
            SenderEmail = inbound ? m.SenderEmail : string.Empty;
            // Only received mail shows a sender.
            SenderLabel = inbound
                ? (string.IsNullOrEmpty(m.SenderName) ? m.SenderEmail : m.SenderName + " <" + m.SenderEmail + ">")
                : null;
            // The plain list puts To first, then CC, then BCC, with text prefixes, in both
            // directions. Unlike RecipientLines, it includes BCC for received mail too.
            var recipients = new List<string>();
            recipients.AddRange(m.ToRecipients.Select(RecipientText));
            recipients.AddRange(m.CcRecipients.Select(r => "CC  " + RecipientText(r)));
            recipients.AddRange(m.BccRecipients.Select(r => "BCC  " + RecipientText(r)));
            Recipients = recipients;
            // Received: To and CC without tags; sent: To in bold, CC and BCC tagged.
            var lines = new List<MultiRecipientLine>();
            // For received mail, To and CC merge into untagged, non-bold lines and BCC is left
            // out. For sent mail, To is bold and CC and BCC carry tags.
            if (inbound)
            {
                lines.AddRange(m.ToRecipients.Concat(m.CcRecipients).Select(r => new MultiRecipientLine(null, r.Name, r.Email, Bold: false)));
            }
            else
            {
                lines.AddRange(m.ToRecipients.Select(r => new MultiRecipientLine(null, r.Name, r.Email, Bold: true)));
                lines.AddRange(m.CcRecipients.Select(r => new MultiRecipientLine("CC", r.Name, r.Email, Bold: false)));
                lines.AddRange(m.BccRecipients.Select(r => new MultiRecipientLine("BCC", r.Name, r.Email, Bold: false)));
            }
            RecipientLines = lines;
        }

        /// <summary>
        /// Gives "Name &lt;address&gt;" when a name exists, otherwise just the address; Recipients
        /// and SenderLabel use the same shape.
        /// </summary>
        internal static string RecipientText(RecipientAddr r) => string.IsNullOrEmpty(r.Name) ? r.Email : r.Name + " <" + r.Email + ">";
    }

    /// <summary>
    /// Recipient line in the multi-recipient mail table, with an optional CC/BCC tag.
    /// </summary>
    public sealed record MultiRecipientLine(string? Prefix, string? Name, string Email, bool Bold)
    {
        public bool HasPrefix => Prefix != null;
        public bool HasName => !string.IsNullOrEmpty(Name);
        /// <summary>
        /// BoldName and MediumName never hold at once, and both are false without a name, so a
        /// nameless line shows only its address.
        /// </summary>
        public bool BoldName => HasName && Bold;
        public bool MediumName => HasName && !Bold;
        /// <summary>
        /// Tint behind the CC/BCC tag; it only matters when HasPrefix is true.
        /// </summary>
        public uint TagBgArgb => InsightDrilldownViewModel.SecondaryTint(0.12);
    }
}

using System;
using System.Collections.Generic;

namespace Lanrera.Windows.Insights;

/// <summary>
/// Received mail for one account, broken down by inbox, hour block and weekday, with the same shape
/// as the overall breakdown in MailActivityResult. Email identifies which account the rows belong
/// to.
/// </summary>
public sealed record PerAccountActivity(string Email, InboxRow ByInbox,
    IReadOnlyList<HourBlockRow> ByHour, IReadOnlyList<WeekdayRow> ByWeekday);

/// <summary>Per-person received/sent counts and the communication rate.</summary>
public sealed record ContactComm(string Name, string Email, int Received, int Sent, double CommRate);

/// <summary>An AI-suggested action item: account, recipients, subject, action time and kind.</summary>
public sealed record AiActionItem(string Account, IReadOnlyList<RecipientAddr> Recipients,
    string? Subject, DateTime? ActionAt, string? Kind);

/// <summary>
/// Aggregate for the mail-activity pane: account summaries, received counts by inbox,
/// by hour and by weekday, the same breakdown per account, per-contact counts, and
/// AI action items that were suggested but not done or done without a suggestion.
/// </summary>
public sealed record MailActivityResult(
    IReadOnlyList<AccountActivity> AccountSummaries,
    InboxRow ByInbox,
    IReadOnlyList<HourBlockRow> ByHour,
    IReadOnlyList<WeekdayRow> ByWeekday,
    IReadOnlyList<PerAccountActivity> PerAccount,
    IReadOnlyList<ContactComm> ContactComm,
    IReadOnlyList<AiActionItem> SuggestedNotDone,
    IReadOnlyList<AiActionItem> DoneWithoutSuggestion);

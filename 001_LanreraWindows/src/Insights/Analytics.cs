/*
 * Immutable records, compared by value, that group mail counts: received, replied and sent per
 * start hour, per weekday with a label key, per contact and per inbox, plus per-account totals
 * with a read-only top-contacts list.
 */
namespace Lanrera.Windows.Insights;

public sealed record RecipientAddr(string Name, string Email);

public sealed record HourBlockRow(int StartHour, int Received, int Replied, int Sent);

public sealed record WeekdayRow(DayOfWeek Weekday, string LabelKey, int Received, int Replied, int Sent);

public sealed record ContactPattern(string Name, string Email, int ReplyCount, int NewMailCount);

public sealed record AccountActivity(
    string Email,
    int TotalSent,
    int ReplyCount,
    int NewMailCount,
    int ForwardCount,
    int SelfSendCount,
    int ToExistingCount,
    int ToNewContactCount,
    IReadOnlyList<ContactPattern> TopContacts);

public sealed record InboxRow(string Name, int Received, int Replied, double ReplyRate, int Sent);

using System.Collections.Generic;

namespace Lanrera.Windows.Insights;

/// <summary>
/// One account's mail-activity tallies.
/// </summary>
public sealed record OverviewAccount(
    string Email,
    int Received,
    int Sent,
    int ReadCount,
    int AfterHoursReceived,
    int AfterHoursSent,
    int AfterHoursRead,
    IReadOnlyList<int> HourDistribution,
    IReadOnlyList<int> WeekdayDistribution,
    int CategoryTotal,
    int AutoTotal,
    IReadOnlyList<int> AutoByWeekday,
    IReadOnlyList<int> AutoByHourBlock,
    int[][] WeekdayHourGrid,
    int WorkHoursCount,
    int AfterHoursCount);

/// <summary>
/// Tallies of the user's mail library, one entry per account.
/// </summary>
public sealed record MailOverviewResult(IReadOnlyList<OverviewAccount> PerAccount);

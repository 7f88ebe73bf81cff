using Lanrera.Windows.Models.Insights;

namespace Lanrera.Windows.Insights;

/// <summary>
/// 분석 기간 (사용자 로컬 기준). End는 현재 시각.
/// thisWeek는 이번 주 일요일 00:00부터, thisMonth는 1일 00:00부터, thisYear는 1월 1일 00:00부터.
/// all은 전 기간 — start=DateTime.MinValue.
/// </summary>
public readonly struct InsightPeriod
{
    public DateTime Start { get; }
    public DateTime End { get; }
    public InsightPeriodType Type { get; }

    public InsightPeriod(DateTime start, DateTime end, InsightPeriodType type)
    {
        Start = start;
        End = end;
        Type = type;
    }

    /// <summary>
    /// MinValue and MaxValue are left as they are, so the "all" start does not underflow when
    /// converted.
    /// </summary>
    public DateTime StartUtc => ToUtc(Start);
    public DateTime EndUtc => ToUtc(End);

    /// <summary>이메일 타임스탬프(DB엔 UTC 저장)를 기간 포함 여부로 판정.</summary>
    public bool ContainsEmailTime(DateTime? timestamp)
        => timestamp.HasValue && timestamp.Value >= StartUtc && timestamp.Value < EndUtc;

    /// <summary>
    /// 저장된 DateTime을 로컬 시각으로 통일. Kind=Local 또는 MinValue/MaxValue는 그대로,
    /// 그 외는 UTC로 보고 로컬로 변환.
    /// </summary>
    public static DateTime LocalOf(DateTime stored)
    {
        if (stored.Kind == DateTimeKind.Local || stored == DateTime.MinValue || stored == DateTime.MaxValue)
            return stored;
        // Values with Utc or Unspecified Kind are both treated as UTC before conversion.
        return DateTime.SpecifyKind(stored, DateTimeKind.Utc).ToLocalTime();
    }

    private static DateTime ToUtc(DateTime t)
        => t.Kind == DateTimeKind.Utc || t == DateTime.MinValue || t == DateTime.MaxValue
            ? t
            : t.ToUniversalTime();

    /// <summary>비교 전/후 기간 계산용 — 같은 길이의 바로 앞 기간.</summary>
    public InsightPeriod PreviousPeriod()
    {
        // The start stops at DateTime.MinValue, so the "all" period's previous period is empty.
        var duration = End - Start;
        return new InsightPeriod(Start - DateTime.MinValue < duration ? DateTime.MinValue : Start - duration, Start, Type);
    }
}

/// <summary>
/// InsightTimeRange → InsightPeriod 변환.
/// </summary>
public static class InsightTimeRangeExtensions
{
    public static InsightPeriod ToInsightPeriod(this InsightTimeRange range)
    {
        // Local time, so the month, year and week boundaries follow the user's calendar, not UTC.
        var now = DateTime.Now;
        switch (range)
        {
            case InsightTimeRange.ThisWeek:
                return new InsightPeriod(StartOfWeek(now), now, InsightPeriodType.Week);
            case InsightTimeRange.ThisMonth:
                return new InsightPeriod(new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind), now, InsightPeriodType.Month);
            case InsightTimeRange.ThisYear:
                return new InsightPeriod(new DateTime(now.Year, 1, 1, 0, 0, 0, now.Kind), now, InsightPeriodType.Year);
            case InsightTimeRange.All:
                return new InsightPeriod(DateTime.MinValue, now, InsightPeriodType.All);
            case InsightTimeRange.Week:
                // The plain Week/Month/Year ranges are rolling windows back from now, unlike the
                // This* ranges that start at a calendar boundary.
                return new InsightPeriod(now.AddDays(-7), now, InsightPeriodType.Week);
            case InsightTimeRange.Month:
                return new InsightPeriod(now.AddMonths(-1), now, InsightPeriodType.Month);
            case InsightTimeRange.Year:
                return new InsightPeriod(now.AddYears(-1), now, InsightPeriodType.Year);
            default:
                // Any unrecognized range falls back to all time.
                return new InsightPeriod(DateTime.MinValue, now, InsightPeriodType.All);
        }
    }

    /// <summary>
    /// 로컬 자정 기준 '이번 주' 일요일 00:00 — DayOfWeek(Sun=0..Sat=6)로 계산.
    /// </summary>
    private static DateTime StartOfWeek(DateTime now)
    {
        var localMidnight = now.Date;                         // 00:00:00, Kind 유지(Local)
        // Weeks start on Sunday. For example, on Wednesday the offset is 3, so the start is Sunday
        // 00:00, three days earlier.
        var dayOffset = (int)localMidnight.DayOfWeek;         // Sun=0, Mon=1, ..., Sat=6
        return localMidnight.AddDays(-dayOffset);             // 이번 주 일요일 00:00
    }
}

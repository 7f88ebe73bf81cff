/*
 * Formats dates with the injected locale and turns a Korean search query into an optional time
 * range plus the query with its date words removed. Keywords are checked in a fixed order, then a
 * month-day pattern. Ranges are built in the locale's time zone and end one second before the next
 * period starts. When nothing matches, both bounds are null and the raw input comes back.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanrera.Windows.Utilities;

public sealed class DateExtensions
{
    private readonly EmailLocale _locale;

    public DateExtensions(EmailLocale locale)
    {
        _locale = locale;
    }

    public string WeekdayString(DateTimeOffset date) => _locale.Format(date, "ddd");

    public string FormattedFullDate(DateTimeOffset date) => _locale.FormatTemplate(date, "yMMMdE");

    public readonly record struct ParsedNaturalDate(DateTimeOffset? From, DateTimeOffset? To, string CleanedQuery);

    private static readonly Regex MonthDayRegex = new(@"(\d{1,2})월\s*(\d{1,2})일", RegexOptions.Compiled);

    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The first keyword found wins, so a query holding both the today and yesterday words gets
    /// today's range. raw must not be null.
    /// </summary>
    public ParsedNaturalDate ParseKoreanNaturalDate(string raw)
    {
        string trimmed = raw.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            // Blank input returns the original string, untrimmed.
            return new ParsedNaturalDate(null, null, raw);
        }

        TimeZoneInfo tz = _locale.TimeZone;
        DateTimeOffset nowInTz = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);

        if (trimmed.Contains("오늘"))
        {
            var (start, end) = DayRange(nowInTz);
            return new ParsedNaturalDate(start, end, Cleanup(new[] { "오늘" }, trimmed));
        }

        if (trimmed.Contains("어제"))
        {
            var (start, end) = DayRange(nowInTz.AddDays(-1));
            return new ParsedNaturalDate(start, end, Cleanup(new[] { "어제" }, trimmed));
        }

        if (trimmed.Contains("지난주") || trimmed.Contains("지난 주"))
        {
            // Goes seven days back, then takes the Monday-based week that contains that day: on
            // Wednesday the 10th this spans Monday the 1st 00:00:00 to Sunday the 7th 23:59:59.
            var (start, end) = WeekRangeContaining(nowInTz.AddDays(-7));
            return new ParsedNaturalDate(start, end, Cleanup(new[] { "지난주", "지난 주" }, trimmed));
        }

        if (trimmed.Contains("이번주") || trimmed.Contains("이번 주"))
        {
            var (start, end) = WeekRangeContaining(nowInTz);
            return new ParsedNaturalDate(start, end, Cleanup(new[] { "이번주", "이번 주" }, trimmed));
        }

        var match = MonthDayRegex.Match(trimmed);
        if (match.Success)
        {
            int month = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            int day = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // These bounds are coarse only. A day missing from a month, such as 2월 30일, is
            // rejected per year by TryMakeDate.
            if (month < 1 || month > 12 || day < 1 || day > 31)
            {
                return new ParsedNaturalDate(null, null, raw);
            }

            int todayYear = nowInTz.Year;
            // Dates are taken as past: this year is tried first, then last year. On 5 March, 12월
            // 25일 resolves to last December. If neither year has the day, the loop ends and
            // nothing matches.
            foreach (int candidateYear in new[] { todayYear, todayYear - 1 })
            {
                if (!TryMakeDate(candidateYear, month, day, tz, out var date))
                {
                    continue;
                }

                // Compares whole days, so today itself is accepted.
                if (StartOfDay(date, tz) > StartOfDay(nowInTz, tz))
                {
                    continue;
                }

                var (start, end) = DayRange(date);
                string cleaned = WhitespaceRegex.Replace(MonthDayRegex.Replace(trimmed, " "), " ").Trim();
                return new ParsedNaturalDate(start, end, cleaned);
            }
        }

        return new ParsedNaturalDate(null, null, raw);
    }

    private static DateTimeOffset StartOfDay(DateTimeOffset date, TimeZoneInfo tz)
    {
        DateTimeOffset converted = TimeZoneInfo.ConvertTime(date, tz);
        return new DateTimeOffset(converted.Year, converted.Month, converted.Day, 0, 0, 0, converted.Offset);
    }

    private static DateTimeOffset StartOfWeek(DateTimeOffset date, TimeZoneInfo tz)
    {
        DateTimeOffset d = StartOfDay(date, tz);
        // DayOfWeek counts Sunday as 0, so (n + 6) % 7 is the number of days since Monday: Sunday
        // 0 → 6, Wednesday 3 → 2.
        int daysFromMonday = ((int)d.DayOfWeek + 6) % 7;
        return d.AddDays(-daysFromMonday);
    }

    private static bool TryMakeDate(int year, int month, int day, TimeZoneInfo tz, out DateTimeOffset result)
    {
        if (day > DateTime.DaysInMonth(year, month))
        {
            result = default;
            return false;
        }

        // With Unspecified kind, GetUtcOffset reads this as wall-clock time in tz, so the offset
        // is that zone's offset on that date.
        DateTime localDate = new(year, month, day, 0, 0, 0, DateTimeKind.Unspecified);
        TimeSpan offset = tz.GetUtcOffset(localDate);
        result = new DateTimeOffset(localDate, offset);
        return true;
    }

    private (DateTimeOffset start, DateTimeOffset end) DayRange(DateTimeOffset starting)
    {
        DateTimeOffset start = StartOfDay(starting, _locale.TimeZone);
        DateTimeOffset end = start.AddDays(1).AddSeconds(-1);
        return (start, end);
    }

    private (DateTimeOffset start, DateTimeOffset end) WeekRangeContaining(DateTimeOffset containing)
    {
        DateTimeOffset start = StartOfWeek(containing, _locale.TimeZone);
        DateTimeOffset end = start.AddDays(7).AddSeconds(-1);
        return (start, end);
    }

    private string Cleanup(string[] tokens, string raw)
    {
        string result = raw;
        foreach (string token in tokens)
        {
            // Tokens become spaces so neighbouring words stay apart until whitespace is collapsed.
            result = result.Replace(token, " ");
        }

        return WhitespaceRegex.Replace(result, " ").Trim();
    }
}

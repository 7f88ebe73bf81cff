/*
 * Holds one recurrence rule as fields and converts between it and an RRULE text line. TryParse
 * splits the line on ';' and '=' into key/value pairs, fills the fields, and returns null unless a
 * known FREQ was seen. ParseUntil and TryParseByDay handle the two value forms that need more than
 * an integer. ToRRuleString writes the fields back in a fixed key order, so a parsed rule comes
 * back normalized rather than character for character. DayCodes serves both directions and its
 * order must match the DayOfWeek numbering.
 */
using System.Globalization;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// RRULE(RFC5545) 파서·생성기.
/// </summary>
public sealed class CalendarRecurrenceRule
{
    /// <summary>DAILY·WEEKLY·MONTHLY·YEARLY.</summary>
    public CalendarRecurrenceFreq Freq { get; set; }

    /// <summary>반복 간격(INTERVAL). 미지정 시 1.</summary>
    public int Interval { get; set; } = 1;

    /// <summary>BYDAY 항목 — (순번, 요일), 순번이 0 이면 매번.</summary>
    public List<(int Ordinal, DayOfWeek Day)> ByDays { get; } = new();

    /// <summary>BYMONTHDAY 항목(1~31).</summary>
    public List<int> ByMonthDays { get; } = new();

    /// <summary>BYMONTH 항목(1~12).</summary>
    public List<int> ByMonths { get; } = new();

    /// <summary>COUNT — 발생 횟수. 문자열 생성 시 UNTIL 보다 우선한다.</summary>
    public int? Count { get; set; }

    /// <summary>UNTIL — 지정 시각까지(포함, 로컬 시각).</summary>
    public DateTime? Until { get; set; }

    /// <summary>
    /// RRULE 한 줄을 파싱. "RRULE:FREQ=..." 또는 "FREQ=..." 형태를 허용한다.
    /// FREQ 가 없거나 모르는 빈도면 null.
    /// </summary>
    public static CalendarRecurrenceRule? TryParse(string? line)
    {
        var trimmed = line?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        if (trimmed.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed["RRULE:".Length..];
        }

        // Early exit for text with no FREQ at all; a 'FREQ=' that appears only inside another
        // value still ends as null through hasFreq.
        if (!trimmed.Contains("FREQ=", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var result = new CalendarRecurrenceRule();
        var hasFreq = false;

        // Empty segments from doubled or trailing ';' are dropped, and keys the switch does not
        // list, such as WKST or BYSETPOS, are silently ignored.
        foreach (var item in trimmed.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = item.Split('=', 2);
            if (kv.Length != 2)
            {
                continue;
            }
            var key = kv[0].Trim().ToUpperInvariant();
            var value = kv[1].Trim();

            switch (key)
            {
                case "FREQ":
                    switch (value.ToUpperInvariant())
                    {
                        case "DAILY":
                            result.Freq = CalendarRecurrenceFreq.Daily;
                            hasFreq = true;
                            break;
                        case "WEEKLY":
                            result.Freq = CalendarRecurrenceFreq.Weekly;
                            hasFreq = true;
                            break;
                        case "MONTHLY":
                            result.Freq = CalendarRecurrenceFreq.Monthly;
                            hasFreq = true;
                            break;
                        case "YEARLY":
                            result.Freq = CalendarRecurrenceFreq.Yearly;
                            hasFreq = true;
                            break;
                        // An unrecognized frequency such as HOURLY rejects the whole rule at once
                        // rather than falling back to a default.
                        default:
                            return null;
                    }
                    break;
                case "INTERVAL":
                    // A non-numeric or below-1 INTERVAL leaves the default 1 in place; COUNT
                    // likewise stays null.
                    if (int.TryParse(value, out var interval) && interval >= 1)
                    {
                        result.Interval = interval;
                    }
                    break;
                case "COUNT":
                    if (int.TryParse(value, out var count) && count >= 1)
                    {
                        result.Count = count;
                    }
                    break;
                case "UNTIL":
                    // An unreadable UNTIL sets Until to null, which also clears an earlier UNTIL
                    // in the same line.
                    result.Until = ParseUntil(value);
                    break;
                case "BYDAY":
                    // Repeated BYDAY, BYMONTHDAY or BYMONTH keys append to the lists instead of
                    // replacing them, and bad entries are dropped one by one.
                    foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (TryParseByDay(raw.Trim(), out var ordinal, out var day))
                        {
                            result.ByDays.Add((ordinal, day));
                        }
                    }
                    break;
                case "BYMONTHDAY":
                    foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(raw.Trim(), out var md) && md is >= 1 and <= 31)
                        {
                            result.ByMonthDays.Add(md);
                        }
                    }
                    break;
                case "BYMONTH":
                    foreach (var raw in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (int.TryParse(raw.Trim(), out var month) && month is >= 1 and <= 12)
                        {
                            result.ByMonths.Add(month);
                        }
                    }
                    break;
            }
        }

        // Example: 'RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,-1FR' gives Weekly, Interval 2, and
        // ByDays (0, Monday) and (-1, Friday).
        return hasFreq ? result : null;
    }

    /// <summary>RFC5545 UNTIL — UTC 표기(끝의 Z), 유동 시각, 날짜만 형태를 받는다.</summary>
    private static DateTime? ParseUntil(string value)
    {
        // Forms are tried from most to least specific. A value with the Z suffix is read as UTC
        // and then converted, so every successful branch returns Local kind.
        if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc))
        {
            return utc.ToLocalTime();
        }
        if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var floating))
        {
            return DateTime.SpecifyKind(floating, DateTimeKind.Local);
        }
        // The date-only form is tried last; a value D yields D at 23:59:59 local, which
        // ToRRuleString later writes back as a full UTC date-time.
        if (DateTime.TryParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
        {
            // 그날 끝까지 걸리도록 — 다음 날 0:00 직전 1초
            return DateTime.SpecifyKind(date.Date.AddDays(1).AddSeconds(-1), DateTimeKind.Local);
        }
        return null;
    }

    /// <summary>BYDAY 항목 — 요일 2자리 앞에 옵션으로 순번이 붙는다(+1MO, -2FR).</summary>
    private static bool TryParseByDay(string token, out int ordinal, out DayOfWeek day)
    {
        ordinal = 0;
        day = DayOfWeek.Sunday;
        if (token.Length < 2)
        {
            return false;
        }

        // The day code is the last two characters, matched case-insensitively, so 'mo' and 'MO'
        // both work; anything before them is the ordinal.
        var codeToken = token[^2..].ToUpperInvariant();
        var index = Array.IndexOf(DayCodes, codeToken);
        if (index < 0)
        {
            return false;
        }
        day = (DayOfWeek)index;

        var prefix = token[..^2];
        // '+1' and '-2' parse with their sign, and an empty prefix leaves ordinal 0, meaning every
        // such weekday.
        if (prefix.Length > 0 && !int.TryParse(prefix, out ordinal))
        {
            return false;
        }

        return true;
    }

    /// <summary>DayOfWeek.Sunday=0 정합 요일 코드표.</summary>
    private static readonly string[] DayCodes = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

    /// <summary>"RRULE:FREQ=.." 한 줄 생성 — TryParse 의 역.</summary>
    public string ToRRuleString()
    {
        var parts = new List<string>();
        var freqString = Freq switch
        {
            CalendarRecurrenceFreq.Daily => "DAILY",
            CalendarRecurrenceFreq.Weekly => "WEEKLY",
            CalendarRecurrenceFreq.Monthly => "MONTHLY",
            _ => "YEARLY",
        };
        parts.Add($"FREQ={freqString}");
        // Interval 1 is the default and is omitted, so a parsed INTERVAL=1 is not written back.
        if (Interval > 1)
        {
            parts.Add($"INTERVAL={Interval}");
        }

        if (ByDays.Count > 0)
        {
            // Positive ordinals are written without '+', so '+1MO' comes back as '1MO';
            // DayCodes[(int)Day] relies on the same index order as parsing.
            var items = ByDays.Select(b => (b.Ordinal != 0 ? b.Ordinal.ToString(CultureInfo.InvariantCulture) : "") + DayCodes[(int)b.Day]);
            parts.Add("BYDAY=" + string.Join(",", items));
        }
        if (ByMonthDays.Count > 0)
        {
            parts.Add("BYMONTHDAY=" + string.Join(",", ByMonthDays));
        }
        if (ByMonths.Count > 0)
        {
            parts.Add("BYMONTH=" + string.Join(",", ByMonths));
        }

        // COUNT wins over UNTIL: if both are set, only COUNT is written and Until is dropped from
        // the text.
        if (Count is { } count)
        {
            parts.Add($"COUNT={count}");
        }
        else if (Until is { } until)
        {
            // ToUniversalTime treats an Until of Unspecified kind as local; the output uses the Z
            // form, which is the first form ParseUntil accepts.
            parts.Add("UNTIL=" + until.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture));
        }

        return "RRULE:" + string.Join(";", parts);
    }

    /// <summary>recurrence 배열에서 RRULE 줄만 골라낸다. 없으면 null.</summary>
    public static string? FirstRRule(IReadOnlyList<string>? recurrence)
        => recurrence?.FirstOrDefault(r => r != null && r.TrimStart().StartsWith("RRULE", StringComparison.OrdinalIgnoreCase));
}

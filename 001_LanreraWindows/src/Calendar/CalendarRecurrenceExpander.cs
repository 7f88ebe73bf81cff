using System.Globalization;

namespace Lanrera.Windows.Calendar;

/// <summary>
/// RRULE 시리즈 마스터의 발생(instance)들을 조회 범위 안에서 계산해, 뷰가 그대로 쓸 수
/// 있는 항목 컬렉션으로 만든다.
///
/// 설계 원칙:
/// <list type="bullet">
///   <item>본체는 저장·동기화 원형을 절대 변경하지 않는다. 이 확장은 read-model 레이어에서만
///         동작하고, write 경로(드래그·수정·삭제)는 본체 행을 호출 측이 그대로 받는다.</item>
///   <item>가상 발생의 Id는 "{masterId}{VirtualIdSeparator}{yyyyMMdd'T'HHmmss}" 합성 문자열.</item>
///   <item>예외(편집된 발생) 처리: 프로바이더는 RRULE 마스터와 별도로 발생별 변경을
///         별도 행(recurringEventId = master.id, originalStartDate = 원래 시작)으로 동기화한다.
///         같은 (RecurringEventId, OriginalStartDate) 판별자가 있으면 실제 행을 채택하고
///         가상 행은 버린다(중복 방지).</item>
/// </list>
/// </summary>
public static class CalendarRecurrenceExpander
{
    /// <summary>가상 발생 Id 구분자.</summary>
    public const string VirtualIdSeparator = "::occ::";

    /// <summary>마스터당 발생수 상한(COUNT 미지정·매우 촘촘한 규칙의 폭주 방지).</summary>
    private const int MaxOccurrencesPerMaster = 1000;

    /// <summary>열거 반복 가드 — 무한 루프 방어.</summary>
    private const int MaxIterations = 50000;

    /// <summary>시리즈 마스터(편집되지 않은 발생)인가.</summary>
    public static bool IsRecurringMaster(RemindItem item)
        => string.IsNullOrEmpty(item.RecurringEventId) && CalendarRecurrenceRule.FirstRRule(item.Recurrence) != null;

    /// <summary>확장이 합성한 가상 발생인가.</summary>
    public static bool IsVirtualInstance(RemindItem item)
        => item.Id.Contains(VirtualIdSeparator, StringComparison.Ordinal);

    /// <summary>가상 발생에서 시리즈 마스터 Id를 역추출(라우팅·판별용).</summary>
    public static string? MasterIdOf(string id)
    {
        // Returns null when the separator is missing or sits at index 0, so a plain row id or an
        // id with an empty master part never yields a master id.
        var idx = id.IndexOf(VirtualIdSeparator, StringComparison.Ordinal);
        return idx > 0 ? id[..idx] : null;
    }

    /// <summary>
    /// 로드된 항목들로부터 [lower, upper] 범위의 발생 목록을 만든다.
    /// <paramref name="extraMasters"/>는 조회 창 밖에서 시작한 반복 마스터 보강분이다.
    /// </summary>
    public static IReadOnlyList<RemindItem> ExpandForRange(
        IReadOnlyList<RemindItem> loaded, IReadOnlyList<RemindItem> extraMasters,
        DateTime lower, DateTime upper)
    {
        // 마스터 풀: 로드분 + 보강분(Id 기준 중복 제거, 로드분 우선).
        var byId = new Dictionary<string, RemindItem>(StringComparer.Ordinal);
        // Loaded rows overwrite by Id first, and TryAdd then keeps the loaded copy when an extra
        // master has the same Id.
        foreach (var x in loaded) byId[x.Id] = x;
        foreach (var x in extraMasters) byId.TryAdd(x.Id, x);
        var all = byId.Values.ToList();

        // 발생 예외 판별자 집합.
        var exceptions = new HashSet<(string MasterId, DateTime OrigStart)>();
        var exceptionMasters = new HashSet<string>(StringComparer.Ordinal);
        foreach (var x in all)
        {
            if (string.IsNullOrEmpty(x.RecurringEventId)) continue;
            exceptionMasters.Add(x.RecurringEventId);
            // An exception row with no OriginalStartDate falls back to its own Date, so it
            // suppresses only the occurrence that starts at that instant.
            var os = x.OriginalStartDate ?? x.Date;
            exceptions.Add((x.RecurringEventId, os));
        }

        var result = new List<RemindItem>(all.Count);
        foreach (var m in all)
        {
            // 취소된 행(Status=cancelled)은 표시하지 않는다.
            if (string.Equals(m.Status, "cancelled", StringComparison.OrdinalIgnoreCase)) continue;

            // Non-recurring rows, including exception rows that carry RecurringEventId, pass
            // through unchanged.
            if (!IsRecurringMaster(m))
            {
                result.Add(m);
                continue;
            }

            // 예외 행이 마스터의 externalEventId를 가리키면 발생 판별도 그 id로 한다
            // (편집된 발생만 실제 행으로 따로 들어와 있다).
            var exceptionKey = !string.IsNullOrEmpty(m.ExternalEventId) && exceptionMasters.Contains(m.ExternalEventId)
                ? m.ExternalEventId
                : m.Id;

            // Only the first RRULE in Recurrence drives expansion; any further rules are ignored.
            var rule = CalendarRecurrenceRule.TryParse(CalendarRecurrenceRule.FirstRRule(m.Recurrence));
            if (rule == null)
            {
                result.Add(m); // 파싱 불가 → 마스터를 그대로 표시(내용 보존).
                continue;
            }

            // A missing or non-positive span falls back to one day for all-day items and one hour
            // otherwise, so every occurrence still has a visible length.
            var endSpan = (m.EndDate ?? m.ResolvedEndDate) - m.Date;
            if (endSpan <= TimeSpan.Zero) endSpan = m.IsAllDay ? TimeSpan.FromDays(1) : TimeSpan.FromHours(1);

            var emitted = 0;
            foreach (var occStart in EnumerateOccurrences(rule, m.Date))
            {
                // Occurrences come in ascending order, so the first one past upper or past UNTIL
                // ends the series.
                if (occStart > upper) break;
                if (rule.Until is { } u && occStart > u) break;
                var occEnd = occStart + endSpan;
                // An occurrence that ends exactly at lower is treated as outside the range and
                // skipped; it is not a break, because later ones may overlap.
                if (occEnd <= lower) continue;
                // The key uses m.Id or the master's ExternalEventId, so an exception row must store
                // one of them in RecurringEventId and the exact original start for this match to hit.
                if (exceptions.Contains((m.Id, occStart)) || exceptions.Contains((exceptionKey, occStart))) continue; // 발생별 예외가 실제 행으로 존재

                // The occurrence at the series start reuses the master row itself, so edits on it
                // go to the stored row rather than to a virtual copy.
                result.Add(occStart == m.Date ? m : MakeVirtualInstance(m, occStart, occEnd));
                // At most MaxOccurrencesPerMaster items are emitted per master, counted after the
                // range and exception filters.
                if (++emitted >= MaxOccurrencesPerMaster) break;
            }
        }
        return result;
    }

    /// <summary>시리즈 시작일부터 발생을 시간순으로 생산(RFC 5545 §3.3.10 — 시작은
    /// 첫 발생). COUNT가 있으면 그 개수에서 멈춘다.</summary>
    public static IEnumerable<DateTime> EnumerateOccurrences(CalendarRecurrenceRule rule, DateTime start)
    {
        // The series start is always yielded first, even when it does not match BYDAY or
        // BYMONTHDAY, and it counts toward COUNT.
        yield return start;
        var produced = 1;
        // With COUNT=1 the series is only the start itself.
        if (rule.Count is { } c && produced >= c) yield break;

        foreach (var raw in EnumerateRaw(rule, start))
        {
            // 시작일은 이미 냈으므로 그 이하는 건너뛴다.
            if (raw <= start) continue;
            yield return raw;
            if (rule.Count is { } cc && ++produced >= cc) yield break;
            // A hard stop after MaxIterations results, for rules with no COUNT.
            if (produced >= MaxIterations) yield break;
        }
    }

    /// <summary>규칙 빈도별로 발생 후보를 생산 — 상위에서 하한 필터.</summary>
    private static IEnumerable<DateTime> EnumerateRaw(CalendarRecurrenceRule rule, DateTime start)
    {
        switch (rule.Freq)
        {
            case CalendarRecurrenceFreq.Daily:
                var occ = start;
                // No Interval check is made here, so an Interval of 0 would repeat the same date
                // until the iteration cap.
                for (var i = 0; i < MaxIterations; i++)
                {
                    yield return occ;
                    occ = occ.AddDays(rule.Interval);
                }
                break;

            case CalendarRecurrenceFreq.Weekly:
            {
                var days = rule.ByDays.Count > 0
                    ? rule.ByDays.Select(b => b.Day).Distinct().OrderBy(d => (int)d).ToList()
                    : new List<DayOfWeek> { start.DayOfWeek };
                var timeOfDay = start.TimeOfDay;
                // 일요일 시작 주간 고정 좌표.
                var weekAnchor = start.Date.AddDays(-(int)start.DayOfWeek);
                // wk counts weeks, so the loop ends after MaxIterations weeks, not after
                // MaxIterations intervals.
                for (var wk = 0; wk < MaxIterations; wk += rule.Interval)
                {
                    var weekStart = weekAnchor.AddDays(wk * 7);
                    foreach (var d in days)
                    {
                        var occ2 = weekStart.AddDays((int)d) + timeOfDay;
                        if (occ2 >= start) yield return occ2;
                    }
                }
                break;
            }

            case CalendarRecurrenceFreq.Monthly:
            {
                var timeOfDay = start.TimeOfDay;
                var monthBuffer = new List<DateTime>(4);
                for (var mi = 0; mi < MaxIterations; mi++)
                {
                    // Months are stepped from the first day of the month, so a start on the 31st
                    // still advances one calendar month each step.
                    var anchor = AddMonthsSafe(start.Date, mi * rule.Interval);
                    // 기준 월의 연·월로 발생 날짜를 구성.
                    var year = anchor.Year;
                    var month = anchor.Month;
                    monthBuffer.Clear();
                    if (rule.ByDays.Count > 0)
                    {
                        foreach (var (ord, day) in rule.ByDays)
                        {
                            // A BYDAY with ordinal 0 (a plain weekday) is taken as the first such
                            // weekday in the month, not every one.
                            var n = ord == 0 ? 1 : ord;
                            if (NthWeekdayOfMonth(year, month, day, n) is { } d2)
                                monthBuffer.Add(d2 + timeOfDay);
                        }
                    }
                    else
                    {
                        var dayNums = rule.ByMonthDays.Count > 0 ? rule.ByMonthDays : new List<int> { start.Day };
                        foreach (var dn in dayNums)
                        {
                            // Month days beyond the month's length are skipped, for example day 31
                            // in April. Negative or zero BYMONTHDAY values are not handled here.
                            if (dn <= DateTime.DaysInMonth(year, month))
                                monthBuffer.Add(new DateTime(year, month, dn) + timeOfDay);
                        }
                    }
                    // Candidates are sorted so that ascending order holds within a month. Without
                    // this, the range break upstream could cut the series off early.
                    monthBuffer.Sort();
                    foreach (var occ3 in monthBuffer)
                        if (occ3 >= start) yield return occ3;
                }
                break;
            }

            default: // Yearly
            {
                var timeOfDay = start.TimeOfDay;
                var months = rule.ByMonths.Count > 0
                    ? rule.ByMonths.OrderBy(m => m).ToList()
                    : new List<int> { start.Month };
                // Only the first BYMONTHDAY value is used for yearly rules.
                var dayNum = rule.ByMonthDays.Count > 0 ? rule.ByMonthDays[0] : start.Day;
                for (var yr = 0; yr < MaxIterations; yr++)
                {
                    var year = start.Year + yr * rule.Interval;
                    foreach (var mo in months)
                    {
                        if (rule.ByDays.Count > 0)
                        {
                            var dayBuffer = new List<DateTime>();
                            foreach (var (ord, day) in rule.ByDays)
                                if (NthWeekdayOfMonth(year, mo, day, ord == 0 ? 1 : ord) is { } d4)
                                    dayBuffer.Add(d4 + timeOfDay);
                            dayBuffer.Sort();
                            foreach (var occ5 in dayBuffer)
                                if (occ5 >= start) yield return occ5;
                            continue;
                        }
                        // Skips an impossible date such as February 29 in a non-leap year rather
                        // than moving it.
                        if (dayNum > DateTime.DaysInMonth(year, mo)) continue;
                        var occ4 = new DateTime(year, mo, dayNum) + timeOfDay;
                        if (occ4 >= start) yield return occ4;
                    }
                }
                break;
            }
        }
    }

    /// <summary>해당 월 1일 기준의 월 가산 — 시작일 일자가 없는 달에서도 기준 월이 밀리지 않는다.</summary>
    private static DateTime AddMonthsSafe(DateTime date, int months)
    {
        var baseMonth = new DateTime(date.Year, date.Month, 1);
        return baseMonth.AddMonths(months);
    }

    /// <summary>해당 월의 N번째 요일(음수는 말에서 거꾸로). 범위 밖이면 null.</summary>
    private static DateTime? NthWeekdayOfMonth(int year, int month, DayOfWeek day, int ordinal)
    {
        var daysInMonth = DateTime.DaysInMonth(year, month);
        if (ordinal > 0)
        {
            var first = new DateTime(year, month, 1);
            var offset = ((int)day - (int)first.DayOfWeek + 7) % 7;
            // For example, with the 1st on a Tuesday and a Friday target, offset = (5-2+7)%7 = 3,
            // and ordinal 2 gives 1+3+7 = day 11.
            var dayNum = 1 + offset + (ordinal - 1) * 7;
            return dayNum > daysInMonth ? null : new DateTime(year, month, dayNum);
        }
        if (ordinal < 0)
        {
            var last = new DateTime(year, month, daysInMonth);
            var offset = ((int)last.DayOfWeek - (int)day + 7) % 7;
            // For example, in a 30-day month whose last day is a Thursday, a Monday target gives
            // offset 3; ordinal -1 gives day 27 and ordinal -2 gives day 20.
            var dayNum = daysInMonth - offset + (ordinal + 1) * 7;
            return dayNum < 1 ? null : new DateTime(year, month, dayNum);
        }
        return null;
    }

    /// <summary>마스터 행 속성을 물려받은 가상 발생 행을 만든다(Id 합성, 본체 행과 분리).</summary>
    private static RemindItem MakeVirtualInstance(RemindItem master, DateTime occStart, DateTime occEnd)
        => new()
        {
            Id = master.Id + VirtualIdSeparator + occStart.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture),
            EmailId = master.EmailId,
            Date = occStart,
            EndDate = occEnd,
            IsAllDay = master.IsAllDay,
            Note = master.Note,
            Provider = master.Provider,
            CalendarId = master.CalendarId,
            // 가상 발생은 프로바이더 id를 갖지 않는다.
            ExternalEventId = null,
            Title = master.Title,
            TimeZoneIdentifier = master.TimeZoneIdentifier,
            Location = master.Location,
            CreatedAt = master.CreatedAt,
            UpdatedAt = master.UpdatedAt,
            ColorId = master.ColorId,
            Status = master.Status,
            HtmlLink = master.HtmlLink,
            HangoutLink = master.HangoutLink,
            Recurrence = null, // 가상 발생은 반복 없음
            RecurringEventId = master.Id,
            OriginalStartDate = occStart,
            OriginalStartTimeZone = master.TimeZoneIdentifier,
            Attendees = master.Attendees,
            Organizer = master.Organizer,
            Creator = master.Creator,
            Reminders = master.Reminders,
            Transparency = master.Transparency,
            Visibility = master.Visibility,
            GuestsCanModify = master.GuestsCanModify,
            Etag = null, // 가상 발생은 프로바이더 본체가 아님
            Sequence = master.Sequence,
            ConferenceData = master.ConferenceData,
            Source = master.Source,
            Attachments = master.Attachments,
            ExtendedProperties = master.ExtendedProperties,
        };
}

using Lanrera.Windows.AiProposal.Services;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;
using Serilog;

namespace Lanrera.Windows.Views.Proposal;

/// <summary>Selectable calendar row option — a writable remote calendar.
///     <c>Label</c> is built with a real em dash, so it cannot round-trip
///     through the <c>\uXXXX</c> escape gate.</summary>
public sealed record RemindCalendarOption(
    string Id, string Label, string ColorHex, string Name = "", string AccountEmail = "");

/// <summary>Selectable-calendar + date helpers for the remind
///     composer. <b>Input-free</b>: the filter / set / close rules kept
///     pure, callable from a unit test without an <c>ICommand</c> argument.</summary>
public static class RemindComposer
{
    // ── The shared remote-schedule read — one definition feeds BOTH the calendar sheet
    // (via SelectableCalendars) and the Create path (RemindAsync), so the two sets stay identical.
    //
    // Only writable Google / Outlook calendars, ordered by account email, then primary first,
    // then by Name.
    // ponsignore-disable-next-line POS011 -- shared catalogue read for SelectableCalendars AND RemindAsync; tests/smoke RemindComposer_LoadWritableRemote_FiltersOrdersProject
    private static List<SidebarCalendarItem> LoadWritableRemote()
    {
        try
        {
            // A fresh store on each call, so the picker and the Create path both see the current
            // state file rather than a cached copy.
            return new CalendarSidebarStateStore().LoadCalendars()
                .Where(c => (string.Equals(c.Provider, "google", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Provider, "outlook", StringComparison.OrdinalIgnoreCase))
                    && c.IsWritable)
                .OrderBy(c => c.AccountEmail, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(c => c.IsPrimary)
                .ThenBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex) // ponsignore-disable-next-line POS020 -- sidebar state read: hide the calendar row, sheet still opens
        {
            // Returning an empty list hides the calendar row while the sheet still opens.
            Log.Warning(ex, "[RemindComposer] 캘린더 목록 적재 실패 — 선택 행 숨김");
            return [];
        }
    }

    /// <summary>Writable remote calendars for the picker — every
    ///     signed-in account's, in the shared order above. The owning
    ///     account is carried in <see cref="RemindCalendarOption.AccountEmail"/>
    ///     (the <i>exact</i> email — never parsed back out of the
    ///     display-only em-dash label).</summary>
    public static IReadOnlyList<RemindCalendarOption> SelectableCalendars()
        => LoadWritableRemote()
            .Select(c => new RemindCalendarOption(c.Id, $"{c.Name} — {c.AccountEmail}", c.ColorHex, c.Name, c.AccountEmail))
            .ToList();

    /// <summary>True once the set step (<paramref name="index"/>, 0-based) is the last of
    ///     <paramref name="count"/> sets, or when there is at most one set.</summary>
    public static bool ClosesAfterSet(int count, int index) => count <= 1 || index >= count - 1;

    /// <summary>Per-language date grammar for the week row's weekday axis.
    ///     Unknown languages fall back to the English pattern.</summary>
    public static string WeekdayDatePattern(string twoLetterLanguage) => twoLetterLanguage switch
    {
        "ko" => "MMMM d일 dddd",
        "ja" => "M月d日 dddd",
        "fr" => "dddd d MMMM",
        "es" => "dddd, d 'de' MMMM",
        _ => "dddd, MMMM d", // the current en pattern, verbatim
    };

    /// <summary>The panel calendar's week-start day — the user's region setting
    ///     (<see cref="RegionSettings.FirstDayOfWeek"/>).</summary>
    public static DayOfWeek FirstDayOfWeek => RegionSettings.FirstDayOfWeek;

    /// <summary>The seven <see cref="DayOfWeek"/> values in display order, starting on
    ///     <paramref name="firstDay"/> and wrapping once — panel calendar header labels, aligned under
    ///     the grid columns.</summary>
    public static IReadOnlyList<DayOfWeek> WeekdayOrder(DayOfWeek firstDay)
        => Enumerable.Range(0, 7)
            .Select(i => (DayOfWeek)(((int)firstDay + i) % 7))
            .ToList();

    /// <summary>The month grid origin: the month's first day, walked back until the cell
    ///     lands on <paramref name="firstDay"/> — local-date arithmetic, never a
    ///     UTC round trip.</summary>
    public static DateTime GridStart(DateTime displayedMonth, DayOfWeek firstDay)
    {
        // Rebuilt from year and month only, so any time of day on the input is dropped and the
        // origin is always midnight of the 1st.
        var first = new DateTime(displayedMonth.Year, displayedMonth.Month, 1);
        // Days to step back from the 1st to the week-start column; adding 7 keeps the operand
        // non-negative before the modulo. Example: the 1st on a Wednesday (3) with a Monday start
        // (1) gives (3 - 1 + 7) % 7 = 2, so the grid opens on the Monday two days earlier.
        var back = ((int)first.DayOfWeek - (int)firstDay + 7) % 7;
        return first.AddDays(-back);
    }

    /// <summary>Page-roll duration (seconds) from the wheel delta — proportional to the
    ///     distance. Zero for a near-zero delta — no motion.</summary>
    public static double WheelRollSeconds(double distance)
        => Math.Abs(distance) < 0.5 ? 0.0 : Math.Abs(distance) / 1000.0;

    /// <summary>Page-roll progress → translate-Y fraction, a cosine ease-in-out so the roll is
    ///     smooth at both ends. Clamped to 0..1 before mapping.</summary>
    public static double WheelRollProgress(double progress)
    {
        var t = Math.Clamp(progress, 0.0, 1.0);
        // Maps 0 → 0, 0.5 → 0.5 and 1 → 1, with zero slope at both ends. Example: t = 0.25 gives
        // (1 - cos(π/4)) / 2 ≈ 0.146.
        return (1.0 - Math.Cos(Math.PI * t)) / 2.0;
    }

    /// <summary>The recessed board's reveal geometry: while inserting, the board is offset by the
    ///     anchored delta and the canvas starts at 0; while closing, the board keeps its current
    ///     position and the canvas is offset from it.</summary>
    /// <returns>The board's translate and the canvas's reveal-motion seed.</returns>
    public static (double Board, double Canvas) RevealPin(
        bool inserting, double currentY, double totalDelta, double aboveDelta, double anchor)
        => inserting
            ? (-anchor * totalDelta + aboveDelta, 0.0)
            : (currentY, currentY + anchor * totalDelta - aboveDelta);

    /// <summary>True when the sidebar catalogue holds at least one calendar for <paramref name="account"/>
    ///     (email, exact match) — the panel's emptiness gate.</summary>
    /// <remarks>Reads the sidebar STATE file, not the calendar provider.</remarks>
    public static bool HasCalendarsFor(string account) => AllCachedFor(account).Count > 0;

    /// <summary>The account's primary-calendar NAME (or the first calendar's, if none is primary),
    ///     or <c>null</c>. Null too when that name is empty or IS the bare account address —
    ///     repeating the account line as the calendar line adds no signal.</summary>
    public static string? PrimaryCalendarNameFor(string account)
    {
        var all = AllCachedFor(account);
        if (all.Count == 0) return null;
        // Falls back to the first cached calendar when none is marked primary; the list is not
        // empty here.
        var primary = all.FirstOrDefault(c => c.IsPrimary) ?? all[0];
        // Ordinal comparison against the account string, so a name that differs from the address
        // only in case is still returned.
        return string.IsNullOrEmpty(primary.Name) || primary.Name == account ? null : primary.Name;
    }

    private static List<SidebarCalendarItem> AllCachedFor(string account)
    {
        // Exact, case-sensitive email match with no provider or writability filter, unlike
        // LoadWritableRemote. Any read failure gives an empty list, so HasCalendarsFor reports
        // false.
        try { return new CalendarSidebarStateStore().LoadCalendars().Where(c => c.AccountEmail == account).ToList(); }
        catch { return []; }
    }

    /// <summary>Register <paramref name="row"/> on the chosen calendar through the shared
    ///     remind service. The picked calendar id is resolved from the live catalogue each
    ///     press; an id that no longer resolves, or a <c>null</c> id, passes no calendar.
    ///     Non-email rows and failures return <c>false</c>, never a throw.</summary>
    public static async Task<bool> RemindAsync(IMailRow row, DateTime date, string title, string? calendarId)
    {
        // Only email rows can be scheduled; any other IMailRow returns false before the catalogue
        // is read.
        if (row is not EmailEntity email) return false;
        try
        {
            // A null id passes no calendar, and so does an id missing from the writable list read
            // on this call, because FirstOrDefault yields null.
            var calendar = calendarId is null
                ? null
                : LoadWritableRemote().FirstOrDefault(c => c.Id == calendarId);

            // Any throw from resolving the provider or from the service lands in the catch below,
            // so the composer only ever sees true or false.
            return await RemindManager.FromServices(AppServices.RequireProvider())
                .RemindAsync(email, date, title, calendar);
        }
        catch (Exception ex) // ponsignore-disable-next-line POS020 -- never a throw into the composer
        {
            Log.Warning(ex, "[RemindComposer] schedule failed");
            return false;
        }
    }
}

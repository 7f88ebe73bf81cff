using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>
/// Culture-scoped formatter for the calendar date chips and month/year picker.
/// Every value is rendered with the <see cref="CultureInfo"/> passed in.
/// Format patterns may be overridden through the string source
/// <c>l</c>. Otherwise the culture's own patterns are used.
/// </summary>
public sealed class CalendarDateFormat
{
    /// <summary>Prefix of the edit chip label.</summary>
    public const string ChipPrefix = " 📅  ";

    /// <summary>
    /// The culture is kept so every ToString call uses the same month names and digits as the
    /// patterns chosen here.
    /// </summary>
    private readonly CultureInfo _culture;
    private readonly string _chipAllDay;
    private readonly string _chipTimed;
    private readonly string _displayAllDay;
    private readonly string _displayTimed;
    private readonly string _month;
    private readonly string _year;

    public CalendarDateFormat(CultureInfo culture, Func<string, string> l)
    {
        _culture = culture;
        var dtf = culture.DateTimeFormat;

        // A missing or blank key falls back to the culture's own pattern.
        _chipAllDay = Pick(l, "cal.chip.allDayFormat", dtf.LongDatePattern);
        // Timed chips join the short date and short time with one space, e.g. "M/d/yyyy h:mm tt"
        // for en-US.
        _chipTimed = Pick(l, "cal.chip.timedFormat", dtf.ShortDatePattern + " " + dtf.ShortTimePattern);

        // Display chips use the short-date (+short-time) form.
        _displayAllDay = Pick(l, "cal.dateChip.allDayFormat", dtf.ShortDatePattern);
        _displayTimed = Pick(l, "cal.dateChip.timedFormat", dtf.ShortDatePattern + " " + dtf.ShortTimePattern);

        // Month and year headings default to culture-independent patterns; only the names and
        // digits are localized.
        _month = Pick(l, "cal.picker.monthFormat", "MMMM");
        _year = Pick(l, "cal.picker.yearFormat", "yyyy");

        // The "t" specifier marks the AM/PM designator, so its presence means a 12-hour clock,
        // e.g. "h:mm tt" gives true and "HH:mm" false.
        Uses12Hour = dtf.ShortTimePattern.Contains('t');
        // Culture designators are culture data, not translation keys.
        AmLabel = string.IsNullOrEmpty(dtf.AMDesignator) ? "AM" : dtf.AMDesignator;
        PmLabel = string.IsNullOrEmpty(dtf.PMDesignator) ? "PM" : dtf.PMDesignator;

        // Narrow weekdays come from the string source as a comma-separated list.
        var narrow = l("cal.picker.narrowWeekdays");
        // An echoed key means no translation exists; without this check the key text would split
        // into one entry and still fall back, but only by chance of its length.
        var parts = narrow == "cal.picker.narrowWeekdays" ? Array.Empty<string>() : narrow.Split(',');
        // Anything but exactly seven entries falls back to the culture's names.
        NarrowWeekdays = parts.Length == 7
            ? parts.Select(p => p.Trim()).ToArray()
            : dtf.ShortestDayNames;
        // These labels take the source's result as is, so a missing entry shows the key text.
        TodayLabel = l("cal.today");
        HourLabel = l("remind.hour");
        MinuteLabel = l("remind.minute");
    }

    /// <summary>Culture these were built for.</summary>
    public string CultureName => _culture.Name;

    /// <summary>True when the culture's short time pattern uses an AM/PM designator.</summary>
    public bool Uses12Hour { get; }

    /// <summary>AM / PM designators of the culture, defaulting to "AM" / "PM".</summary>
    public string AmLabel { get; }
    public string PmLabel { get; }

    /// <summary>Seven narrow weekday header labels: the localized list when it
    /// holds exactly seven entries, otherwise the culture's shortest day names.
    /// </summary>
    public IReadOnlyList<string> NarrowWeekdays { get; }

    /// <summary>"Today" button label.</summary>
    public string TodayLabel { get; }

    /// <summary>"hour" / "minute" unit labels.</summary>
    public string HourLabel { get; }
    public string MinuteLabel { get; }

    /// <summary>
    /// Edit chip label for <paramref name="value"/>, prefixed with
    /// <see cref="ChipPrefix"/>.
    /// </summary>
    public string EditChipText(DateTime value, bool isAllDay)
        => ChipPrefix + value.ToString(isAllDay ? _chipAllDay : _chipTimed, _culture);

    /// <summary>Date chip label, without the leading prefix.</summary>
    public string DisplayChipText(DateTime value, bool isAllDay)
        => value.ToString(isAllDay ? _displayAllDay : _displayTimed, _culture);

    /// <summary>Picker month heading, e.g. "May".</summary>
    public string MonthLabel(DateTime month) => month.ToString(_month, _culture);

    /// <summary>Picker year heading, e.g. "2026".</summary>
    public string YearLabel(DateTime month) => month.ToString(_year, _culture);

    private static string Pick(Func<string, string> l, string key, string fallback)
    {
        var v = l(key);
        // A translation source returns the key itself when it has no entry, so an echoed key
        // counts as missing, as does a blank value.
        return !string.IsNullOrWhiteSpace(v) && v != key ? v : fallback;
    }
}

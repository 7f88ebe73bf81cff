/*
 * Lets the user pick a day and, unless the value is all-day, an hour and a minute, all held
 * against an optional lower bound. Show or Sync loads the value, bound and labels into fields, and
 * the grids are only filled once they call Rebuild. Every interaction (month arrows, day buttons,
 * hour and minute chips, AM/PM, the typed minute box) updates _month or _value and then calls
 * Rebuild, which clears and recreates every label, button and chip from those fields. Accepted
 * picks raise ValueChanged before the redraw.
 */
using System.Globalization;
using Lanrera.Windows.Views.Calendar;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Lanrera.Avalonia.Views.Calendar;

// A day picker, and for timed events an hour/minute picker next to it.
//
// The day grid lays seven days to a row, but every month's first weekday differs, so the
// row count cannot be a constant; the cells are rebuilt on each month change.
public partial class InspectorDatePopover : UserControl
{
    /// <summary>
    /// Minute chip values: NearestQuarter snaps to one of these, and a minute not found here counts
    /// as custom in BuildMinute.
    /// </summary>
    private static readonly int[] Quarters = [0, 15, 30, 45];

    private bool _isAllDay;
    private DateTime? _minimum;
    private CalendarDateFormat? _format;
    private DateTime _value = DateTime.Now;
    /// <summary>
    /// Always the first day of the shown month, so it can be compared directly with FirstOfMonth
    /// results.
    /// </summary>
    private DateTime _month = FirstOfMonth(DateTime.Today);

    // True while the minute box is open for a hand-typed minute.
    private bool _editingMinute;

    /// <summary>
    /// Raised with the new value only when a day, hour or minute pick is accepted; Show, Sync and
    /// month navigation never raise it.
    /// </summary>
    public event Action<DateTime>? ValueChanged;

    public InspectorDatePopover() => InitializeComponent();

    // Loads a value and its labels, and shows the month that holds the value.
    public void Show(DateTime value, bool isAllDay, DateTime? minimum, CalendarDateFormat format)
    {
        _value = value;
        _isAllDay = isAllDay;
        _minimum = minimum;
        _format = format;
        _month = FirstOfMonth(value);
        // An open minute box is dropped without committing its text.
        _editingMinute = false;
        // The null-conditional guards leave the captions empty and keep English AM/PM when no
        // format is given.
        TodayText.Text = format?.TodayLabel ?? "";
        HourCaption.Text = format?.HourLabel ?? "";
        MinuteCaption.Text = format?.MinuteLabel ?? "";
        AmButton.Content = format?.AmLabel ?? "AM";
        PmButton.Content = format?.PmLabel ?? "PM";
        Rebuild();
    }

    // Re-renders after a change made outside the popover, keeping the visible month
    // unless the value moved to another one.
    public void Sync(DateTime value, bool isAllDay, DateTime? minimum)
    {
        // Unlike Show, this leaves _format and _editingMinute as they were.
        _value = value;
        _isAllDay = isAllDay;
        _minimum = minimum;
        if (FirstOfMonth(value) != _month)
            _month = FirstOfMonth(value);
        Rebuild();
    }

    // Move one month backward or forward.
    private void OnPrevMonth(object? sender, RoutedEventArgs e)
    {
        // AddMonths on the 1st always lands on the 1st, so the _month invariant holds.
        _month = _month.AddMonths(-1);
        Rebuild();
    }

    private void OnNextMonth(object? sender, RoutedEventArgs e)
    {
        _month = _month.AddMonths(1);
        Rebuild();
    }

    // Jump back to the month containing today, for when the pane drifted away.
    private void OnTodayMonth(object? sender, RoutedEventArgs e)
    {
        _month = FirstOfMonth(DateTime.Today);
        Rebuild();
    }

    private void SelectDay(DateTime day)
    {
        // Keeps the current hour and minute when moving to another day. On the minimum's date a
        // kept time that falls before the minimum is raised to the minimum.
        var value = _isAllDay
            ? day.Date
            : day.Date.AddHours(_value.Hour).AddMinutes(_value.Minute);
        // Example: the minimum is the 5th at 14:30 and the kept time is 09:00, so picking the 5th
        // gives 09:00, which is raised to 14:30. All-day values skip this clamp; BuildDays
        // disables the earlier days instead.
        if (!_isAllDay && _minimum is { } minimum && value < minimum) value = minimum;
        _value = value;
        ValueChanged?.Invoke(value);
        Rebuild();
    }

    private void SetTime(int hour, int minute)
    {
        // Out-of-range input is pinned rather than rejected, e.g. hour 25 becomes 23.
        var hour24 = Math.Clamp(hour, 0, 23);
        var clampedMinute = Math.Clamp(minute, 0, 59);
        var value = _value.Date.AddHours(hour24).AddMinutes(clampedMinute);
        // Unlike SelectDay, a time before the minimum is not raised to it: the call returns with
        // no change and no event.
        if (_minimum is { } minimum && value < minimum) return;
        _value = value;
        ValueChanged?.Invoke(value);
        Rebuild();
    }

    private void OnAm(object? sender, RoutedEventArgs e)
    {
        // Moving to the other half of the day keeps the clock hour and snaps the minute, e.g.
        // 15:52 becomes 03:45. If the value is already in the morning, nothing happens.
        if (_value.Hour >= 12)
            SetTime(_value.Hour - 12, NearestQuarter(_value.Minute));
    }

    private void OnPm(object? sender, RoutedEventArgs e)
    {
        if (_value.Hour < 12)
            SetTime(_value.Hour + 12, NearestQuarter(_value.Minute));
    }

    // Committing a minute that fails to parse re-renders unchanged.
    private void BeginMinuteEdit()
    {
        _editingMinute = true;
        Rebuild();
    }

    private void CommitMinuteEdit(string text)
    {
        // Enter and the following LostFocus can both call this; the flag makes every call after
        // the first a no-op.
        if (!_editingMinute) return;
        _editingMinute = false;
        // Colons are stripped, so ":07" parses as 7. Input such as "75" fails the 0–59 check.
        if (int.TryParse((text ?? "").Trim().Replace(":", ""), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out var minute) && minute is >= 0 and <= 59)
            SetTime(_value.Hour, minute);
        else
            Rebuild();
    }

    private void Rebuild()
    {
        // Without a format, the month name and year fall back to the invariant culture.
        MonthText.Text = _format?.MonthLabel(_month) ?? _month.ToString("MMMM", CultureInfo.InvariantCulture);
        YearText.Text = _format?.YearLabel(_month) ?? _month.Year.ToString(CultureInfo.InvariantCulture);
        // One-tap Today return, shown only off month.
        TodayButton.IsVisible = FirstOfMonth(DateTime.Today) != _month;

        BuildWeekdays();
        BuildDays();

        // When all-day, the time card is hidden and its chips are not rebuilt.
        TimeCard.IsVisible = !_isAllDay;
        if (_isAllDay) return;
        BuildTime();
    }

    private void BuildWeekdays()
    {
        WeekdayRow.Children.Clear();
        var names = _format?.NarrowWeekdays;
        for (var column = 0; column < 7; column++)
        {
            var text = new TextBlock
            {
                Text = names is { Count: 7 } ? names[column]
                    : ((DayOfWeek)column).ToString()[..1],
            };
            text.Classes.Add("pkWeekday");
            WeekdayRow.Children.Add(text);
        }
    }

    private void BuildDays()
    {
        DayGrid.Children.Clear();
        DayGrid.RowDefinitions.Clear();
        DayGrid.ColumnDefinitions.Clear();

        for (var dow = 0; dow < 7; dow++)
            DayGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        // DayOfWeek of the 1st (Sunday = 0) is the number of empty cells before it. Rows are
        // rounded up: a 31-day month starting Saturday gives (6 + 31 + 6) / 7 = 6 rows, and a
        // 28-day month starting Sunday gives 4 rows.
        var leadingBlanks = (int)_month.DayOfWeek;
        var days = DateTime.DaysInMonth(_month.Year, _month.Month);
        var rows = (leadingBlanks + days + 6) / 7;
        for (var row = 0; row < rows; row++)
        {
            // Three-pixel spacer rows sit between the week rows, so week r occupies grid row 2r.
            if (row > 0) DayGrid.RowDefinitions.Add(new RowDefinition(3, GridUnitType.Pixel));
            DayGrid.RowDefinitions.Add(new RowDefinition(28, GridUnitType.Pixel));
        }

        var today = DateTime.Today;
        for (var index = 0; index < days; index++)
        {
            var day = _month.AddDays(index);
            var position = leadingBlanks + index;
            var isSelected = day.Date == _value.Date;
            var isToday = day.Date == today;
            // Only dates are compared, so the minimum's own day stays selectable even though part
            // of it is earlier than the minimum.
            var isAvailable = _minimum is not { } minimum || day.Date >= minimum.Date;

            var button = new Button { Content = day.Day.ToString(CultureInfo.InvariantCulture), IsEnabled = isAvailable };
            button.Classes.Add("pk");
            button.Classes.Add("day");
            // Selected styling takes precedence over the today styling.
            if (isSelected) button.Classes.Add("sel");
            else if (isToday) button.Classes.Add("today");
            if (!isAvailable) button.Classes.Add("off");

            var picked = day;
            button.Click += (_, _) => SelectDay(picked);

            Grid.SetColumn(button, position % 7);
            // Example: with 3 leading blanks, day 8 has position 10, which puts it in column 3 and
            // grid row 2 (the second week).
            Grid.SetRow(button, position / 7 * 2);

            // Today's number wears a quiet accent ring rather than competing with the
            // solid selection, which already carries the accent fill.
            if (isToday && !isSelected)
            {
                var ring = new Border
                {
                    IsHitTestVisible = false,
                };
                ring.Classes.Add("todayRing");

                button.Content = new Panel
                {
                    Children =
                    {
                        ring,
                        new TextBlock
                        {
                            Text = day.Day.ToString(CultureInfo.InvariantCulture),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center,
                        },
                    },
                };
            }

            DayGrid.Children.Add(button);
        }
    }

    // The hour chips span 12 or 24 hours, depending on the clock the format uses.
    private void BuildTime()
    {
        // With no format, the clock is 24-hour.
        var twelveHour = _format?.Uses12Hour ?? false;
        var hour24 = _value.Hour;
        var minute = _value.Minute;
        var isPm = hour24 >= 12;

        PeriodTrack.IsVisible = twelveHour;
        SetClass(AmButton, "on", !isPm);
        SetClass(PmButton, "on", isPm);

        BuildHour(hour24, minute, twelveHour, isPm);
        BuildMinute(hour24, minute);
    }

    private void BuildHour(int hour24, int minute, bool twelveHour, bool isPm)
    {
        HourGrid.Children.Clear();
        HourGrid.RowDefinitions.Clear();
        HourGrid.ColumnDefinitions.Clear();

        // Six chips to a row, each gap a 3-pixel track rather than empty cell.
        for (var col = 0; col < 6; col++)
        {
            // This gives 11 columns, with chips in the even columns; hence slot % 6 * 2 below.
            if (col > 0) HourGrid.ColumnDefinitions.Add(new ColumnDefinition(3, GridUnitType.Pixel));
            HourGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        var count = twelveHour ? 12 : 24;
        var rows = count / 6;
        for (var row = 0; row < rows; row++)
        {
            if (row > 0) HourGrid.RowDefinitions.Add(new RowDefinition(3, GridUnitType.Pixel));
            HourGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        }

        for (var slot = 0; slot < count; slot++)
        {
            int displayed, stored;
            if (twelveHour)
            {
                // Chips read 1–12. The "12" chip maps to h = 0, which stores 0 in the AM half and
                // 12 in the PM half.
                displayed = slot + 1;
                var h = displayed % 12;
                stored = isPm ? h + 12 : h;
            }
            else
            {
                displayed = slot;
                stored = slot;
            }

            var target = stored;
            var chip = MakeChip(displayed.ToString(CultureInfo.InvariantCulture),
                active: hour24 == stored, disabled: IsHourOff(stored),
                onClick: () => SetTime(target, NearestQuarter(minute)));
            Grid.SetColumn(chip, slot % 6 * 2);
            Grid.SetRow(chip, slot / 6 * 2);
            HourGrid.Children.Add(chip);
        }
    }

    private void BuildMinute(int hour24, int minute)
    {
        MinuteRow.Children.Clear();
        // NearestQuarter caps at 45, so minutes 53–59 highlight :45 rather than rolling into the
        // next hour.
        var nearest = NearestQuarter(minute);

        for (var i = 0; i < Quarters.Length; i++)
        {
            var m = Quarters[i];
            var chip = MakeChip(":" + m.ToString("00", CultureInfo.InvariantCulture),
                active: !_editingMinute && nearest == m, disabled: IsMinuteOff(m),
                onClick: () =>
                {
                    _editingMinute = false;
                    // hour24 is the hour when the row was built, and the click closes any open
                    // minute edit.
                    SetTime(hour24, m);
                });
            // Quarter chips take columns 0, 2, 4 and 6; the trailing control takes column 8.
            Grid.SetColumn(chip, i * 2);
            MinuteRow.Children.Add(chip);
        }

        // An off-quarter minute shows on the trailing chip, which otherwise holds an
        // ellipsis and opens the minute box.
        var custom = Array.IndexOf(Quarters, minute) < 0;
        Control trailing;
        if (_editingMinute)
        {
            var box = new TextBox
            {
                Text = minute.ToString("00", CultureInfo.InvariantCulture),
                MaxLength = 3,
            };
            box.Classes.Add("pkMinute");
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter) return;
                e.Handled = true;
                CommitMinuteEdit(box.Text ?? "");
            };
            box.LostFocus += (_, _) => CommitMinuteEdit(box.Text ?? "");
            // Focusing and selecting are deferred through the dispatcher so they run after this
            // rebuild returns.
            Dispatcher.UIThread.Post(() =>
            {
                box.Focus();
                box.SelectAll();
            }, DispatcherPriority.Input);
            trailing = box;
        }
        else
        {
            // A custom minute such as 07 shows ":07" and is highlighted; a quarter minute shows
            // the ellipsis.
            var caption = custom ? ":" + minute.ToString("00", CultureInfo.InvariantCulture) : "···";
            trailing = MakeChip(caption, active: custom, disabled: false,
                onClick: BeginMinuteEdit);
        }

        Grid.SetColumn(trailing, 8);
        MinuteRow.Children.Add(trailing);
    }

    private static Button MakeChip(string label, bool active, bool disabled, Action onClick)
    {
        var chip = new Button { Content = label, IsEnabled = !disabled };
        chip.Classes.Add("pk");
        chip.Classes.Add("chip");
        if (active) chip.Classes.Add("on");
        if (disabled) chip.Classes.Add("off");
        chip.Click += (_, _) => onClick();
        return chip;
    }

    private static void SetClass(Control c, string name, bool on)
    {
        // Adds the class only when it is absent, so repeated rebuilds do not stack duplicates.
        if (on) { if (!c.Classes.Contains(name)) c.Classes.Add(name); }
        else c.Classes.Remove(name);
    }

    /// <summary>
    /// Example: 7 / 15 rounds to 0, giving :00; 8 rounds to 1, giving :15; 53 rounds to 4, giving
    /// 60, which is capped at 45.
    /// </summary>
    private static int NearestQuarter(int minute) =>
        Math.Min((int)Math.Round(minute / 15.0, MidpointRounding.AwayFromZero) * 15, 45);

    /// <summary>
    /// Only hours before the minimum's hour on the minimum's date are disabled. The minimum's own
    /// hour stays enabled even though SetTime may refuse it once the minute is snapped, e.g. 14:00
    /// against a minimum of 14:30.
    /// </summary>
    private bool IsHourOff(int hour24) =>
        _minimum is { } minimum && _value.Date == minimum.Date && hour24 < minimum.Hour;

    /// <summary>
    /// Example: with a minimum of 14:30, every quarter is disabled while the value is at 13:xx, and
    /// :00 and :15 are disabled while it is at 14:xx.
    /// </summary>
    private bool IsMinuteOff(int minute) =>
        _minimum is { } minimum && _value.Date == minimum.Date
        && (_value.Hour < minimum.Hour || _value.Hour == minimum.Hour && minute < minimum.Minute);

    /// <summary>
    /// Drops the day and the time of day, keeping only the year and month.
    /// </summary>
    private static DateTime FirstOfMonth(DateTime d) => new(d.Year, d.Month, 1);
}

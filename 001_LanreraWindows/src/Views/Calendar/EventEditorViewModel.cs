using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Lanrera.Windows.Calendar;
using Lanrera.Windows.Models;
using Lanrera.Windows.ViewModels;

namespace Lanrera.Windows.Views.Calendar;

/// <summary>Editor state for the shared in-pane calendar inspector.</summary>
public partial class EventEditorViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";

    /// <summary>The title and the notes share one inline plain-text box. Line one
    /// becomes the Subject; any remaining lines become the Description. Edited by the inline form;
    /// committed into Title/Description by <see cref="CommitInlineForm"/>.</summary>
    [ObservableProperty] private string _titleOrNotes = "";

    /// <summary>The three-colour shade family for the editor's chrome — derived from the chosen
    /// calendar's colour whenever it changes (<see cref="ApplyAccent"/> at seed, and in
    /// <see cref="OnSelectedCalendarIndexChanged"/> on a user pick), and bound in XAML onto the
    /// card border, chips, cells and the gear button, so the whole inspector repaints
    /// when the account/calendar changes.</summary>
    [ObservableProperty]
    private InspectorCardPalette _palette = InspectorCardPalette.For(calendarColor: null, isDark: false);

    /// <summary>The chip/pill rim the editor paints, as ARGB. Taken from the seed accent's palette.</summary>
    [ObservableProperty]
    private uint _chipBorderArgb = InspectorCardPalette.For(calendarColor: null, isDark: false).ChipBorderArgb;

    [ObservableProperty] private string? _location;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private string? _requester;

    // The date is one calendar date and the time a separate clock time — they are not
    // entangled in a single DateTime (see StartDateTime / EndDateTime below).

    [ObservableProperty] private System.DateTime? _startDate = System.DateTime.Today;
    [ObservableProperty] private System.DateTime? _endDate = System.DateTime.Today;
    [ObservableProperty] private int _startHour = 9;
    [ObservableProperty] private int _startMinute;
    [ObservableProperty] private int _endHour = 10;
    [ObservableProperty] private int _endMinute;
    [ObservableProperty] private bool _isAllDay;
    [ObservableProperty] private int _repeatFreqIndex;
    [ObservableProperty] private int _repeatEndIndex;
    [ObservableProperty] private bool _repeatOnSun;
    [ObservableProperty] private bool _repeatOnMon;
    [ObservableProperty] private bool _repeatOnTue;
    [ObservableProperty] private bool _repeatOnWed;
    [ObservableProperty] private bool _repeatOnThu;
    [ObservableProperty] private bool _repeatOnFri;
    [ObservableProperty] private bool _repeatOnSat;

    /// <summary>Hours offered by the start/end time pickers: 0 through 23, index = hour.</summary>
    public int[] Hours { get; } = Enumerable.Range(0, 24).ToArray();

    /// <summary>Minutes offered by the time pickers — the common 5-minute granularity.</summary>
    public int[] Minutes { get; } = Enumerable.Range(0, 12).Select(i => i * 5).ToArray();

    /// <summary>Whether the repeat settings apply to this editor; true by default.</summary>
    public bool AllowRecurrence { get; } = true;

    private List<SidebarCalendarItem> _writableCalendars = new();

    /// <summary>Distinct calendar accounts available to this creation/edit flow.</summary>
    public string[] Accounts { get; private set; } = System.Array.Empty<string>();
    [ObservableProperty] private int _selectedAccountIndex = -1;

    [ObservableProperty] private string[] _calendarNames = System.Array.Empty<string>();
    [ObservableProperty] private int _selectedCalendarIndex = -1;

    private bool _seedingCalendars;
    private bool _refillingCalendars;

    /// <summary>How many days / weeks / months / years between repeats — positive, defaults to 1.</summary>
    [ObservableProperty] private int _repeatInterval = 1;

    /// <summary>When a repeating event stops — a date, used when <see cref="RepeatEndIndex"/> is 1 ("until").</summary>
    [ObservableProperty] private System.DateTime? _repeatUntil = System.DateTime.Today.AddMonths(1);

    /// <summary>How many times a repeating event occurs, from its start — used when <see cref="RepeatEndIndex"/> is 2 ("after count").</summary>
    [ObservableProperty] private int _repeatCount = 10;

    /// <summary>Repeat intervals offered by the interval picker: 1 through 30.</summary>
    public int[] Intervals { get; } = Enumerable.Range(1, 30).ToArray();

    /// <summary>Repeat counts offered by the "after N" picker: 1 through 60.</summary>
    public int[] Counts { get; } = Enumerable.Range(1, 60).ToArray();

    private static string L(string key) => AppCopy.L(key);

    // Every piece of user-facing editor chrome, exposed as a bindable copy key — the
    // XAML takes these rather than hard-coding text, so the inspector follows the UI
    // language.
    public string WindowTitle => L("cal.editor.windowTitle");
    public string TitleHeaderLabel => L("cal.editor.title");
    public string FieldTitleLabel => L("cal.editor.fieldTitle");
    public string LocationLabel => L("cal.location");
    public string LocationPlaceholder => L("cal.locationPlaceholder");
    public string AllDayLabel => L("cal.editor.allDay");
    public string StartLabel => L("cal.start");
    public string EndLabel => L("cal.end");
    public string AccountLabel => L("cal.account");
    public string CalendarLabel => L("cal.calendar");
    public string RepeatLabel => L("cal.editor.repeat");
    public string RepeatNeverLabel => L("cal.repeat.never");
    public string RepeatDailyLabel => L("cal.repeat.daily");
    public string RepeatWeeklyLabel => L("cal.repeat.weekly");
    public string RepeatMonthlyLabel => L("cal.repeat.monthly");
    public string RepeatYearlyLabel => L("cal.repeat.yearly");
    public string IntervalLabel => L("cal.editor.interval");
    public string RepeatEndNoneLabel => L("cal.repeatEnd.none");
    public string RepeatEndDateLabel => L("cal.repeatEnd.date");
    public string RepeatEndCountLabel => L("cal.repeatEnd.count");
    public string CountUnitLabel => L("cal.editor.countUnit");
    public string DescriptionLabel => L("cal.editor.description");

    /// <summary>Start combines the date picker's day with the hour / minute pickers' time.</summary>
    public System.DateTime StartDateTime
    {
        get => (StartDate ?? System.DateTime.Today).Date.AddHours(StartHour).AddMinutes(StartMinute);
        set
        {
            // The duration is taken before any part changes, so moving the start carries the end
            // along with it. Example: 9:00 to 10:30 moved to 13:00 gives 13:00 to 14:30.
            var oldStart = StartDateTime;
            if (value == oldStart) return;
            var duration = EndDateTime - oldStart;
            // A timed event keeps at least one hour after a start move and an all-day event keeps
            // at least zero, so a zero or negative span is widened. Example: 9:00 to 9:00 timed,
            // moved to 11:00, ends at 12:00.
            var minimum = IsAllDay ? System.TimeSpan.Zero : System.TimeSpan.FromHours(1);
            // The six part setters would each raise StartDateTime or EndDateTime; the flag holds
            // those back so each composite is announced once, after both halves agree.
            _compositeUpdate = true;
            try
            {
                SetStartParts(value);
                // The end is written after the start so it never sits before the new start once
                // both parts are set.
                SetEndParts(value + (duration > minimum ? duration : minimum));
            }
            finally
            {
                _compositeUpdate = false;
            }

            // Raised after the flag is cleared, because the part handlers skipped it while the
            // update was running.
            OnPropertyChanged(nameof(StartDateTime));
            OnPropertyChanged(nameof(EndDateTime));
        }
    }

    /// <summary>End combines the end date picker's day with the hour / minute pickers' time.</summary>
    public System.DateTime EndDateTime
    {
        get => (EndDate ?? System.DateTime.Today).Date.AddHours(EndHour).AddMinutes(EndMinute);
        set
        {
            var start = StartDateTime;
            var normalized = value;
            // All-day only refuses an end day before the start day; a timed end at or before the
            // start is pushed to start plus 15 minutes. Example: start 9:00 and end set to 8:00
            // gives 9:15.
            if (IsAllDay)
            {
                if (normalized.Date < start.Date) normalized = start;
            }
            else if (normalized <= start)
            {
                normalized = start.AddMinutes(15);
            }

            _compositeUpdate = true;
            try { SetEndParts(normalized); }
            finally { _compositeUpdate = false; }
            OnPropertyChanged(nameof(EndDateTime));
        }
    }

    private void SetStartParts(System.DateTime v)
    {
        StartDate = v.Date;
        StartHour = v.Hour;
        StartMinute = v.Minute;
    }

    private void SetEndParts(System.DateTime v)
    {
        EndDate = v.Date;
        EndHour = v.Hour;
        EndMinute = v.Minute;
    }

    private bool _compositeUpdate;

    private void NotifyStartDateTime() { if (!_compositeUpdate) OnPropertyChanged(nameof(StartDateTime)); }
    private void NotifyEndDateTime() { if (!_compositeUpdate) OnPropertyChanged(nameof(EndDateTime)); }

    // The footer row's own copy keys — the inline form has a header + footer rather
    // than the disconnected dialog's title bar and OK/Cancel row.
    public string InlineAllDayLabel => L("cal.allDay");
    public string InlineAccountLabel => L("header.account");

    /// <summary>Tints the editor's chrome from a calendar's colour — the chip background
    /// and border, the account / calendar pill background and the editor card's tinted
    /// background and border. This seeds the editor on entry; a calendar change made while it is
    /// open refreshes only the accent, keeping the filled values the user edited.</summary>
    public void ApplyAccent(uint? calendarColor)
    {
        // Both the seed and the current accent are reset, so the rim and the palette follow this
        // colour until a later pick.
        _seedAccent = calendarColor;
        _accentColor = calendarColor;
        Palette = InspectorCardPalette.For(calendarColor, IsDarkTheme);
        ChipBorderArgb = Palette.ChipBorderArgb;
    }

    // The "current" calendar colour the editor tracks — refreshed when the account /
    // calendar selection changes while the inspector is open. Kept separate from the
    // seed, which still drives the chip rim.
    private uint? _accentColor;
    private uint? _seedAccent;

    /// <summary>Re-tints the chrome only from a new calendar accent, preserving every
    /// field the user has filled. Unlike <see cref="ApplyAccent"/> it leaves the seed
    /// and the chip rim alone; <see cref="OnSelectedCalendarIndexChanged"/> calls it on a user pick.</summary>
    private void Retint(uint? calendarColor)
    {
        _accentColor = calendarColor;
        Palette = InspectorCardPalette.For(calendarColor, IsDarkTheme);
    }

    /// <summary>Re-derives the palette from the current theme without touching
    /// the calendar accent, so a Light/Dark switch repaints the open inspector
    /// immediately (the accent belongs to the calendar, which didn't change).</summary>
    public void RefreshPalette()
    {
        // The chip rim stays derived from the seed accent, so a calendar pick changes the palette
        // but not the rim.
        var chipRim = InspectorCardPalette.For(_seedAccent, IsDarkTheme).ChipBorderArgb;
        Palette = InspectorCardPalette.For(_accentColor, IsDarkTheme);
        ChipBorderArgb = chipRim;
    }

    private static bool IsDarkTheme =>
        Theme.Customization.LanreraThemeManager.Shared.EffectiveIsDark;

    /// <summary>Splits <see cref="TitleOrNotes"/> into <see cref="Title"/> (the first line)
    /// and <see cref="Description"/> (everything after it). Called when the inline form is
    /// committed — from the footer's Save, and from Enter / Shift+Enter in the input.</summary>
    public void CommitInlineForm()
    {
        // The whole text is trimmed first, so leading blank lines are removed and the first
        // non-empty line becomes the title.
        var text = (TitleOrNotes ?? "").Trim();
        var newline = text.IndexOf('\n');
        var title = newline >= 0 ? text.Substring(0, newline).Trim() : text;
        var notes = newline >= 0 ? text.Substring(newline + 1).Trim() : "";
        Title = title;
        // Empty notes and location are stored as null, but Requester is stored as an empty string.
        Description = notes.Length == 0 ? null : notes;
        var loc = (Location ?? "").Trim();
        Location = loc.Length == 0 ? null : loc;
        Requester = (Requester ?? "").Trim();
    }

    // Remaining editor copy keys — the inline form's placeholder, requester field and
    // the footer row's Cancel / Save.
    public string TitleOrNotesPlaceholder => L("cal.titleOrNotesPlaceholder");
    public string RequesterLabel => L("cal.requester");
    public string RequesterPlaceholder => L("cal.requesterPlaceholder");
    public string CancelLabel => L("common.cancel");
    public string SaveLabel => L("common.save");
    // Localized short weekday names for the repeat-detail "on days" checkbox row,
    // Sun-first to match the compact UI convention.
    public string WeekdaySunLabel => L("cal.weekday.sun");
    public string WeekdayMonLabel => L("cal.weekday.mon");
    public string WeekdayTueLabel => L("cal.weekday.tue");
    public string WeekdayWedLabel => L("cal.weekday.wed");
    public string WeekdayThuLabel => L("cal.weekday.thu");
    public string WeekdayFriLabel => L("cal.weekday.fri");
    public string WeekdaySatLabel => L("cal.weekday.sat");

    /// <summary>The start / end time pickers are hidden while the event is all-day — a
    /// range of whole days has no meaningful clock times.</summary>
    public bool ShowTime => !IsAllDay;

    public string? EventId { get; }

    /// <summary>Whether any writable calendar is available to pick.</summary>
    public bool ShowCalendarPicker => _writableCalendars.Count > 0;

    /// <summary>Whether to show the Account picker at all — hidden when no account on the current intake has listable calendars (e.g. all-IMAP).</summary>
    public bool ShowAccountPicker => Accounts.Length > 0;

    /// <summary>Whether the Account picker is interactive: only a multi-account setup has
    /// more than one account to choose between.</summary>
    public bool AccountPickerEnabled => Accounts.Length > 1;

    /// <summary>True once the user picks a repeat frequency other than "Never" —
    /// the interval / per-unit fields only make sense then, so the dialog only shows them.</summary>
    public bool ShowRepeatDetail => RepeatFreqIndex > 0;

    /// <summary>True for the "Weekly" frequency — the weekday checkboxes row.</summary>
    public bool ShowWeeklyDays => RepeatFreqIndex == 2;

    /// <summary>True when the repeat detail is showing AND the "until a date" end kind is
    /// selected — reveals the until-date picker. (The "never" kind needs no extra field.)</summary>
    public bool ShowRepeatUntil => ShowRepeatDetail && RepeatEndIndex == 1;

    /// <summary>True when the repeat detail is showing AND the "after a count" end kind is
    /// selected — reveals the occurrence-count picker.</summary>
    public bool ShowRepeatCount => ShowRepeatDetail && RepeatEndIndex == 2;

    /// <summary>Singular unit suffix the interval picker shows after its number, e.g.
    /// "day(s)" — keyed off the repeat frequency. Empty when the repeat is set to never and
    /// the interval field is hidden anyway.</summary>
    public string RepeatIntervalUnit => RepeatFreqIndex switch
    {
        1 => L("cal.intervalUnit.daily"),
        2 => L("cal.intervalUnit.weekly"),
        3 => L("cal.intervalUnit.monthly"),
        4 => L("cal.intervalUnit.yearly"),
        _ => "",
    };

    public EventEditorViewModel()
    {
    }

    /// <summary>Existing-event entry point with the default recurrence behaviour.</summary>
    public EventEditorViewModel(CalendarEventEntity? existing) : this(existing, null, true) { }

    /// <summary>Recurrence-aware editor entry point.</summary>
    public EventEditorViewModel(CalendarEventEntity? existing, string? recurrenceRule, bool allowRecurrence)
        : this(existing, recurrenceRule, allowRecurrence, null, null)
    {
    }

    /// <summary>Adds exact folder targeting for new-event creation. Recurring edit mode
    /// keeps the stored event-list target through the overload above.</summary>
    public EventEditorViewModel(
        CalendarEventEntity? existing,
        string? recurrenceRule,
        bool allowRecurrence,
        IReadOnlyList<SidebarCalendarItem>? writableCalendars,
        SidebarCalendarItem? preferredCalendar)
    {
        AllowRecurrence = allowRecurrence;
        if (existing is not null)
        {
            EventId = existing.Id;
            Title = existing.Title ?? "";
            Description = existing.Description;
            Location = existing.Location;
            TitleOrNotes = string.IsNullOrEmpty(existing.Description) ? Title : Title + "\n" + existing.Description;
            IsAllDay = existing.IsAllDay;
            if (existing.StartAt is { } start) SetStartParts(start);
            // An all-day end is stored exclusive (next midnight); the picker shows the last day.
            if (existing.EndAt is { } end) SetEndParts(existing.IsAllDay && end > (existing.StartAt ?? end) ? end.AddDays(-1) : end);
        }
        if (allowRecurrence) SeedRecurrence(recurrenceRule);
        SeedCalendars(writableCalendars, preferredCalendar);
        ApplyAccent(ArgbColor.FromHex(preferredCalendar?.ColorHex ?? SelectedCalendarItem?.ColorHex));
    }

    partial void OnStartDateChanged(System.DateTime? value) => NotifyStartDateTime();
    partial void OnEndDateChanged(System.DateTime? value) => NotifyEndDateTime();
    partial void OnStartHourChanged(int value) => NotifyStartDateTime();
    partial void OnStartMinuteChanged(int value) => NotifyStartDateTime();
    partial void OnEndHourChanged(int value) => NotifyEndDateTime();
    partial void OnEndMinuteChanged(int value) => NotifyEndDateTime();

    partial void OnIsAllDayChanged(bool value) => OnPropertyChanged(nameof(ShowTime));

    partial void OnSelectedAccountIndexChanged(int value)
    {
        // A refill during seeding would lose the preferred calendar, so SeedCalendars does its own
        // refill afterward.
        if (_seedingCalendars) return;
        RefillCalendarsForSelectedAccount(null);
    }

    partial void OnSelectedCalendarIndexChanged(int value)
    {
        // Only a user pick re-tints; selections made while seeding or refilling keep the current
        // palette.
        if (_seedingCalendars || _refillingCalendars) return;
        var calendar = SelectedCalendarItem;
        if (calendar is not null)
            Retint(ArgbColor.FromHex(calendar.ColorHex));
    }

    partial void OnRepeatFreqIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ShowRepeatDetail));
        OnPropertyChanged(nameof(ShowWeeklyDays));
        OnPropertyChanged(nameof(ShowRepeatUntil));
        OnPropertyChanged(nameof(ShowRepeatCount));
        OnPropertyChanged(nameof(RepeatIntervalUnit));
    }

    partial void OnRepeatEndIndexChanged(int value)
    {
        OnPropertyChanged(nameof(ShowRepeatUntil));
        OnPropertyChanged(nameof(ShowRepeatCount));
    }

    private void SeedRecurrence(string? recurrenceRule)
    {
        var rule = CalendarRecurrenceRule.TryParse(recurrenceRule);
        // An unparseable or absent rule leaves every repeat field at its default, which is
        // "Never".
        if (rule is null) return;

        // Any frequency other than daily, weekly or monthly shows as yearly, index 4.
        RepeatFreqIndex = rule.Freq switch
        {
            CalendarRecurrenceFreq.Daily => 1,
            CalendarRecurrenceFreq.Weekly => 2,
            CalendarRecurrenceFreq.Monthly => 3,
            _ => 4,
        };
        // Stored values are clamped into the picker ranges, so a rule with interval 45 reopens as
        // 30 and is saved as 30 again.
        RepeatInterval = System.Math.Clamp(rule.Interval, 1, 30);

        // Ordinals are dropped, so a rule such as "second Monday" reopens as plain Monday ticked.
        foreach (var (_, day) in rule.ByDays)
        {
            switch (day)
            {
                case System.DayOfWeek.Sunday: RepeatOnSun = true; break;
                case System.DayOfWeek.Monday: RepeatOnMon = true; break;
                case System.DayOfWeek.Tuesday: RepeatOnTue = true; break;
                case System.DayOfWeek.Wednesday: RepeatOnWed = true; break;
                case System.DayOfWeek.Thursday: RepeatOnThu = true; break;
                case System.DayOfWeek.Friday: RepeatOnFri = true; break;
                case System.DayOfWeek.Saturday: RepeatOnSat = true; break;
            }
        }

        // Count wins when a rule carries both count and until; only one end kind can be shown.
        if (rule.Count is { } count)
        {
            RepeatEndIndex = 2;
            RepeatCount = System.Math.Clamp(count, 1, 60);
        }
        else if (rule.Until is { } until)
        {
            RepeatEndIndex = 1;
            RepeatUntil = until.Date;
        }
    }

    private void SeedCalendars(IReadOnlyList<SidebarCalendarItem>? writableCalendars, SidebarCalendarItem? preferredCalendar)
    {
        // The list is copied, so later changes to the caller's list do not move the picker
        // indices.
        _writableCalendars = writableCalendars?.ToList() ?? new List<SidebarCalendarItem>();

        // With no calendars the account list stays empty and both pickers stay hidden.
        if (_writableCalendars.Count == 0) return;
        // Accounts are sorted case-insensitively for display, but Distinct is case-sensitive, so
        // addresses that differ only in case both appear.
        Accounts = _writableCalendars
            .Select(c => c.AccountEmail)
            .Distinct()
            .OrderBy(a => a.ToLowerInvariant(), System.StringComparer.Ordinal)
            .ToArray();

        var currentAccount = (preferredCalendar?.AccountEmail ?? "").Trim().ToLowerInvariant();
        var accountIndex = System.Array.FindIndex(Accounts,
            a => a.Trim().ToLowerInvariant() == currentAccount);
        // The account is assigned under the seeding flag so its change handler does not
        // refill without the preferred calendar; the refill below then honours it.
        _seedingCalendars = true;
        // An unknown preferred account falls back to the first account.
        SelectedAccountIndex = accountIndex >= 0 ? accountIndex : 0;
        _seedingCalendars = false;
        RefillCalendarsForSelectedAccount(preferredCalendar);
    }

    private List<SidebarCalendarItem> CalendarsForSelectedAccount()
    {
        if (SelectedAccountIndex < 0 || SelectedAccountIndex >= Accounts.Length)
            return _writableCalendars;
        string selectedAccount = Accounts[SelectedAccountIndex].Trim().ToLowerInvariant();
        var filtered = _writableCalendars
            .Where(c => c.AccountEmail.Trim().ToLowerInvariant() == selectedAccount)
            .ToList();
        // Falling back to every calendar keeps the picker filled when no calendar matches the
        // selected account.
        return filtered.Count > 0 ? filtered : _writableCalendars; // fall back to every calendar
    }

    private void RefillCalendarsForSelectedAccount(SidebarCalendarItem? preferredCalendar = null)
    {
        // The flag stops the selection handler from re-tinting while indices are reassigned; the
        // seed accent from ApplyAccent stays until the user picks.
        _refillingCalendars = true;
        try
        {
            var filtered = CalendarsForSelectedAccount();
            // Names are set before the index so the index always points into the new list.
            CalendarNames = filtered.Select(c => c.Name).ToArray();
            if (filtered.Count == 0)
            {
                SelectedCalendarIndex = -1;
                return;
            }

            if (preferredCalendar is not null)
            {
                // The preferred calendar matches on account ignoring case and on the exact
                // calendar id; if it is absent, the primary calendar is used, then the first.
                var preferredIndex = filtered.FindIndex(c =>
                    string.Equals(c.AccountEmail, preferredCalendar.AccountEmail, System.StringComparison.OrdinalIgnoreCase)
                    && c.CalendarId == preferredCalendar.CalendarId);
                if (preferredIndex >= 0)
                {
                    SelectedCalendarIndex = preferredIndex;
                    return;
                }
            }

            var primary = filtered.FindIndex(c => c.IsPrimary);
            SelectedCalendarIndex = primary >= 0 ? primary : 0;
        }
        finally
        {
            _refillingCalendars = false;
        }
    }

    /// <summary>The provider targeted by the currently selected calendar, or null when none is selected.</summary>
    public CalendarTarget? SelectedTarget =>
        SelectedCalendarItem is not { } calendar
            ? null
            : new CalendarTarget(calendar.AccountEmail, calendar.CalendarId, calendar.Provider);

    /// <summary>The calendar picked in the per-account calendar picker, or null when the intake
    /// has no listable calendars (e.g. plain IMAP) — caller falls back to its filled account.</summary>
    public SidebarCalendarItem? SelectedCalendarItem
    {
        get
        {
            if (_writableCalendars.Count == 0) return null;
            // The filter is rebuilt on each read, so the index always resolves against the list
            // that the current account shows.
            var filtered = CalendarsForSelectedAccount();
            return SelectedCalendarIndex >= 0 && SelectedCalendarIndex < filtered.Count
                ? filtered[SelectedCalendarIndex]
                : null;
        }
    }

    /// <summary>The "Repeat" frequency / interval / end-kind selection as an RRULE string
    /// (e.g. "FREQ=WEEKLY;INTERVAL=2") for save, or null for "Never".</summary>
    public string? BuildRecurrenceRule()
    {
        // Null means no repeat both for "Never" and when recurrence is turned off, whatever the
        // repeat fields hold.
        if (!AllowRecurrence || RepeatFreqIndex == 0) return null;
        var rule = new CalendarRecurrenceRule
        {
            Freq = RepeatFreqIndex switch
            {
                1 => CalendarRecurrenceFreq.Daily,
                2 => CalendarRecurrenceFreq.Weekly,
                3 => CalendarRecurrenceFreq.Monthly,
                _ => CalendarRecurrenceFreq.Yearly,
            },
            Interval = System.Math.Clamp(RepeatInterval, 1, 30),
        };

        if (RepeatFreqIndex == 2)
        {
            // The order is Sunday first, matching DayOfWeek's numbering, so index i casts directly
            // to the weekday.
            bool[] picked = { RepeatOnSun, RepeatOnMon, RepeatOnTue, RepeatOnWed, RepeatOnThu, RepeatOnFri, RepeatOnSat };
            for (var i = 0; i < 7; i++)
                if (picked[i]) rule.ByDays.Add((0, (System.DayOfWeek)i)); // no ordinal — every such weekday
            if (rule.ByDays.Count == 0)
                rule.ByDays.Add((0, ComposeStart().DayOfWeek)); // nothing ticked — default to the start's day
        }

        // With "until" picked but no date set, the rule has no end at all.
        if (RepeatEndIndex == 1 && RepeatUntil is { } repeatUntil)
            rule.Until = repeatUntil.Date.AddDays(1).AddSeconds(-1);
        else if (RepeatEndIndex == 2)
            rule.Count = System.Math.Clamp(RepeatCount, 1, 60);

        return rule.ToRRuleString();
    }

    /// <summary>
    /// All-day events drop the clock parts, so they start at midnight of the start date whatever
    /// the hour pickers hold.
    /// </summary>
    private System.DateTime ComposeStart()
        => (StartDate ?? System.DateTime.Today).Date
            .AddHours(IsAllDay ? 0 : StartHour)
            .AddMinutes(IsAllDay ? 0 : StartMinute);

    private System.DateTime ComposeEnd()
    {
        var start = ComposeStart();
        // A missing end date falls back to the start date, then to today.
        var sourceDate = (EndDate ?? StartDate ?? System.DateTime.Today).Date;
        if (IsAllDay)
        {
            // An all-day end is exclusive: the picked end day plus one. If that falls at or before
            // the start it becomes start plus one day, so every all-day event spans at least one
            // whole day. Example: 3rd to 5th is stored as 3rd 00:00 to 6th 00:00.
            var inclusiveEnd = sourceDate.AddDays(1);
            var exclusiveEnd = start.AddDays(1);
            return inclusiveEnd > exclusiveEnd ? inclusiveEnd : exclusiveEnd;
        }

        var end = sourceDate
            .AddHours(EndHour)
            .AddMinutes(EndMinute);
        // A timed end that is not after the start becomes start plus 15 minutes, the same rule the
        // EndDateTime setter applies.
        return end > start ? end : start.AddMinutes(15);
    }

    /// <summary>Folds the dialog's fields back into a <see cref="CalendarEventEntity"/>.
    /// Preserves the existing Id when editing.</summary>
    public CalendarEventEntity ToEntity() => new()
    {
        Id = EventId ?? System.Guid.NewGuid().ToString("N"),
        Title = Title,
        Location = Location,
        Description = Description,
        StartAt = ComposeStart(),
        EndAt = ComposeEnd(),
        IsAllDay = IsAllDay,
    };
}

/*
 * Maps each CalendarErrorCode to a raw string, a title, an icon name and a severity, and checks
 * proposed calendar times for problems. DetectForCreate and DetectForModify each return a list of
 * CalendarError records. Format turns such a list into display text, and AsNodeError turns one
 * record into a NodeErrorCode. Nothing is stored between calls, so the methods can run in any
 * order.
 */
using Lanrera.Windows.Insights;
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Core;

public static class CalendarErrorCodeExtensions
{
    /// <summary>
    /// Any code not matched by an earlier arm gets the new-trimmed value; Title and Icon fall back
    /// the same way.
    /// </summary>
    public static string RawValue(this CalendarErrorCode code) => code switch
    {
        CalendarErrorCode.TimeOverlap => "time_overlap",
        CalendarErrorCode.PastTime => "past_time",
        CalendarErrorCode.ArbitraryTimeChange => "arbitrary_time_change",
        CalendarErrorCode.AmbiguousTime => "ambiguous_time",
        CalendarErrorCode.EventDiscarded => "event_discarded",
        CalendarErrorCode.ExistingTrimmed => "existing_trimmed",
        _ => "new_trimmed"
    };

    public static string Title(this CalendarErrorCode code) => code switch
    {
        CalendarErrorCode.TimeOverlap => WorkflowLocalizer.L("wf.calendarError.title.timeOverlap"),
        CalendarErrorCode.PastTime => WorkflowLocalizer.L("wf.calendarError.title.pastTime"),
        CalendarErrorCode.ArbitraryTimeChange => WorkflowLocalizer.L("wf.calendarError.title.arbitraryTimeChange"),
        CalendarErrorCode.AmbiguousTime => WorkflowLocalizer.L("wf.calendarError.title.ambiguousTime"),
        CalendarErrorCode.EventDiscarded => WorkflowLocalizer.L("wf.calendarError.title.eventDiscarded"),
        CalendarErrorCode.ExistingTrimmed => WorkflowLocalizer.L("wf.calendarError.title.existingTrimmed"),
        _ => WorkflowLocalizer.L("wf.calendarError.title.newTrimmed")
    };

    public static string Icon(this CalendarErrorCode code) => code switch
    {
        CalendarErrorCode.TimeOverlap => "calendar.badge.exclamationmark",
        CalendarErrorCode.PastTime => "clock.badge.xmark",
        CalendarErrorCode.ArbitraryTimeChange => "pencil.slash",
        CalendarErrorCode.AmbiguousTime => "questionmark.circle",
        CalendarErrorCode.EventDiscarded => "calendar.badge.minus",
        CalendarErrorCode.ExistingTrimmed => "calendar.badge.clock",
        _ => "scissors"
    };

    /// <summary>
    /// Only PastTime and ArbitraryTimeChange are errors; every other code, overlaps included, is a
    /// warning.
    /// </summary>
    public static NodeErrorSeverity Severity(this CalendarErrorCode code) => code switch
    {
        CalendarErrorCode.PastTime or CalendarErrorCode.ArbitraryTimeChange => NodeErrorSeverity.Error,
        _ => NodeErrorSeverity.Warning
    };
}

public static class CalendarErrorTool
{
    public sealed record CalendarError(CalendarErrorCode Code, string Detail)
    {
        /// <summary>
        /// Built anew on each read from the current Code and Detail, using the code's raw value and
        /// severity with "calendar" as the first argument.
        /// </summary>
        public NodeErrorCode AsNodeError => new(
            "calendar", Code.RawValue(), Code.Severity(), Detail);
    }

    // Create-path detection: overlap, past time, ambiguous time in this order.
    public static IReadOnlyList<CalendarError> DetectForCreate(
        DateTime desiredStart,
        DateTime desiredEnd,
        DateTime referenceNow,
        bool isAllDay,
        bool hadConcreteStart,
        int conflictCount,
        IReadOnlyList<string> conflictTitles)
    {
        var errors = new List<CalendarError>();

        if (conflictCount > 0)
        {
            // Takes the first three titles and only then drops empty ones, so ["A", "", "B", "C"]
            // shows just "A, B"; a null list counts as empty.
            var names = string.Join(", ", (conflictTitles ?? Array.Empty<string>()).Take(3).Where(t => !string.IsNullOrEmpty(t)));
            // The suffix counts conflicts past three, not hidden titles: with 5 conflicts it
            // reports 2 more.
            var more = conflictCount > 3 ? WorkflowLocalizer.L("wf.calendarError.detail.overlapMore", conflictCount - 3) : string.Empty;
            // When none of the first three titles has text, a head-count message replaces the
            // names and the suffix is dropped.
            var conflictJoined = names.Length == 0 ? WorkflowLocalizer.L("wf.calendarError.detail.overlapHeadCount", conflictCount) : names + more;
            errors.Add(new CalendarError(
                CalendarErrorCode.TimeOverlap,
                WorkflowLocalizer.L("wf.calendarError.detail.timeOverlap", conflictJoined)));
        }

        // All-day events compare dates only, so with now at 10:00 an all-day event today is not
        // past, while a timed one at 09:00 today is.
        if (isAllDay ? desiredStart.Date < referenceNow.Date : desiredStart < referenceNow)
        {
            errors.Add(new CalendarError(
                CalendarErrorCode.PastTime,
                WorkflowLocalizer.L("wf.calendarError.detail.pastTime", Fmt(referenceNow), Fmt(desiredStart))));
        }

        if (!hadConcreteStart)
        {
            errors.Add(new CalendarError(
                CalendarErrorCode.AmbiguousTime,
                WorkflowLocalizer.L("wf.calendarError.detail.ambiguousTime")));
        }

        return errors;
    }

    public static IReadOnlyList<CalendarError> DetectForModify(
        DateTime originalStart,
        DateTime newStart,
        DateTime originalEnd,
        DateTime newEnd)
    {
        if (originalStart == newStart && originalEnd == newEnd)
        {
            return [];
        }

        // Any change to start or end gives one error, but the detail quotes only the two starts,
        // so an end-only change shows equal times.
        return [new CalendarError(
            CalendarErrorCode.ArbitraryTimeChange,
            WorkflowLocalizer.L("wf.calendarError.detail.arbitraryTimeChange", Fmt(originalStart), Fmt(newStart)))];
    }

    // Entries are joined with "\n".
    public static string Format(IReadOnlyList<CalendarError> errors)
    {
        if (errors == null || errors.Count == 0)
        {
            return string.Empty;
        }

        // Each line reads as the warning emoji (U+FE0F requests emoji display), then the code's
        // title in brackets, then the detail.
        return string.Join("\n", errors.Select(e => "⚠\uFE0F [" + e.Code.Title() + "] " + e.Detail));
    }

    private static string Fmt(DateTime date)
    {
        // Uses the insight culture's month-day and short-time patterns, so the text carries no
        // year and its layout follows that culture.
        var culture = InsightLocalizer.Culture;
        var fmt = culture.DateTimeFormat;
        return date.ToString(fmt.MonthDayPattern + " " + fmt.ShortTimePattern, culture);
    }
}

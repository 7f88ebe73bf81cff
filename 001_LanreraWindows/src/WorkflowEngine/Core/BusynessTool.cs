using Lanrera.Windows.Utilities;
using Lanrera.Windows.Views.Workflow.SettingsPanels;
using Lanrera.Windows.WorkflowEngine.Executors;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// Renders a deterministic plain-text summary of the calendar events read for one date range, so
/// the AI can reason about how busy the user is from a structured summary rather than raw events.
/// Pure — no I/O, no platform SDK. An empty range yields an explanatory text, not an error.
public static class BusynessTool
{
    /// <param name="events">Non-cancelled events the reader returned for this range.</param>
    public static string Summarize(IReadOnlyList<BusyInterval> events)
    {
        if (events.Count == 0)
        {
            return WorkflowLocalizer.L("wf.calendar.busynessSummary.empty")
                + WorkflowLocalizer.L("wf.calendar.busynessSummary.emptyCaveat");
        }

        // All-day events are excluded from the time-of-day buckets and the key-event list, but the
        // headline total below still counts them via events.Count.
        var ordered = events.Where(e => !e.IsAllDay).OrderBy(e => e.Start).ToList();
        var allDayCount = events.Count - ordered.Count;
        var morning = 0;
        var afternoon = 0;
        var evening = 0;
        foreach (var e in ordered)
        {
            // Buckets by start hour only: 5–11 is morning, 12–17 afternoon, and everything else,
            // including 0–4, is evening. An event starting 23:30 and one at 03:00 both count as
            // evening.
            var hour = e.Start.Hour;
            if (hour >= 5 && hour < 12)
            {
                morning++;
            }
            else if (hour >= 12 && hour < 18)
            {
                afternoon++;
            }
            else
            {
                evening++;
            }
        }

        var summary = WorkflowLocalizer.L(
            "wf.calendar.busynessSummary.format",
            events.Count,
            morning,
            afternoon,
            evening);
        if (allDayCount > 0)
        {
            summary += " " + WorkflowLocalizer.L("wf.calendar.busynessSummary.allDay", allDayCount);
        }

        // Tentative is counted across all events, all-day included, and matched
        // case-insensitively, so "Tentative" and "TENTATIVE" both count.
        var tentative = events.Count(e => string.Equals(
            e.Status,
            "tentative",
            StringComparison.OrdinalIgnoreCase));
        if (tentative > 0)
        {
            summary += " " + WorkflowLocalizer.L("wf.calendar.busynessSummary.tentative", tentative);
        }

        // Up to 5 timed events, in start order, for the AI's narration.
        var keyEvents = ordered
            .Take(5)
            .Select(e =>
            {
                var title = string.IsNullOrEmpty(e.Title)
                    ? WorkflowLocalizer.L("wf.calendar.untitledEvent")
                    : e.Title!;
                var when = EmailLocale.FormatApp(e.Start, "M/d (ddd) HH:mm");
                // The end is shown only when it is strictly after the start; zero-length or
                // inverted events print just the start.
                var endSuffix = e.End > e.Start ? "~" + EmailLocale.FormatApp(e.End, "HH:mm") : string.Empty;
                return $"- {when}{endSuffix} — {title}";
            })
            .ToList();
        if (keyEvents.Count > 0)
        {
            summary += "\n" + WorkflowLocalizer.L("wf.calendar.busynessSummary.keyEvents") + "\n"
                + string.Join("\n", keyEvents);
            // With 8 timed events, 5 are listed and the more line reports 3.
            if (ordered.Count > keyEvents.Count)
            {
                summary += "\n" + WorkflowLocalizer.L(
                    "wf.calendar.busynessSummary.more",
                    ordered.Count - keyEvents.Count);
            }
        }

        return summary;
    }
}

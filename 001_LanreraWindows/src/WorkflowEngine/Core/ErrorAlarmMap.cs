/*
 * Turns a node's error list into newline-joined alarm text. Each error's domain and code are
 * looked up in a fixed table of localization keys. A match gives localized text with the error's
 * detail filled in; anything else falls back to the plain alert line.
 */
using Lanrera.Windows.Views.Workflow.SettingsPanels;

namespace Lanrera.Windows.WorkflowEngine.Core;

/// <summary>
/// Renders node errors as alarm lines, using a localized text for known codes and the plain alert format otherwise.
/// </summary>
public static class ErrorAlarmMap
{
    public static string Render(IReadOnlyList<NodeErrorCode> errors)
    {
        if (errors.Count == 0)
        {
            return string.Empty;
        }

        return string.Join("\n", errors.Select(Line));
    }

    private static string Line(NodeErrorCode error)
    {
        // The lookup is an exact, case-sensitive match on domain and code, so "calendar.past_time"
        // matches but "Calendar.past_time" does not.
        if (Table.TryGetValue(error.Qualified, out var key))
        {
            return WorkflowLocalizer.L(key).Replace("{detail}", error.Detail);
        }

        // This fallback matches the line NodeErrorFormat.Alert builds for the same error.
        return $"{NodeErrorFormat.Mark(error.Severity)} [{error.Domain}] {error.Detail}";
    }

    private static readonly IReadOnlyDictionary<string, string> Table = new Dictionary<string, string>
    {
        ["calendar.time_overlap"] = "wf.errorAlarm.calendar.timeOverlap",
        ["calendar.event_discarded"] = "wf.errorAlarm.calendar.eventDiscarded",
        ["calendar.existing_trimmed"] = "wf.errorAlarm.calendar.existingTrimmed",
        ["calendar.new_trimmed"] = "wf.errorAlarm.calendar.newTrimmed",
        ["calendar.past_time"] = "wf.errorAlarm.calendar.pastTime",
        ["calendar.arbitrary_time_change"] = "wf.errorAlarm.calendar.arbitraryTimeChange",
        ["calendar.ambiguous_time"] = "wf.errorAlarm.calendar.ambiguousTime",
    };
}

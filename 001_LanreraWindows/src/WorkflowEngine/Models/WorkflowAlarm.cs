using System;
using System.Globalization;
using System.Text.Json.Serialization;
using Lanrera.Windows.Insights;

namespace Lanrera.Windows.WorkflowEngine.Models;

public enum AlarmGroup { Workflow, Calendar, Organization, Mail }

public static class AlarmGroupExtensions
{
    public static string Title(this AlarmGroup group) => group switch
    {
        AlarmGroup.Workflow => InsightLocalizer.L("wf.alarm.group.workflow"),
        AlarmGroup.Calendar => InsightLocalizer.L("wf.alarm.group.calendar"),
        AlarmGroup.Organization => InsightLocalizer.L("wf.alarm.group.organization"),
        AlarmGroup.Mail => InsightLocalizer.L("wf.alarm.group.mail"),
        _ => group.ToString(),
    };
}

public sealed class WorkflowAlarm : IJsonOnDeserialized
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";          // legacy raw; renders the fallback only
    public string Body { get; set; } = "";           // legacy raw fallback (see Title)

    /// <summary>Rendering keys: when set, LocalizedTitle/Body resolve via
    /// InsightLocalizer at display time, so alarms re-render on a live language switch.</summary>
    public string? TitleKey { get; set; }
    public string[]? TitleArgs { get; set; }
    public string? BodyKey { get; set; }
    public string[]? BodyArgs { get; set; }

    /// <summary>Display title in the current UI language (raw fallback if no key set).</summary>
    [JsonIgnore] public string LocalizedTitle => Render(TitleKey, TitleArgs, Title);
    [JsonIgnore] public string LocalizedBody => Render(BodyKey, BodyArgs, Body);
    /// <summary>
    /// Both texts are re-rendered on each read, so the result follows the current UI language
    /// rather than the language in use when the alarm was created.
    /// </summary>
    [JsonIgnore] public bool HasDisplayContent
        => !string.IsNullOrWhiteSpace(LocalizedTitle) || !string.IsNullOrWhiteSpace(LocalizedBody);

    /// <summary>
    /// An empty key uses the raw fallback text. An empty or null args array calls the key-only
    /// overload, so a key without placeholders never goes through formatting.
    /// </summary>
    private static string Render(string? key, string[]? args, string fallback)
        => string.IsNullOrEmpty(key) ? fallback
           : (args is { Length: > 0 } ? InsightLocalizer.L(key, args) : InsightLocalizer.L(key));
    public string Icon { get; set; } = "bell.badge.fill";
    public DateTime CreatedAt { get; set; } = DateTime.Now;

    /// <summary>
    /// Bumped whenever the source event repeats, so a re-run can be ordered above alarms
    /// created since, rather than by <see cref="CreatedAt"/>.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
    public bool Read { get; set; }
    /// <summary>Functional grouping. Default Workflow.</summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AlarmGroup Group { get; set; } = AlarmGroup.Workflow;

    /// <summary>Links the alarm back to the waiting run. Null for non-approval alarms.</summary>
    public string? ApprovalRunId { get; set; }

    /// <summary>Alarm JSON written without UpdatedAt deserializes it as DateTime.MinValue;
    /// fall back to CreatedAt so the ordering is preserved.</summary>
    void IJsonOnDeserialized.OnDeserialized()
    {
        // DateTime.MinValue is the only value treated as missing, so an UpdatedAt that was set is
        // never overwritten here.
        if (UpdatedAt == default) UpdatedAt = CreatedAt;
    }
}

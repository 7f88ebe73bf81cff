/*
 * Describes when a task runs: on demand, on new mail, or on a schedule with an hour, minute and
 * frequency. Each factory method fixes Kind, and only Schedule sets the time fields.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowTaskTrigger
{
    public enum TriggerKind { Manual, Schedule, OnNewMail }

    public TriggerKind Kind { get; init; }
    public int Hour { get; init; }
    public int Minute { get; init; }
    public WorkflowReportFrequency Frequency { get; init; } = WorkflowReportFrequency.Daily;

    public static WorkflowTaskTrigger Manual() => new() { Kind = TriggerKind.Manual };
    public static WorkflowTaskTrigger OnNewMail() => new() { Kind = TriggerKind.OnNewMail };
    /// <summary>
    /// Hour and minute are stored as given; Manual and OnNewMail leave them at 0 and Frequency at
    /// Daily.
    /// </summary>
    public static WorkflowTaskTrigger Schedule(int hour, int minute, WorkflowReportFrequency frequency)
        => new() { Kind = TriggerKind.Schedule, Hour = hour, Minute = minute, Frequency = frequency };
}

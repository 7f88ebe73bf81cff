/*
 * Holds one named prompt task with its trigger, an enabled flag and the time and status of its
 * last run, both of which stay null until set.
 */
namespace Lanrera.Windows.WorkflowEngine.Core;

public sealed class WorkflowTask
{
    /// <summary>
    /// Each new instance gets a fresh Guid unless an initializer supplies Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string Name { get; set; }
    public required string Prompt { get; set; }
    public WorkflowTaskTrigger Trigger { get; set; } = WorkflowTaskTrigger.Manual();
    public bool IsEnabled { get; set; } = true;
    public DateTime? LastRunAt { get; set; }
    public WorkflowTaskStatus? LastRunStatus { get; set; }

    /// <summary>
    /// Sets both required members and enables the task; a null trigger becomes a manual one.
    /// </summary>
    public static WorkflowTask Create(string name, string prompt, WorkflowTaskTrigger? trigger = null)
        => new()
        {
            Name = name,
            Prompt = prompt,
            Trigger = trigger ?? WorkflowTaskTrigger.Manual(),
            IsEnabled = true,
        };
}

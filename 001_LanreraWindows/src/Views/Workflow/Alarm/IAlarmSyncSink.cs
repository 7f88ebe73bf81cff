using Lanrera.Windows.WorkflowEngine.Models;

namespace Lanrera.Windows.Views.Workflow.Alarm;

/// <summary>
/// Mirrors local alarm-inbox changes to the cloud; <see cref="WorkflowAlarmCenter"/> calls it after
/// each local change and never waits on it.
/// </summary>
public interface IAlarmSyncSink
{
    void PushUpsert(WorkflowAlarm alarm);

    void PushDelete(Guid id);
}

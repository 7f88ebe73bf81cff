/*
 * Task status and report frequency values for workflow run records.
 */
using System.Text.Json;

namespace Lanrera.Windows.WorkflowEngine.Core;

public enum WorkflowTaskStatus
{
    Running,
    Completed,
    Failed,
}

public enum WorkflowReportFrequency
{
    Realtime,
    Daily,
    Weekly,
}

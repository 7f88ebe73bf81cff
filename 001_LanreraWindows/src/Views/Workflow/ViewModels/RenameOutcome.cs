/*
 * Reports how a rename attempt ended: not editing, skipped, saved or rejected.
 */
using System.Collections.Concurrent;
using Lanrera.Windows.WorkflowEngine.Core;

namespace Lanrera.Windows.Views.Workflow.ViewModels;

public enum RenameOutcome
{
    NotEditing,
    Skipped,
    Saved,
    Rejected,
}

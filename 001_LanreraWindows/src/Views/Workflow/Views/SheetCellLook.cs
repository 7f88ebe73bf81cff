/*
 * Selects how a data sheet cell is rendered according to the kind of value it holds.
 */
using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Windows.Views.Workflow.Views;

public enum SheetCellLook
{
    Text, Number, Url, Email, Status
}

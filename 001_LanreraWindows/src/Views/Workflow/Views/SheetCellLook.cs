using Lanrera.Windows.WorkflowEngine.Core;
using Lanrera.Windows.WorkflowEngine.Execution;
using Lanrera.Windows.WorkflowEngine.Logging;
using Lanrera.Windows.Views.Workflow.ViewModels;

namespace Lanrera.Windows.Views.Workflow.Views;

public enum SheetCellLook
{
    Text, Number, Url, Email, Status
}

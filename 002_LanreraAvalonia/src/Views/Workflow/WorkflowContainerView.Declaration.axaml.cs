namespace Lanrera.Avalonia.Views.Workflow;

public partial class WorkflowContainerView : global::Avalonia.Controls.UserControl
{
}

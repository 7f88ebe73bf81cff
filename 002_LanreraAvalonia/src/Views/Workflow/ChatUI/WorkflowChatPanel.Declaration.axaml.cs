using Avalonia.Controls;
using Avalonia.Input;

using Lanrera.Avalonia.Views.Workflow;

namespace Lanrera.Avalonia.Views.Workflow.ChatUI;

public partial class WorkflowChatPanel : UserControl
{
}
